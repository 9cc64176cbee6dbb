using FrameGenManagerNext.Core.Features.Deployment;
using FrameGenManagerNext.Core.Features.Dlss5;
using FrameGenManagerNext.Core.Features.Framegen;
using FrameGenManagerNext.Core.Features.Library;
using FrameGenManagerNext.Core.Features.Packs;
using FrameGenManagerNext.Core.Features.SmoothMotion;
using FrameGenManagerNext.Domain.Deployment;
using FrameGenManagerNext.Domain.Errors;
using FrameGenManagerNext.Domain.Results;
using Microsoft.Extensions.Logging;

namespace FrameGenManagerNext.Core.Features.Maintenance;

/// <summary>
/// Finds deployments recorded from an older version of a bundled pack and clears them: frame
/// generation and Smooth Motion are restored, DLSS5 is uninstalled, nothing is redeployed.
/// </summary>
public sealed class AssetMaintenanceService : IAssetMaintenanceService
{
    /// <summary>
    /// Each game's items are checked, and later cleared, in this order.
    /// </summary>
    private static readonly (AssetFamily Family, string FamilyId)[] Families =
    [
        (AssetFamily.FrameGen, "framegen"),
        (AssetFamily.SmoothMotion, SmoothMotionDeploymentService.FamilyId),
        (AssetFamily.Dlss5, Dlss5DeploymentService.FamilyId),
    ];

    private readonly IGameLibraryStore _library;
    private readonly IDeploymentEngine _engine;
    private readonly IPackRepository _packs;
    private readonly IFrameGenDeploymentService _frameGen;
    private readonly ISmoothMotionDeploymentService _smoothMotion;
    private readonly IDlss5DeploymentService _dlss5;
    private readonly ILogger<AssetMaintenanceService> _logger;

    public AssetMaintenanceService(IGameLibraryStore library, IDeploymentEngine engine, IPackRepository packs,
        IFrameGenDeploymentService frameGen, ISmoothMotionDeploymentService smoothMotion, IDlss5DeploymentService dlss5,
        ILogger<AssetMaintenanceService> logger)
    {
        _library = library;
        _engine = engine;
        _packs = packs;
        _frameGen = frameGen;
        _smoothMotion = smoothMotion;
        _dlss5 = dlss5;
        _logger = logger;
    }

    public async Task<AssetUpdateReport> DetectAsync(CancellationToken cancellationToken)
    {
        var library = await _library.LoadAsync(cancellationToken).ConfigureAwait(false);
        var items = new List<AssetUpdateItem>();
        // Removed games are skipped, so their deployments are never reported or cleared.
        foreach (var game in library.EnumerateVisibleGames())
        {
            foreach (var (family, familyId) in Families)
            {
                // Only an active deployment counts; a restored or rolled-back one left nothing to clear.
                var manifest = await _engine.LoadManifestAsync(familyId, game.TargetDirectory, cancellationToken).ConfigureAwait(false);
                if (manifest is null || manifest.State is DeploymentManifestState.Restored or DeploymentManifestState.RolledBack)
                {
                    continue;
                }

                // A pack that is no longer in the repository is not reported. Only a version that
                // differs from the recorded one, compared case-insensitively, is: recorded "1.2"
                // against current "1.3" adds an item.
                var current = await _packs.FindAsync(manifest.PackId, cancellationToken).ConfigureAwait(false);
                if (current is not null && !string.Equals(current.Pack.Version, manifest.PackVersion, StringComparison.OrdinalIgnoreCase))
                {
                    items.Add(new AssetUpdateItem(family, game.Name, game.TargetDirectory, game.RenderExePath));
                }
            }
        }

        return new AssetUpdateReport(items);
    }

    public async Task<AssetClearResult> ClearAsync(AssetUpdateReport report, IProgress<AssetMaintenanceProgress> progress, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(report);
        var failures = new List<AssetClearFailure>();
        var processed = 0;
        foreach (var item in report.Items)
        {
            // Progress is reported before each item and counts from 1: the third of five items
            // reports 3 of 5.
            progress?.Report(new AssetMaintenanceProgress(item.Family, item.GameName, processed + 1, report.Items.Count));
            (ErrorCode? Code, string? Detail) outcome;
            try
            {
                // Checking here stops a cancelled batch before the next game is touched.
                cancellationToken.ThrowIfCancellationRequested();
                outcome = await ClearOneAsync(item, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                outcome = (ErrorCode.OperationCancelled, null);
            }

            // On cancel, only finished items are counted, and the interrupted item is neither
            // processed nor failed. With 4 processed and 1 failed, succeeded is 3.
            if (outcome.Code == ErrorCode.OperationCancelled)
            {
                return new AssetClearResult(processed, processed - failures.Count, failures, Cancelled: true);
            }

            var (code, detail) = outcome;
            // A failure is logged and kept, and the batch moves on to the next item.
            if (code is not null)
            {
                _logger.LogWarning("Could not clear {Family} for {Game} at {Target}: {Code} {Detail}", item.Family, item.GameName, item.TargetDirectory, code, detail);
                failures.Add(new AssetClearFailure(item.Family, item.GameName, item.TargetDirectory, code.Value, detail));
            }

            processed++;
        }

        return new AssetClearResult(processed, processed - failures.Count, failures, Cancelled: false);
    }

    /// <summary>
    /// Returns no code when the folder was cleared, else the ErrorCode that names why not.
    /// </summary>
    private async Task<(ErrorCode? Code, string? Detail)> ClearOneAsync(AssetUpdateItem item, CancellationToken cancellationToken)
    {
        // Every exception except cancellation becomes a code, so one game cannot stop the batch.
        try
        {
            switch (item.Family)
            {
                case AssetFamily.FrameGen:
                    return Outcome(await _frameGen.RestoreAsync(item.TargetDirectory, null, cancellationToken).ConfigureAwait(false));
                case AssetFamily.SmoothMotion:
                    var smoothMotion = await _smoothMotion.RestoreAsync(item.GameName, item.TargetDirectory, item.ExePath, null, cancellationToken).ConfigureAwait(false);
                    // Smooth Motion's file report is wrapped so it is judged by the same Outcome
                    // rule as frame generation.
                    return smoothMotion.IsFailure ? (smoothMotion.Error!.Code, smoothMotion.Error.Diagnostic) : Outcome(Result<RestoreReport>.Ok(smoothMotion.Value!.Files));
                default:
                    // Uninstalling DLSS5 needs the executable. Without one the item fails as
                    // FileNotFound, and nothing is called.
                    if (string.IsNullOrWhiteSpace(item.ExePath))
                    {
                        return (ErrorCode.FileNotFound, "The game's executable is not known.");
                    }

                    var dlss5 = await _dlss5.UninstallAsync(item.TargetDirectory, item.ExePath, null, cancellationToken).ConfigureAwait(false);
                    // An uninstall that leaves files behind counts as Conflict, listing the
                    // remaining paths.
                    return dlss5.IsFailure ? (dlss5.Error!.Code, dlss5.Error.Diagnostic)
                        : dlss5.Value!.IsClean ? (null, null) : (ErrorCode.Conflict, string.Join(", ", dlss5.Value.Remaining));
            }
        }
        catch (OperationCanceledException)
        {
            // This is rethrown so ClearAsync sees the cancellation instead of recording an
            // InternalError.
            throw;
        }
        catch (IOException ex)
        {
            // Any IOException is reported as FileLocked, with its message as the detail.
            return (ErrorCode.FileLocked, ex.Message);
        }
        catch (UnauthorizedAccessException ex)
        {
            return (ErrorCode.AccessDenied, ex.Message);
        }
        catch (Exception ex)
        {
            return (ErrorCode.InternalError, ex.Message);
        }
    }

    private static (ErrorCode? Code, string? Detail) Outcome(Result<RestoreReport> restore)
    {
        if (restore.IsFailure)
        {
            return (restore.Error!.Code, restore.Error.Diagnostic);
        }

        var files = restore.Value!;
        // Success needs both zero conflicts and no leftovers. ConflictedFiles may be null, so only
        // the leftovers are listed then.
        return files.Conflicts == 0 && files.Leftovers.Count == 0
            ? (null, null)
            : (ErrorCode.Conflict, string.Join(", ", (files.ConflictedFiles ?? []).Concat(files.Leftovers)));
    }
}
