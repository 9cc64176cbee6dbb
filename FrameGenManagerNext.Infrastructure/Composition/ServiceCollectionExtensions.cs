/*
 * Builds the app's dependency container in one call: the caller passes an already built AppPaths
 * instance, and each service, store and probe is added as a singleton, so it resolves to one
 * shared instance for the container's lifetime. Registration order matters where one interface has
 * several implementations, as with the game scanners. The container resolves constructor
 * dependencies between these types when a service is first requested, not here.
 */
using FrameGenManagerNext.Core.Features.App;
using FrameGenManagerNext.Core.Features.Deployment;
using FrameGenManagerNext.Core.Features.Diagnostics;
using FrameGenManagerNext.Core.Features.Dlss5;
using FrameGenManagerNext.Core.Features.Framegen;
using FrameGenManagerNext.Core.Features.Gpu;
using FrameGenManagerNext.Core.Features.Library;
using FrameGenManagerNext.Core.Features.Maintenance;
using FrameGenManagerNext.Core.Features.Packs;
using FrameGenManagerNext.Core.Features.Reframework;
using FrameGenManagerNext.Core.Features.Settings;
using FrameGenManagerNext.Core.Features.SmoothMotion;
using FrameGenManagerNext.Core.Features.Updates;
using FrameGenManagerNext.Infrastructure.Deployment;
using FrameGenManagerNext.Infrastructure.Diagnostics;
using FrameGenManagerNext.Infrastructure.Dlss5;
using FrameGenManagerNext.Infrastructure.Gpu;
using FrameGenManagerNext.Infrastructure.Legacy;
using FrameGenManagerNext.Infrastructure.Library;
using FrameGenManagerNext.Infrastructure.Packs;
using FrameGenManagerNext.Infrastructure.Paths;
using FrameGenManagerNext.Infrastructure.Platform;
using FrameGenManagerNext.Infrastructure.Processes;
using FrameGenManagerNext.Infrastructure.Settings;
using FrameGenManagerNext.Infrastructure.SmoothMotion;
using FrameGenManagerNext.Infrastructure.Updates;
using Microsoft.Extensions.DependencyInjection;

namespace FrameGenManagerNext.Infrastructure.Composition;

/// <summary>
/// Registers the application's services.
/// </summary>
public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddFrameGenServices(this IServiceCollection services, AppPaths paths)
    {
        // Both arguments are required; a null throws ArgumentNullException before anything is
        // registered, leaving the collection unchanged.
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(paths);
        // The given AppPaths object itself is registered, so every consumer shares the caller's
        // instance rather than one the container constructs.
        _ = services.AddSingleton(paths);
        _ = services.AddSingleton<IAppEnvironment, AppEnvironment>();
        _ = services.AddSingleton<IEfficiencyModeService, EfficiencyModeService>();
        _ = services.AddSingleton<ILegacyDeploymentReader, LegacyDeploymentReader>();
        _ = services.AddSingleton<ISettingsService, SettingsService>();
        _ = services.AddSingleton<IGameLibraryStore, GameLibraryStore>();
        // Five scanners share IGameScanner: injecting IEnumerable<IGameScanner> yields all five in
        // this order (Steam, Epic, WeGame, Xbox, loose), while injecting a single IGameScanner
        // yields only the last one registered, LooseGameScanner.
        _ = services.AddSingleton<IGameScanner, SteamGameScanner>();
        _ = services.AddSingleton<IGameScanner, EpicGameScanner>();
        _ = services.AddSingleton<IGameScanner, WeGameGameScanner>();
        _ = services.AddSingleton<IGameScanner, XboxGameScanner>();
        _ = services.AddSingleton<IGameScanner, LooseGameScanner>();
        _ = services.AddSingleton<IGameProbe, GameProbe>();
        _ = services.AddSingleton<IGameCoverService, SteamCoverService>();
        _ = services.AddSingleton<IGameLibraryService, GameLibraryService>();
        _ = services.AddSingleton<IGpuProbe, NvidiaSmiGpuProbe>();
        _ = services.AddSingleton<IGpuService, GpuService>();
        _ = services.AddSingleton<IGpuSpoofService, GpuSpoofService>();
        _ = services.AddSingleton<IDiagnosticsService, DiagnosticsService>();
        _ = services.AddSingleton<IPackRepository, PackRepository>();
        // BackupStore and SmProfileStore have no interface here, so consumers must ask for the
        // concrete class.
        _ = services.AddSingleton<BackupStore>();
        _ = services.AddSingleton<IDeploymentEngine, DeploymentEngine>();
        _ = services.AddSingleton<IFrameGenDeploymentService, FrameGenDeploymentService>();
        _ = services.AddSingleton<SmProfileStore>();
        _ = services.AddSingleton<INvApiSmoothMotion, NvApiSmoothMotion>();
        _ = services.AddSingleton<ISmoothMotionDeploymentService, SmoothMotionDeploymentService>();
        _ = services.AddSingleton<IGraphicsApiProbe, GraphicsApiProbeService>();
        _ = services.AddSingleton<IProcessRunner, ProcessRunner>();
        _ = services.AddSingleton<IReShadeOfflineInstaller, ReShadeOfflineInstaller>();
        _ = services.AddSingleton<IReShadeConfigService, ReShadeConfigService>();
        _ = services.AddSingleton<IDlss5DeploymentService, Dlss5DeploymentService>();
        _ = services.AddSingleton<IReframeworkDeploymentService, ReframeworkDeploymentService>();
        _ = services.AddSingleton<IAssetMaintenanceService, AssetMaintenanceService>();
        // A factory builds the update client with an explicit logger, so logging must be
        // registered elsewhere; GetRequiredService throws InvalidOperationException if
        // ILogger<UpdateFeedClient> cannot be resolved, and that check happens on first resolution
        // of IUpdateFeed.
        _ = services.AddSingleton<IUpdateFeed>(sp => new UpdateFeedClient(sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<UpdateFeedClient>>()));
        // Returning the same collection lets the caller chain further registrations.
        return services;
    }
}
