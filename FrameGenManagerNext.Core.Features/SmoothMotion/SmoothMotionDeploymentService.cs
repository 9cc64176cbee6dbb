using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FrameGenManagerNext.Core.Features.Deployment;
using FrameGenManagerNext.Core.Features.Gpu;
using FrameGenManagerNext.Core.Features.Packs;
using FrameGenManagerNext.Domain;
using FrameGenManagerNext.Domain.Deployment;
using FrameGenManagerNext.Domain.Errors;
using FrameGenManagerNext.Domain.Gpu;
using FrameGenManagerNext.Domain.Packs;
using FrameGenManagerNext.Domain.Results;
using FrameGenManagerNext.Domain.Safety;
using Microsoft.Extensions.Logging;

namespace FrameGenManagerNext.Core.Features.SmoothMotion;

/// <summary>
/// Enables and disables Smooth Motion for one game directory. It combines pack file deployment with
/// the per-executable driver setting and keeps the two in step when either step fails.
/// </summary>
public sealed class SmoothMotionDeploymentService : ISmoothMotionDeploymentService
{
    public const string FamilyId = "smooth-motion";
    public const string Rtx30PackId = "smooth-motion.rtx30";
    public const string Rtx20PackId = "smooth-motion.rtx20";

    /// <summary>
    /// This is shared by every restore that finds no manifest, so the array must never be mutated.
    /// </summary>
    private static readonly string[] NoManifestWarnings = {"No component deployment manifest was present."};
    private readonly IGpuService _gpuService;
    private readonly IPackRepository _packs;
    private readonly IDeploymentEngine _engine;
    private readonly INvApiSmoothMotion _nvapi;
    private readonly ILogger<SmoothMotionDeploymentService> _logger;

    public SmoothMotionDeploymentService(IGpuService gpuService, IPackRepository packs, IDeploymentEngine engine,
        INvApiSmoothMotion nvapi, ILogger<SmoothMotionDeploymentService> logger)
    {
        _gpuService = gpuService;
        _packs = packs;
        _engine = engine;
        _nvapi = nvapi;
        _logger = logger;
    }

    /// <summary>
    /// A caller that already holds the driver setting can pass it as knownSetting to skip the NVAPI
    /// read. Any failure in route, plan or file inspection is returned before the setting is read.
    /// </summary>
    public async Task<Result<SmoothMotionInspection>> InspectAsync(string game, string targetDirectory, string exePath, CancellationToken cancellationToken, SmoothMotionSettingState? knownSetting = null)
    {
        var route = await ResolveRouteAsync(cancellationToken).ConfigureAwait(false);
        if (route.IsFailure)
        {
            return Result<SmoothMotionInspection>.Fail(route.Error!);
        }

        var plan = await BuildPlanAsync(route.Value.Route, route.Value.PackId, targetDirectory, cancellationToken).ConfigureAwait(false);
        if (plan.IsFailure)
        {
            return Result<SmoothMotionInspection>.Fail(plan.Error!);
        }

        var files = await _engine.InspectAsync(plan.Value, cancellationToken).ConfigureAwait(false);
        if (files.IsFailure)
        {
            return Result<SmoothMotionInspection>.Fail(files.Error!);
        }

        var setting = knownSetting ?? await _nvapi.GetStateAsync(exePath, cancellationToken).ConfigureAwait(false);
        return Result<SmoothMotionInspection>.Ok(new SmoothMotionInspection(files.Value.State, route.Value.Route,
            route.Value.PackId, setting, SmoothMotionGameRules.HasAntiCheat(targetDirectory)));
    }

    public async Task<Result<SmoothMotionReport>> EnableAsync(string game, string targetDirectory, string exePath,
        IProgress<DeploymentProgress>? progress, CancellationToken cancellationToken)
    {
        var route = await ResolveRouteAsync(cancellationToken).ConfigureAwait(false);
        if (route.IsFailure)
        {
            return Result<SmoothMotionReport>.Fail(route.Error!);
        }
        // Anti-cheat only gets logged here and does not block enabling. The inspection result
        // still reports it so the caller can decide.
        if (SmoothMotionGameRules.HasAntiCheat(targetDirectory))
        {
            _logger.LogInformation("Smooth Motion proceeding with anti-cheat present game={Game} target={Target}", game, targetDirectory);
        }

        // A frame-generation manifest counts as a conflict unless it is Restored or RolledBack. A
        // missing manifest also lets enabling go ahead.
        var manifest = await _engine.LoadManifestAsync("framegen", targetDirectory, cancellationToken).ConfigureAwait(false);
        if (manifest is not null && manifest.State is not (DeploymentManifestState.Restored or DeploymentManifestState.RolledBack))
        {
            return Result<SmoothMotionReport>.Fail(AppError.Create(ErrorCode.Conflict,
                ("target", targetDirectory), ("reason", "frame generation is deployed for this game; restore it before enabling Smooth Motion")));
        }
        var plan = await BuildPlanAsync(route.Value.Route, route.Value.PackId, targetDirectory, cancellationToken).ConfigureAwait(false);
        if (plan.IsFailure)
        {
            return Result<SmoothMotionReport>.Fail(plan.Error!);
        }

        // Files are deployed before the driver setting is written, so the files are there before
        // the setting is switched on.
        var deployment = await _engine.DeployAsync(plan.Value, progress, cancellationToken).ConfigureAwait(false);
        if (deployment.IsFailure)
        {
            return Result<SmoothMotionReport>.Fail(deployment.Error!);
        }

        var setting = await _nvapi.SetAsync(game, targetDirectory, exePath, true, cancellationToken).ConfigureAwait(false);
        if (!setting.Ok)
        {
            _logger.LogWarning("Smooth Motion NVAPI write failed; rolling back component files and setting: {Message}", setting.Message);
            // The rollback uses CancellationToken.None so that cancelling cannot leave the files
            // deployed while the setting stays off, nor a setting written while the files are gone.
            // The results of both restores are ignored, and the NVAPI error is what gets reported.
            await _engine.RestoreAsync(FamilyId, targetDirectory, null, CancellationToken.None, null, false).ConfigureAwait(false);
            await _nvapi.RestoreAsync(game, targetDirectory, exePath, CancellationToken.None).ConfigureAwait(false);
            return Result<SmoothMotionReport>.Fail(new AppError(ErrorCode.NvApiCallFailed, setting.Message));
        }
        return Result<SmoothMotionReport>.Ok(new SmoothMotionReport(deployment.Value, setting, "Smooth Motion enabled."));
    }

    public async Task<Result<SmoothMotionChangeResult>> DisableAsync(string game, string targetDirectory, string exePath, CancellationToken cancellationToken)
    {
        // The setting is switched off before the files are removed. If the NVAPI write fails, the
        // files stay in place and the call fails.
        var setting = await _nvapi.SetAsync(game, targetDirectory, exePath, false, cancellationToken).ConfigureAwait(false);
        if (!setting.Ok)
        {
            return Result<SmoothMotionChangeResult>.Fail(new AppError(ErrorCode.NvApiCallFailed, setting.Message));
        }

        var restore = await _engine.RestoreAsync(FamilyId, targetDirectory, null, cancellationToken, null, false).ConfigureAwait(false);
        // A missing manifest is not treated as a failure here. Any other restore error is returned
        // with game and target context, and the setting stays off.
        if (restore.IsFailure && restore.Error!.Code != ErrorCode.ManifestMissing)
        {
            return Result<SmoothMotionChangeResult>.Fail(AppError.Create(restore.Error.Code,
                ("game", game), ("target", targetDirectory), ("reason", restore.Error.Diagnostic ?? "component files could not be removed")));
        }

        // Without a manifest (deleted or corrupt), fall back to hash-verified cleanup against the packs we bundle.
        if (restore.IsFailure && restore.Error!.Code == ErrorCode.ManifestMissing)
        {
            await CleanUnrecordedComponentsAsync(targetDirectory, cancellationToken).ConfigureAwait(false);
        }
        return Result<SmoothMotionChangeResult>.Ok(setting);
    }

    /// <summary>
    /// This removes only files whose target and SHA-256 match an entry in one of the two bundled
    /// packs. Pack entries without a hash are skipped, so unknown files are never matched.
    /// </summary>
    private async Task CleanUnrecordedComponentsAsync(string targetDirectory, CancellationToken cancellationToken)
    {
        var candidates = new List<CleanupCandidate>();
        foreach (var packId in new[] {Rtx30PackId, Rtx20PackId})
        {
            var location = await _packs.FindAsync(packId, cancellationToken).ConfigureAwait(false);
            if (location is null) { continue; }
            foreach (var file in location.Pack.Files)
            {
                if (string.IsNullOrWhiteSpace(file.Sha256)) { continue; }
                candidates.Add(new CleanupCandidate(file.Target, file.Sha256));
            }
        }
        // When neither pack is found or neither lists a hashed file, there is nothing to match, so
        // the engine is not called.
        if (candidates.Count == 0) { return; }
        var cleanup = await _engine.CleanAsync(FamilyId, targetDirectory, candidates, Array.Empty<string>(), null, null, cancellationToken).ConfigureAwait(false);
        // A conflict or nothing being removed is an expected outcome here. Other errors are only
        // logged because the disable itself has already succeeded.
        var cleanFailed = cleanup.IsFailure
            && cleanup.Error!.Code != ErrorCode.Conflict
            && cleanup.Error.Code != ErrorCode.NothingToUninstall;
        if (cleanFailed)
        {
            _logger.LogWarning("Could not clean unrecorded Smooth Motion components: {Code} {Reason}", cleanup.Error!.Code, cleanup.Error.Diagnostic);
        }
    }

    public async Task<Result<SmoothMotionRestoreReport>> RestoreAsync(string game, string targetDirectory, string exePath, IProgress<DeploymentProgress>? progress, CancellationToken cancellationToken)
    {
        // The file restore runs even when the setting restore fails. That way files are cleaned up
        // in both cases, but the setting failure is the error reported.
        var setting = await _nvapi.RestoreAsync(game, targetDirectory, exePath, cancellationToken).ConfigureAwait(false);
        var files = await _engine.RestoreAsync(FamilyId, targetDirectory, progress, cancellationToken, null, false).ConfigureAwait(false);
        if (!setting.Ok)
        {
            return Result<SmoothMotionRestoreReport>.Fail(new AppError(ErrorCode.NvApiCallFailed, setting.Message));
        }
        if (files.IsFailure)
        {
            // With no manifest, the result is success with a zero-count report plus a warning,
            // rather than a failure.
            if (files.Error!.Code == ErrorCode.ManifestMissing)
            {
                var empty = new RestoreReport(0, 0, 0,
                    Array.Empty<string>(), NoManifestWarnings, null);
                return Result<SmoothMotionRestoreReport>.Ok(new SmoothMotionRestoreReport(empty, setting, "Smooth Motion settings restored; no component manifest was present."));
            }
            return Result<SmoothMotionRestoreReport>.Fail(files.Error);
        }
        return Result<SmoothMotionRestoreReport>.Ok(new SmoothMotionRestoreReport(files.Value, setting, "Smooth Motion restored."));
    }

    /// <summary>
    /// Sm75 maps to the RTX 20 pack, and every other allowed route maps to the RTX 30 pack. On
    /// failure PackId is unset, which is why callers check IsFailure before using it.
    /// </summary>
    private async Task<Result<(GpuRoute Route, string? PackId)>> ResolveRouteAsync(CancellationToken cancellationToken)
    {
        var gpu = await _gpuService.GetAsync(cancellationToken).ConfigureAwait(false);
        var gate = GpuCompatibility.EvaluateSmoothMotion(gpu.Route, gpu.DriverVersion);
        return gate switch
        {
            GpuFeatureGate.Supported => Result<(GpuRoute, string?)>.Ok((gpu.Route, gpu.Route == GpuRoute.Sm75 ? Rtx20PackId : Rtx30PackId)),
            GpuFeatureGate.DriverTooOld => Result<(GpuRoute, string?)>.Fail(AppError.Create(ErrorCode.DriverTooOld, ("route", gpu.Route.ToString()), ("driver", gpu.DriverVersion ?? "unknown"))),
            GpuFeatureGate.Unknown => Result<(GpuRoute, string?)>.Fail(AppError.Create(ErrorCode.GpuUnsupported, ("route", gpu.Route.ToString()))),
            GpuFeatureGate.GpuNotSupported => Result<(GpuRoute, string?)>.Fail(AppError.Create(ErrorCode.GpuUnsupported, ("route", gpu.Route.ToString()))),
            _ => Result<(GpuRoute, string?)>.Fail(AppError.Create(ErrorCode.GpuUnsupported, ("route", gpu.Route.ToString()), ("driver", gpu.DriverVersion ?? "unknown"), ("reason", "Smooth Motion requires a recognized RTX 20/30 GPU and driver 616.64 or newer")))
        };
    }

    private async Task<Result<DeploymentPlan>> BuildPlanAsync(GpuRoute route, string? packId, string targetDirectory, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(targetDirectory))
        {
            return Result<DeploymentPlan>.Fail(new AppError(ErrorCode.InvalidPath, "target directory is empty"));
        }
        string target;
        try
        {
            // GetFullPath can throw on malformed input. Those exceptions are turned into a
            // InvalidPath result instead of propagating.
            target = Path.GetFullPath(targetDirectory);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return Result<DeploymentPlan>.Fail(new AppError(ErrorCode.InvalidPath, ex.Message));
        }
        if (SafePath.IsProtectedSystemDirectory(target))
        {
            return Result<DeploymentPlan>.Fail(new AppError(ErrorCode.ProtectedPath, target));
        }
        // packId is non-null here because the plan is built only from a successful route, and that
        // route always sets it.
        var location = await _packs.FindAsync(packId!, cancellationToken).ConfigureAwait(false);
        if (location is null)
        {
            return Result<DeploymentPlan>.Fail(AppError.Create(ErrorCode.PackNotFound, ("pack", packId!)));
        }
        var validation = AssetPackValidator.ValidateSchema(location.Pack, AppInfo.Version);
        if (!validation.IsValid)
        {
            var reason = string.Join("; ", validation.Errors.Select(error => $"{error.Code} {error.Path}: {error.Message}"));
            return Result<DeploymentPlan>.Fail(AppError.Create(ErrorCode.PackInvalid, ("pack", packId!), ("reason", reason)));
        }
        var files = new List<DeploymentFilePlan>();
        foreach (var packFile in location.Pack.Files)
        {
            // CombineUnderRoot keeps a pack's source path inside the payload directory. A failure
            // is reported the same way as a missing file.
            var source = SafePath.CombineUnderRoot(location.PayloadDirectory, packFile.Source);
            if (source.IsFailure || !File.Exists(source.Value))
            {
                return Result<DeploymentPlan>.Fail(AppError.Create(ErrorCode.PackInvalid, ("pack", packId!), ("file", packFile.Source), ("reason", "source file is missing")));
            }
            var info = new FileInfo(source.Value);
            // Each file needs a declared size that matches what is on disk, plus a non-blank hash.
            // The hash is passed along so the engine can check it during the copy.
            if (!packFile.Size.HasValue || info.Length != packFile.Size.Value || string.IsNullOrWhiteSpace(packFile.Sha256))
            {
                return Result<DeploymentPlan>.Fail(AppError.Create(ErrorCode.PackInvalid, ("pack", packId!), ("file", packFile.Source), ("reason", "source metadata does not match the manifest")));
            }
            files.Add(new DeploymentFilePlan(packFile.Target, source.Value, null, packFile.Sha256, packFile.Size.Value, packFile.Role));
        }
        return Result<DeploymentPlan>.Ok(new DeploymentPlan(FamilyId, location.Pack.Id, location.Pack.Version, target,
            files, new Dictionary<string, string>(StringComparer.Ordinal) {["route"] = route.ToString(), ["pack"] = packId!}));
    }
}
