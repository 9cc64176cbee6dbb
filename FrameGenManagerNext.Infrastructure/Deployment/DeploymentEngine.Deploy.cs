using FrameGenManagerNext.Domain.Deployment;
using FrameGenManagerNext.Domain.Errors;
using FrameGenManagerNext.Domain.Results;
using Microsoft.Extensions.Logging;

namespace FrameGenManagerNext.Infrastructure.Deployment;

/// <summary>
/// Inspect, deploy and clean: the half of the engine that writes into a target folder.
/// </summary>
public sealed partial class DeploymentEngine
{
    /// <summary>
    /// Without an active manifest a planned file already holding its planned hash means an
    /// unrecorded install; with one, the recorded files decide (a matching write time skips the
    /// hash), and only then the pack id and version. The options-dependent INI is never compared
    /// with the plan.
    /// </summary>
    public async Task<Result<DeploymentInspection>> InspectAsync(DeploymentPlan plan, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(plan);
        Result<string> targetResult = ValidateTarget(plan.TargetDirectory);
        if (targetResult.IsFailure)
        {
            return Result<DeploymentInspection>.Fail(targetResult.Error!);
        }
        string target = targetResult.Value!;
        DeploymentManifest? manifest = await _backups.LoadManifestAsync(plan.FamilyId, target, cancellationToken).ConfigureAwait(false);
        if (!IsActive(manifest))
        {
            // Without an active manifest, a single planned file already holding its planned hash
            // is enough for InstalledWithoutManifest. Missing, unreachable or differing files mean
            // NotDeployed.
            foreach (DeploymentFilePlan file in plan.Files)
            {
                Result<string> path = GetTargetPath(target, file.RelativePath);
                if (path.IsSuccess && File.Exists(path.Value) && await HashMatchesAsync(path.Value!, file.Sha256, cancellationToken).ConfigureAwait(false))
                {
                    return Result<DeploymentInspection>.Ok(new DeploymentInspection(DeploymentState.InstalledWithoutManifest));
                }
            }
            return Result<DeploymentInspection>.Ok(new DeploymentInspection(DeploymentState.NotDeployed));
        }
        // Any active state other than Installed, such as an Installing manifest left by a crash,
        // reports Partial before any file is checked.
        if (manifest!.State != DeploymentManifestState.Installed)
        {
            return Result<DeploymentInspection>.Ok(new DeploymentInspection(DeploymentState.Partial));
        }
        foreach (DeployedFileRecord record in manifest.Files)
        {
            Result<string> path = GetTargetPath(target, record.RelativePath);
            // Records are checked in order, so the first missing or unreachable file reports
            // Partial even if an earlier file had a differing write time.
            if (path.IsFailure || !File.Exists(path.Value))
            {
                return Result<DeploymentInspection>.Ok(new DeploymentInspection(DeploymentState.Partial));
            }
            // The write time is stamped after a successful deploy. An unchanged time skips
            // hashing; a changed time falls through to the hash.
            if (record.LastWriteTimeUtcTicks == File.GetLastWriteTimeUtc(path.Value!).Ticks)
            {
                continue;
            }
            if (!await HashMatchesAsync(path.Value!, record.Sha256, cancellationToken).ConfigureAwait(false))
            {
                return Result<DeploymentInspection>.Ok(new DeploymentInspection(DeploymentState.Conflict));
            }
        }
        // Outdated is reported only when all recorded files are intact. Pack id and version are
        // compared case-insensitively.
        bool outdated = !string.Equals(manifest.PackId, plan.PackId, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(manifest.PackVersion, plan.PackVersion, StringComparison.OrdinalIgnoreCase);
        return Result<DeploymentInspection>.Ok(new DeploymentInspection(outdated ? DeploymentState.Outdated : DeploymentState.Installed));
    }

    /// <summary>
    /// Originals are backed up and an Installing manifest saved before the first write, so a crash
    /// can still be restored. A redeploy keeps the first backups of the files it already recorded
    /// and undoes its records the new plan drops. Any failure while writing rolls back what was
    /// written.
    /// </summary>
    public async Task<Result<DeploymentReport>> DeployAsync(DeploymentPlan plan, IProgress<DeploymentProgress>? progress, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(plan);
        Result<string> targetResult = ValidateTarget(plan.TargetDirectory);
        if (targetResult.IsFailure)
        {
            return Result<DeploymentReport>.Fail(targetResult.Error!);
        }
        string target = targetResult.Value!;
        Result valid = ValidatePlan(plan, target);
        if (valid.IsFailure)
        {
            return Result<DeploymentReport>.Fail(valid.Error!);
        }

        // The lock is keyed by family and target. A second deploy or clean on the same pair fails
        // at once with FileLocked instead of waiting.
        TargetLock? targetLock = TargetLock.TryAcquire(Path.Combine(_paths.StateDirectory, "locks"), plan.FamilyId, target);
        if (targetLock is null)
        {
            return Result<DeploymentReport>.Fail(AppError.Create(ErrorCode.FileLocked, ("target", target), ("reason", "another operation is already running")));
        }
        using (targetLock)
        {
            progress?.Report(new DeploymentProgress("planning", string.Empty, 0, plan.Files.Count));
            var targets = new List<(DeploymentFilePlan File, string Relative, string Path)>();
            // Every file is verified, and checked for being in use, before anything is written. A
            // bad source or a running game fails with the folder untouched.
            foreach (DeploymentFilePlan file in plan.Files)
            {
                Result verified = await VerifyPlannedFileAsync(file, cancellationToken).ConfigureAwait(false);
                if (verified.IsFailure)
                {
                    return Result<DeploymentReport>.Fail(verified.Error!);
                }
                string relative = NormalizeRelative(file.RelativePath)!;
                Result<string> path = GetTargetPath(target, relative);
                if (path.IsFailure)
                {
                    return Result<DeploymentReport>.Fail(path.Error!);
                }
                if (File.Exists(path.Value) && IsFileLocked(path.Value!))
                {
                    return Result<DeploymentReport>.Fail(AppError.Create(ErrorCode.FileLocked, ("file", relative), ("reason", "the file is in use; close the game first")));
                }
                targets.Add((file, relative, path.Value!));
            }

            string backupDirectory = _backups.GetBackupDirectory(plan.FamilyId, target);
            DeploymentManifest? previous = await _backups.LoadManifestAsync(plan.FamilyId, target, cancellationToken).ConfigureAwait(false);
            var firstRecords = new Dictionary<string, DeployedFileRecord>(StringComparer.OrdinalIgnoreCase);
            if (IsActive(previous))
            {
                foreach (DeployedFileRecord record in previous!.Files)
                {
                    // Records are keyed case-insensitively, so a planned path differing only in
                    // case reuses the earlier record.
                    firstRecords[record.RelativePath] = record;
                }
                var planned = targets.Select(item => item.Relative).ToHashSet(StringComparer.OrdinalIgnoreCase);
                // Records the new plan no longer contains are rolled back from their backups
                // before new backups are taken.
                await RollbackAsync(previous.Files.Where(record => !planned.Contains(record.RelativePath)).ToList(), target, backupDirectory).ConfigureAwait(false);
            }

            var records = new List<DeployedFileRecord>();
            int backedUp = 0;
            DeploymentManifest installing;
            try
            {
                foreach ((DeploymentFilePlan file, string relative, string path) in targets)
                {
                    // An already-recorded file keeps its first record, which points at the backup
                    // of the true original; only the hash is updated. Backing it up again would
                    // store our own file as the original.
                    if (firstRecords.TryGetValue(relative, out DeployedFileRecord? first))
                    {
                        records.Add(first with { Sha256 = file.Sha256 });
                        continue;
                    }
                    bool existed = File.Exists(path);
                    if (existed)
                    {
                        string backupPath = BackupStore.GetBackupFilePath(backupDirectory, relative);
                        Directory.CreateDirectory(Path.GetDirectoryName(backupPath)!);
                        File.Copy(path, backupPath, overwrite: true);
                        backedUp++;
                    }
                    // Each record notes whether an original existed and, if so, the relative path
                    // of its backup.
                    records.Add(new DeployedFileRecord(relative, file.Sha256, existed, existed ? relative : null));
                }
                // The Installing manifest is saved before the first write. A failure up to here
                // returns before the folder is changed.
                installing = CreateManifest(plan, target, DeploymentManifestState.Installing, records);
                await _backups.SaveManifestAsync(installing, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                return Result<DeploymentReport>.Fail(MapIoError(ex, target));
            }

            var written = new List<DeployedFileRecord>();
            try
            {
                for (int index = 0; index < targets.Count; index++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    (DeploymentFilePlan file, string relative, string path) = targets[index];
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                    // The record is added before writing, so a copy that fails partway is still
                    // rolled back.
                    written.Add(records[index]);
                    if (file.SourcePath != null)
                    {
                        File.Copy(file.SourcePath, path, overwrite: true);
                    }
                    else
                    {
                        await File.WriteAllBytesAsync(path, file.Content!, cancellationToken).ConfigureAwait(false);
                    }
                    // Each file is hashed right after writing. A mismatch rolls back everything
                    // written so far, this file included, and marks the manifest RolledBack.
                    if (!await HashMatchesAsync(path, file.Sha256, cancellationToken).ConfigureAwait(false))
                    {
                        await RollbackAsync(written, target, backupDirectory).ConfigureAwait(false);
                        await SaveRolledBackAsync(installing).ConfigureAwait(false);
                        return Result<DeploymentReport>.Fail(AppError.Create(ErrorCode.PackHashMismatch, ("file", relative), ("reason", "written file does not match the plan")));
                    }
                    progress?.Report(new DeploymentProgress("writing", relative, index + 1, targets.Count));
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is OperationCanceledException)
            {
                _logger.LogWarning(ex, "Deployment into {Target} failed; rolling back", target);
                await RollbackAsync(written, target, backupDirectory).ConfigureAwait(false);
                await SaveRolledBackAsync(installing).ConfigureAwait(false);
                // Cancellation also rolls back and marks the manifest, and only then is rethrown.
                if (ex is OperationCanceledException)
                {
                    throw;
                }
                return Result<DeploymentReport>.Fail(MapIoError(ex, target));
            }

            try
            {
                // The files are already in place, so this final save ignores cancellation. Stamped
                // write times let later inspections skip hashing.
                await _backups.SaveManifestAsync(CreateManifest(plan, target, DeploymentManifestState.Installed, StampTimestamps(records, target)), CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // The files are in place and the Installing manifest still lets a restore undo them.
                return Result<DeploymentReport>.Fail(MapIoError(ex, target));
            }
            progress?.Report(new DeploymentProgress("done", string.Empty, targets.Count, targets.Count));
            _logger.LogInformation("Deployed {Family} {Pack} {Version} into {Target}", plan.FamilyId, plan.PackId, plan.PackVersion, target);
            // The backed-up count covers only new backups. Files that kept their first backup are
            // not counted again.
            return Result<DeploymentReport>.Ok(new DeploymentReport(DeploymentState.Installed, targets.Count, backedUp, new List<string>()));
        }
    }

    /// <summary>
    /// Cleans files no manifest records: refused while a deployment is recorded. A path is removed
    /// only when it still holds one of its candidate hashes, else it is kept as a conflict; the INI
    /// and owned folders go only once something of ours was removed, and nothing removed fails
    /// with NothingToUninstall.
    /// </summary>
    public async Task<Result<RestoreReport>> CleanAsync(string familyId, string targetDirectory, IReadOnlyList<CleanupCandidate> candidates, IReadOnlyList<string> ownedDirectories, string? iniRelativePath, IProgress<DeploymentProgress>? progress, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(familyId);
        ArgumentNullException.ThrowIfNull(candidates);
        Result<string> targetResult = ValidateTarget(targetDirectory);
        if (targetResult.IsFailure)
        {
            return Result<RestoreReport>.Fail(targetResult.Error!);
        }
        string target = targetResult.Value!;
        TargetLock? targetLock = TargetLock.TryAcquire(Path.Combine(_paths.StateDirectory, "locks"), familyId, target);
        if (targetLock is null)
        {
            return Result<RestoreReport>.Fail(AppError.Create(ErrorCode.FileLocked, ("target", target), ("reason", "another operation is already running")));
        }
        using (targetLock)
        {
            // Cleaning is refused while a deployment is recorded, because restoring from backups
            // is the way to undo that deployment.
            if (IsActive(await _backups.LoadManifestAsync(familyId, target, cancellationToken).ConfigureAwait(false)))
            {
                return Result<RestoreReport>.Fail(AppError.Create(ErrorCode.Conflict, ("target", target), ("reason", "a recorded deployment exists; restore it instead")));
            }
            var warnings = new List<string>();
            var conflictedFiles = new List<string>();
            var removedRecords = new List<DeployedFileRecord>();
            // Invalid paths are dropped. Candidates are grouped case-insensitively, so one path
            // can accept several hashes, for example one per pack version.
            var groups = candidates
                .Select(candidate => (Relative: NormalizeRelative(candidate.RelativePath), candidate.Sha256))
                .Where(candidate => candidate.Relative != null)
                .GroupBy(candidate => candidate.Relative!, StringComparer.OrdinalIgnoreCase)
                .ToList();
            foreach (var group in groups)
            {
                cancellationToken.ThrowIfCancellationRequested();
                Result<string> path = GetTargetPath(target, group.Key);
                // A file that is absent or unreachable is skipped and does not count as a
                // conflict.
                if (path.IsFailure || !File.Exists(path.Value))
                {
                    continue;
                }
                string hash = await HashFileAsync(path.Value!, cancellationToken).ConfigureAwait(false);
                // A file matching none of its candidate hashes is kept and reported as a conflict.
                if (!group.Any(candidate => string.Equals(candidate.Sha256, hash, StringComparison.OrdinalIgnoreCase)))
                {
                    conflictedFiles.Add(group.Key);
                    warnings.Add("Modified file left in place: " + group.Key);
                    continue;
                }
                if (TryFileAction(() => File.Delete(path.Value!), group.Key, warnings))
                {
                    removedRecords.Add(new DeployedFileRecord(group.Key, hash, false, null));
                    // Progress counts removed files against the number of groups, so skipped
                    // groups leave it short of the total.
                    progress?.Report(new DeploymentProgress("uninstalling", group.Key, removedRecords.Count, groups.Count));
                }
                else
                {
                    conflictedFiles.Add(group.Key);
                }
            }
            // With nothing removed, the INI and owned folders are left untouched and the kept
            // paths are listed.
            if (removedRecords.Count == 0)
            {
                return Result<RestoreReport>.Fail(AppError.Create(ErrorCode.NothingToUninstall, ("target", target), ("kept", string.Join(", ", conflictedFiles))));
            }
            // The INI is removed without a hash check, and only after at least one candidate was
            // removed. It is recorded with an empty hash.
            if (iniRelativePath != null && NormalizeRelative(iniRelativePath) is string ini && GetTargetPath(target, ini) is { IsSuccess: true } iniPath
                && File.Exists(iniPath.Value) && TryFileAction(() => File.Delete(iniPath.Value!), ini, warnings))
            {
                removedRecords.Add(new DeployedFileRecord(ini, string.Empty, false, null));
            }
            // This manifest exists only to hand the removed paths to the cleanup helpers; it is
            // never saved.
            var removed = new DeploymentManifest { FamilyId = familyId, TargetDirectory = target, Files = removedRecords };
            RemoveEmptyParents(removed, target);
            // Conflicted paths passed GetTargetPath above, and are shielded from the folder sweep.
            HashSet<string> protectedPaths = conflictedFiles.Select(file => GetTargetPath(target, file).Value!).ToHashSet(StringComparer.OrdinalIgnoreCase);
            SweepOwnedDirectories(ownedDirectories, target, protectedPaths, warnings);
            List<string> leftovers = CollectLeftovers(removed, target);
            progress?.Report(new DeploymentProgress("done", string.Empty, removedRecords.Count, removedRecords.Count));
            return Result<RestoreReport>.Ok(new RestoreReport(0, removedRecords.Count, conflictedFiles.Count, leftovers, warnings, conflictedFiles));
        }
    }

    /// <summary>
    /// A manifest that was restored or rolled back no longer records anything in the folder.
    /// </summary>
    private static bool IsActive(DeploymentManifest? manifest) =>
        manifest is not null && manifest.State is not (DeploymentManifestState.Restored or DeploymentManifestState.RolledBack);

    /// <summary>
    /// Hashes are compared case-insensitively, so upper- and lower-case hex both match.
    /// </summary>
    private static async Task<bool> HashMatchesAsync(string path, string sha256, CancellationToken cancellationToken) =>
        string.Equals(await HashFileAsync(path, cancellationToken).ConfigureAwait(false), sha256, StringComparison.OrdinalIgnoreCase);
}
