using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using FrameGenManagerNext.Core.Features.Deployment;
using FrameGenManagerNext.Core.Features.Framegen;
using FrameGenManagerNext.Core.Features.Packs;
using FrameGenManagerNext.Core.Features.SmoothMotion;
using FrameGenManagerNext.Domain;
using FrameGenManagerNext.Domain.Deployment;
using FrameGenManagerNext.Domain.Errors;
using FrameGenManagerNext.Domain.Packs;
using FrameGenManagerNext.Domain.Results;
using FrameGenManagerNext.Domain.Safety;
using FrameGenManagerNext.Infrastructure.Packs;
using Microsoft.Extensions.Logging;

namespace FrameGenManagerNext.Infrastructure.Deployment;

/// <summary>
/// Deploys the frame generation pack into one game folder: the proxy under the chosen slot plus
/// the INI built from the pack template and the options. It sits beside the engine so the full
/// payload check runs before every plan.
/// </summary>
public sealed class FrameGenDeploymentService : IFrameGenDeploymentService
{
    public const string FamilyId = "framegen";
    public const string PackId = "framegen.proxy";

    private readonly IPackRepository _packs;
    private readonly IDeploymentEngine _engine;
    private readonly ILegacyDeploymentReader _legacy;
    private readonly ILogger<FrameGenDeploymentService> _logger;

    public FrameGenDeploymentService(IPackRepository packs, IDeploymentEngine engine, ILegacyDeploymentReader legacy, ILogger<FrameGenDeploymentService> logger)
    {
        _packs = packs;
        _engine = engine;
        _legacy = legacy;
        _logger = logger;
    }

    /// <summary>
    /// A folder the engine finds empty still counts as deployed, without a record, while files of
    /// an old tool's install are present.
    /// </summary>
    public async Task<Result<DeploymentInspection>> InspectAsync(string targetDirectory, FrameGenOptions options, CancellationToken cancellationToken)
    {
        Result<DeploymentPlan> plan = await BuildPlanAsync(targetDirectory, options, cancellationToken).ConfigureAwait(false);
        if (plan.IsFailure)
        {
            return Result<DeploymentInspection>.Fail(plan.Error!);
        }
        return await InspectPlanAsync(plan.Value!, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Refused while Smooth Motion is deployed in the folder, and while unrecorded frame
    /// generation files are there, so they are never backed up as originals.
    /// </summary>
    public async Task<Result<DeploymentReport>> DeployAsync(string targetDirectory, FrameGenOptions options, IProgress<DeploymentProgress> progress, CancellationToken cancellationToken)
    {
        Result<DeploymentPlan> plan = await BuildPlanAsync(targetDirectory, options, cancellationToken).ConfigureAwait(false);
        if (plan.IsFailure)
        {
            return Result<DeploymentReport>.Fail(plan.Error!);
        }
        string target = plan.Value!.TargetDirectory;
        DeploymentManifest? smoothMotion = await _engine.LoadManifestAsync(SmoothMotionDeploymentService.FamilyId, target, cancellationToken).ConfigureAwait(false);
        // Any Smooth Motion manifest state other than Restored or RolledBack blocks the deploy,
        // including states still in progress.
        if (smoothMotion is not null && smoothMotion.State is not (DeploymentManifestState.Restored or DeploymentManifestState.RolledBack))
        {
            return Result<DeploymentReport>.Fail(AppError.Create(ErrorCode.Conflict,
                ("target", target), ("reason", "Smooth Motion is enabled for this game; turn it off before deploying frame generation")));
        }
        Result<DeploymentInspection> inspection = await InspectPlanAsync(plan.Value, cancellationToken).ConfigureAwait(false);
        // Only a successful inspection that reports unrecorded files refuses the deploy. A failed
        // inspection falls through to the engine.
        if (inspection.IsSuccess && inspection.Value!.State == DeploymentState.InstalledWithoutManifest)
        {
            return Result<DeploymentReport>.Fail(AppError.Create(ErrorCode.LegacyInstallPresent,
                ("target", target), ("reason", "unrecorded frame generation files are present; clean them first")));
        }
        _logger.LogInformation("Deploying frame generation into {Target} with proxy {Proxy}", target, options.ProxySlot);
        return await _engine.DeployAsync(plan.Value, progress, cancellationToken).ConfigureAwait(false);
    }

    public async Task<Result<RestoreReport>> RestoreAsync(string targetDirectory, IProgress<DeploymentProgress> progress, CancellationToken cancellationToken, bool force = false)
    {
        PackLocation? location = await _packs.FindAsync(PackId, cancellationToken).ConfigureAwait(false);
        // If the pack cannot be found, restore still runs, with no owned directories passed.
        return await _engine.RestoreAsync(FamilyId, targetDirectory, progress, cancellationToken, location?.Pack.OwnedDirectories, force).ConfigureAwait(false);
    }

    /// <summary>
    /// Candidates are the pack's files, its proxy under every slot, and what an old tool recorded;
    /// the engine removes only those still holding a candidate hash.
    /// </summary>
    public async Task<Result<RestoreReport>> CleanAsync(string targetDirectory, IProgress<DeploymentProgress> progress, CancellationToken cancellationToken)
    {
        AssetPack? pack = (await _packs.FindAsync(PackId, cancellationToken).ConfigureAwait(false))?.Pack;
        var candidates = new List<CleanupCandidate>();
        foreach (AssetPackFile file in pack?.Files ?? [])
        {
            // A file without a hash cannot be matched against what is on disk, so it never becomes
            // a candidate.
            if (string.IsNullOrWhiteSpace(file.Sha256))
            {
                continue;
            }
            // The proxy may sit under any slot, so it adds one candidate per catalog slot, all
            // with the same hash. With four slots, one proxy file gives four candidates.
            IEnumerable<string> targets = file.ProxySlot ? FrameGenOptionCatalog.ProxySlots : [file.Target];
            candidates.AddRange(targets.Select(target => new CleanupCandidate(target, file.Sha256)));
        }
        LegacyDeploymentInfo? legacy = await _legacy.FindAsync(targetDirectory, cancellationToken).ConfigureAwait(false);
        // Old-tool files are matched against the hash that tool recorded as deployed.
        candidates.AddRange((legacy?.Files ?? []).Select(file => new CleanupCandidate(file.RelativePath, file.DeployedSha256)));
        // Without the pack, no owned directories and no INI target are passed, so cleanup relies
        // on the hashed candidates alone.
        return await _engine.CleanAsync(FamilyId, targetDirectory, candidates, pack?.OwnedDirectories ?? [], pack?.Ini?.Target, progress, cancellationToken).ConfigureAwait(false);
    }

    private async Task<Result<DeploymentInspection>> InspectPlanAsync(DeploymentPlan plan, CancellationToken cancellationToken)
    {
        Result<DeploymentInspection> inspection = await _engine.InspectAsync(plan, cancellationToken).ConfigureAwait(false);
        // The legacy lookup runs only for NotDeployed. Failures and every other state are returned
        // unchanged.
        if (inspection.IsFailure || inspection.Value!.State != DeploymentState.NotDeployed)
        {
            return inspection;
        }
        LegacyDeploymentInfo? legacy = await _legacy.FindAsync(plan.TargetDirectory, cancellationToken).ConfigureAwait(false);
        // A recorded path that does not resolve under the target is skipped rather than failing
        // the inspection. A record whose files are all gone still counts as not deployed.
        bool legacyFiles = legacy is not null && legacy.Files.Any(file => SafePath.CombineUnderRoot(plan.TargetDirectory, file.RelativePath) is { IsSuccess: true } path && File.Exists(path.Value));
        return legacyFiles ? Result<DeploymentInspection>.Ok(new DeploymentInspection(DeploymentState.InstalledWithoutManifest)) : inspection;
    }

    private async Task<Result<DeploymentPlan>> BuildPlanAsync(string targetDirectory, FrameGenOptions options, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(targetDirectory))
        {
            return Result<DeploymentPlan>.Fail(new AppError(ErrorCode.InvalidPath, "target directory is empty"));
        }
        string target;
        try
        {
            // The path becomes absolute before the protected-directory check, so a relative path
            // is resolved against the current directory first.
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
        try
        {
            FrameGenIniBuilder.Validate(options);
        }
        catch (ArgumentException ex)
        {
            return Result<DeploymentPlan>.Fail(new AppError(ErrorCode.InvalidArgument, ex.Message));
        }
        // The builder leaves the slot unchecked; only the catalog's slots are offered.
        if (!FrameGenOptionCatalog.ProxySlots.Contains(options.ProxySlot, StringComparer.OrdinalIgnoreCase))
        {
            return Result<DeploymentPlan>.Fail(AppError.Create(ErrorCode.InvalidArgument, ("proxySlot", options.ProxySlot ?? string.Empty)));
        }

        PackLocation? location = await _packs.FindAsync(PackId, cancellationToken).ConfigureAwait(false);
        if (location is null)
        {
            return Result<DeploymentPlan>.Fail(AppError.Create(ErrorCode.PackNotFound, ("pack", PackId)));
        }
        AssetPack pack = location.Pack;
        PackValidationResult schema = AssetPackValidator.ValidateSchema(pack, AppInfo.Version);
        // Hashes are checked only once the schema passes. Otherwise the schema errors are reported
        // as the reason.
        PackValidationResult payload = schema.IsValid
            ? await PackPayloadValidator.ValidateAsync(pack, location.PayloadDirectory, verifyHashes: true, cancellationToken).ConfigureAwait(false)
            : schema;
        // A valid pack without an INI is still refused, because every plan ends with the INI file.
        if (!payload.IsValid || pack.Ini is null)
        {
            string reason = pack.Ini is null ? "the pack defines no INI" : string.Join("; ", payload.Errors.Select(error => $"{error.Code} {error.Path}: {error.Message}"));
            return Result<DeploymentPlan>.Fail(AppError.Create(ErrorCode.PackInvalid, ("pack", PackId), ("reason", reason)));
        }

        var files = new List<DeploymentFilePlan>();
        foreach (AssetPackFile file in pack.Files)
        {
            // This is reached only after validation has passed. The forgiving reads of Value,
            // Sha256 and Size rely on that.
            string source = SafePath.CombineUnderRoot(location.PayloadDirectory, file.Source).Value!;
            // A proxy file is placed under the chosen slot name; any other file goes to its own
            // target.
            files.Add(new DeploymentFilePlan(file.ProxySlot ? options.ProxySlot : file.Target, source, null, file.Sha256!, file.Size!.Value, file.Role));
        }
        string template;
        try
        {
            template = await File.ReadAllTextAsync(SafePath.CombineUnderRoot(location.PayloadDirectory, pack.Ini.Template).Value!, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Result<DeploymentPlan>.Fail(AppError.Create(ErrorCode.PackInvalid, ("pack", PackId), ("reason", ex.Message)));
        }
        // The INI is written without a BOM. The hash below is taken over these exact bytes, so it
        // matches the file on disk.
        byte[] ini = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false).GetBytes(FrameGenIniBuilder.Build(pack, template, options));
        // Lowercase hex of a SHA-256 digest, always 64 characters, in the same form as the pack's
        // file hashes.
        files.Add(new DeploymentFilePlan(pack.Ini.Target, null, ini, Convert.ToHexString(SHA256.HashData(ini)).ToLowerInvariant(), ini.Length, "config"));

        // One entry per option, so a later deploy dialog can be filled from the manifest.
        var recorded = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            [nameof(FrameGenOptions.ProxySlot)] = options.ProxySlot,
            [nameof(FrameGenOptions.Optimized)] = options.Optimized.ToString(CultureInfo.InvariantCulture),
            [nameof(FrameGenOptions.MaxGeneratedFrames)] = options.MaxGeneratedFrames.ToString(CultureInfo.InvariantCulture),
            [nameof(FrameGenOptions.Preset)] = options.Preset,
            [nameof(FrameGenOptions.Engine)] = options.Engine,
            [nameof(FrameGenOptions.SuperResolutionMode)] = options.SuperResolutionMode,
            [nameof(FrameGenOptions.XeSsFlowResolution)] = options.XeSsFlowResolution,
            [nameof(FrameGenOptions.XeSsHudless)] = options.XeSsHudless
        };
        // The plan carries the full path, so the manifest and the engine see one form of the
        // target.
        return Result<DeploymentPlan>.Ok(new DeploymentPlan(FamilyId, pack.Id, pack.Version, target, files, recorded));
    }
}
