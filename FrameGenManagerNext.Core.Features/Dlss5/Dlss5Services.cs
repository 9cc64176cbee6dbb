/*
 * Three contracts for the DLSS5 feature. The first is a deployment service that inspects,
 * installs, restores and uninstalls in a game folder. The second is an offline ReShade installer
 * driven by a setup path and a proxy module. The third is a ReShade config helper that merges
 * search paths and ensures the overlay key.
 */
using FrameGenManagerNext.Domain.Deployment;
using FrameGenManagerNext.Domain.Library;
using FrameGenManagerNext.Domain.Results;

namespace FrameGenManagerNext.Core.Features.Dlss5;

public interface IDlss5DeploymentService
{
    /// <summary>
    /// knownApi defaults to null when omitted; it takes the same GraphicsApi type that
    /// IGraphicsApiProbe detects.
    /// </summary>
    Task<Result<Dlss5Inspection>> InspectAsync(string targetDirectory, string exePath, CancellationToken cancellationToken, GraphicsApi? knownApi = null);
    Task<Result<Dlss5Report>> InstallAsync(string targetDirectory, string exePath, IProgress<DeploymentProgress> progress, CancellationToken cancellationToken, Dlss5InstallOptions? options = null);
    Task<Result<Dlss5RestoreReport>> RestoreAsync(string targetDirectory, IProgress<DeploymentProgress> progress, CancellationToken cancellationToken);
    /// <summary>
    /// virtualKey is an int key code, the same kind of value that EnsureOverlayKeyAsync takes.
    /// </summary>
    Task<Result> SetOverlayKeyAsync(string targetDirectory, int virtualKey, CancellationToken cancellationToken);
    Task<Result<Dlss5UninstallReport>> UninstallAsync(string targetDirectory, string exePath, IProgress<DeploymentProgress> progress, CancellationToken cancellationToken);
}

public interface IReShadeOfflineInstaller
{
    /// <summary>
    /// On success the Result carries a string value.
    /// </summary>
    Task<Result<string>> InstallAsync(string setupPath, string targetDirectory, string exePath, string proxyModule, IProgress<DeploymentProgress> progress, CancellationToken cancellationToken);
}

public interface IReShadeConfigService
{
    Task MergeSearchPathsAsync(string targetDirectory, CancellationToken cancellationToken);

    Task EnsureOverlayKeyAsync(string targetDirectory, int virtualKey, CancellationToken cancellationToken);
}
