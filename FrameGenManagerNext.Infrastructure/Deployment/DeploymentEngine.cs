/*
 * Restores a target folder from a deployment manifest and its backups. It also loads saved options
 * or manifests, discards backup folders, and validates, hashes and timestamps planned or deployed
 * files. RestoreAsync first validates the target, takes a lock for the family and target, and
 * loads the manifest. It then compares each recorded file's current SHA-256 with its recorded hash
 * to decide whether to copy the backup back, delete the file, or count a conflict. After that pass
 * it prunes emptied folders and sweeps the folders the caller names unless they hold protected
 * paths. Finally it scans for leftovers and saves the manifest as Restored or Partial.
 */
using FrameGenManagerNext.Core.Features.Deployment;
using FrameGenManagerNext.Domain.Deployment;
using FrameGenManagerNext.Domain.Results;
using FrameGenManagerNext.Domain.Errors;
using FrameGenManagerNext.Domain.Safety;
using FrameGenManagerNext.Infrastructure.Paths;
using Microsoft.Extensions.Logging;
using System.Security.Cryptography;

namespace FrameGenManagerNext.Infrastructure.Deployment;

public sealed partial class DeploymentEngine : IDeploymentEngine
{
    /// <summary>
    /// Warning list returned when the manifest is already Restored, so a repeated restore succeeds
    /// with zero counts and this one message.
    /// </summary>
    private static string[] AlreadyRestoredWarnings { get; } =
    [
        "This deployment was already restored."
    ];

    /// <summary>
    /// Supplies StateDirectory, under whose locks subfolder RestoreAsync takes its target lock.
    /// </summary>
    private readonly AppPaths _paths;

    /// <summary>
    /// Loads and saves manifests and resolves the backup folder for a family and target, along with
    /// file paths inside that folder.
    /// </summary>
    private readonly BackupStore _backups;

    private readonly ILogger<DeploymentEngine> _logger;

    public DeploymentEngine(AppPaths paths, BackupStore backups, ILogger<DeploymentEngine> logger)
    {
        _paths = paths;
        _backups = backups;
        _logger = logger;
    }

    /// <summary>
    /// Returns a failed result for an invalid target, a held lock or a missing manifest. Otherwise
    /// it returns counts of restored, removed and conflicted files, plus leftovers and warnings.
    /// Cancellation throws from inside the file loop instead of returning a result, and the
    /// manifest is not saved in that case. With force, files changed since deployment are
    /// overwritten from backup or deleted instead of being left in place as conflicts.
    /// </summary>
    public async Task<Result<RestoreReport>> RestoreAsync(string familyId, string targetDirectory, IProgress<DeploymentProgress>? progress, CancellationToken cancellationToken, IReadOnlyList<string>? ownedDirectories = null, bool force = false)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(familyId);
        // The normalized full path from ValidateTarget is used for every later step; the raw
        // argument is not used again.
        Result<string> targetResult = ValidateTarget(targetDirectory);
        if (targetResult.IsFailure)
        {
            return Result<RestoreReport>.Fail(targetResult.Error!);
        }

        string lockDirectory = Path.Combine(_paths.StateDirectory, "locks");
        // A null lock means another operation holds this family and target, so the restore fails
        // at once with FileLocked instead of waiting.
        TargetLock? targetLock = TargetLock.TryAcquire(lockDirectory, familyId, targetResult.Value!);
        if (targetLock is null)
        {
            return Result<RestoreReport>.Fail(AppError.Create(ErrorCode.FileLocked, ("target", targetResult.Value!), ("reason", "another operation is already running")));
        }

        // The lock stays held until the manifest is saved and the report built, and every return
        // inside this block releases it.
        using (targetLock)
        {
            DeploymentManifest? manifest = await _backups.LoadManifestAsync(familyId, targetResult.Value!, cancellationToken);
            if (manifest is null)
            {
                return Result<RestoreReport>.Fail(AppError.Create(ErrorCode.ManifestMissing, ("target", targetResult.Value!)));
            }
            // A repeated restore is a successful no-op: no file is touched and the manifest is not
            // rewritten.
            if (manifest.State == DeploymentManifestState.Restored)
            {
                return Result<RestoreReport>.Ok(new RestoreReport(0, 0, 0, Array.Empty<string>(), AlreadyRestoredWarnings, null));
            }
            string backupDirectory = _backups.GetBackupDirectory(familyId, targetResult.Value!);
            List<string> warnings = new List<string>();
            int restored = 0;
            int removed = 0;
            int conflicts = 0;
            // conflictedPaths holds full paths of conflicted files whose path resolved, and later
            // shields their folders from the sweep. conflictedFiles holds relative paths for the
            // report, including invalid ones and missing originals.
            HashSet<string> conflictedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            List<string> conflictedFiles = new List<string>();
            // Files that existed before deployment are originals. Their resolved paths are
            // collected up front so the owned-folder sweep never deletes a folder that contains
            // one, whether or not its restore succeeded. Records whose path fails to resolve are
            // dropped from this set.
            HashSet<string> keepPaths = manifest.Files
                .Where(record => record.ExistedBefore)
                .Select(record => GetTargetPath(targetResult.Value!, record.RelativePath))
                .Where(path => path.IsSuccess)
                .Select(path => path.Value!)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (DeployedFileRecord record in manifest.Files)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Each recorded relative path is checked again against the target root; a path
                // that escapes it is counted as a conflict and never touched.
                Result<string> path = GetTargetPath(targetResult.Value!, record.RelativePath);
                if (path.IsFailure)
                {
                    warnings.Add("Invalid recorded path: " + record.RelativePath);
                    conflicts++;
                    conflictedFiles.Add(record.RelativePath);
                    continue;
                }
                // A null or empty backup name means no backup was taken, so backupPath stays null
                // and every branch that needs a backup treats it as missing.
                var backupPath = string.IsNullOrEmpty(record.BackupRelativePath) ? null : BackupStore.GetBackupFilePath(backupDirectory, record.BackupRelativePath);
                // Three cases follow: the file is present and unchanged since deployment, present
                // but changed, or absent.
                if (File.Exists(path.Value))
                {
                    string hash;
                    try
                    {
                        // HashFileAsync opens with read, write and delete sharing, so a file
                        // another process has open can often still be hashed. A read failure marks
                        // the record conflicted and skips it.
                        hash = await HashFileAsync(path.Value!, cancellationToken);
                    }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                    {
                        conflicts++;
                        conflictedPaths.Add(path.Value!);
                        conflictedFiles.Add(record.RelativePath);
                        warnings.Add("Could not read " + record.RelativePath + ": " + ex.Message);
                        continue;
                    }
                    // A hash that differs from the recorded one means the file changed after
                    // deployment, possibly back to its original content.
                    if (!string.Equals(hash, record.Sha256, StringComparison.OrdinalIgnoreCase))
                    {
                        // If the current content equals the backup, the original is already in
                        // place, so it counts as restored without copying. For example, a deployed
                        // file later overwritten with the original bytes hashes the same as its
                        // backup.
                        if (record.ExistedBefore && backupPath is string backupSource && File.Exists(backupSource))
                        {
                            // An unreadable backup cannot match, so the file is handled as changed below.
                            string? backupHash;
                            try
                            {
                                backupHash = await HashFileAsync(backupSource, cancellationToken);
                            }
                            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                            {
                                backupHash = null;
                            }
                            if (string.Equals(hash, backupHash, StringComparison.OrdinalIgnoreCase))
                            {
                                restored++;
                                continue;
                            }
                        }
                        // Without force, a changed file is kept and counted as a conflict. With
                        // force, it is replaced by the backup, or deleted when the backup is
                        // missing or the deployment added the file.
                        if (force)
                        {
                            if (record.ExistedBefore && backupPath != null && File.Exists(backupPath))
                            {
                                if (TryFileAction(() => File.Copy(backupPath, path.Value!, overwrite: true), record.RelativePath, warnings))
                                {
                                    restored++;
                                }
                                else
                                {
                                    conflicts++;
                                    conflictedPaths.Add(path.Value!);
                                    conflictedFiles.Add(record.RelativePath);
                                }
                            }
                            else if (record.ExistedBefore)
                            {
                                // For an original whose backup is gone, force deletes the changed
                                // file and warns, because the original content cannot be
                                // recovered.
                                if (TryFileAction(() => File.Delete(path.Value!), record.RelativePath, warnings))
                                {
                                    removed++;
                                    warnings.Add("Original backup is missing; deleted " + record.RelativePath + ".");
                                }
                                else
                                {
                                    conflicts++;
                                    conflictedPaths.Add(path.Value!);
                                    conflictedFiles.Add(record.RelativePath);
                                }
                            }

                            else if (TryFileAction(() => File.Delete(path.Value!), record.RelativePath, warnings))
                            {
                                removed++;
                            }
                            else
                            {
                                conflicts++;
                                conflictedPaths.Add(path.Value!);
                                conflictedFiles.Add(record.RelativePath);
                            }
                        }
                        else
                        {
                            conflicts++;
                            conflictedPaths.Add(path.Value!);
                            conflictedFiles.Add(record.RelativePath);
                            warnings.Add("Modified file left in place: " + record.RelativePath);
                        }
                        continue;
                    }
                    // The file is unchanged since deployment: an original is copied back over the
                    // deployed version, and a file the deployment added is deleted.
                    if (record.ExistedBefore)
                    {
                        if (backupPath != null && File.Exists(backupPath))
                        {
                            if (TryFileAction(() => File.Copy(backupPath, path.Value!, overwrite: true), record.RelativePath, warnings))
                            {
                                restored++;
                            }
                            else
                            {
                                conflicts++;
                                conflictedPaths.Add(path.Value!);
                                conflictedFiles.Add(record.RelativePath);
                            }
                        }
                        else
                        {
                            // Without a backup an unchanged original cannot be put back, so the
                            // deployed file stays and the record is a conflict, even with force.
                            conflicts++;
                            conflictedPaths.Add(path.Value!);
                            conflictedFiles.Add(record.RelativePath);
                            warnings.Add("Original backup is missing: " + record.RelativePath);
                        }
                    }
                    else if (TryFileAction(() => File.Delete(path.Value!), record.RelativePath, warnings))
                    {
                        removed++;
                    }
                    else
                    {
                        conflicts++;
                        conflictedPaths.Add(path.Value!);
                        conflictedFiles.Add(record.RelativePath);
                    }
                }
                else if (record.ExistedBefore)
                {
                    // The file is absent: an original is recreated from backup, creating its
                    // parent folder first because pruning may have removed it. An absent file that
                    // the deployment added needs no action and counts in no total.
                    if (backupPath != null && File.Exists(backupPath))
                    {
                        string? parent = Path.GetDirectoryName(path.Value);
                        if (TryFileAction(delegate
                        {
                            if (!string.IsNullOrWhiteSpace(parent))
                            {
                                Directory.CreateDirectory(parent);
                            }
                            File.Copy(backupPath, path.Value!, overwrite: true);
                        }, record.RelativePath, warnings))
                        {
                            restored++;
                        }
                        else
                        {
                            conflicts++;
                            conflictedPaths.Add(path.Value!);
                            conflictedFiles.Add(record.RelativePath);
                        }
                    }
                    else
                    {
                        warnings.Add("Original backup is missing: " + record.RelativePath);
                        // The original is gone from both places; only a forced restore gives it up.
                        if (!force)
                        {
                            conflicts++;
                            conflictedFiles.Add(record.RelativePath);
                        }
                    }
                }
                // Progress counts only restored plus removed files against the number of records,
                // so conflicts keep it from advancing one step per file.
                progress?.Report(new DeploymentProgress("restoring", record.RelativePath, restored + removed, manifest.Files.Count));
            }
            // This runs after the file pass, so folders emptied by deletions are pruned before the
            // sweep and the leftover scan.
            RemoveEmptyParents(manifest, targetResult.Value!);
            // Protected paths combine conflicted files with the pre-existing originals; any owned
            // folder that holds one of them survives the sweep.
            HashSet<string> protectedPaths = new HashSet<string>(conflictedPaths, StringComparer.OrdinalIgnoreCase);
            protectedPaths.UnionWith(keepPaths);
            SweepOwnedDirectories(ownedDirectories, targetResult.Value!, protectedPaths, warnings);
            List<string> leftovers = CollectLeftovers(manifest, targetResult.Value!);
            // The manifest is marked Restored only if every file was handled and no unknown files
            // remain; otherwise Partial, so a later restore can retry.
            DeploymentManifestState finalState = ((conflicts == 0 && leftovers.Count == 0) ? DeploymentManifestState.Restored : DeploymentManifestState.Partial);
            // The rebuilt manifest keeps the files, options and creation time; only the state and
            // the target directory are set again.
            DeploymentManifest finalManifest = CreateManifest(manifest, targetResult.Value!, finalState);
            await _backups.SaveManifestAsync(finalManifest, cancellationToken);
            // The final report always shows full completion, whatever the counts were.
            progress?.Report(new DeploymentProgress("done", string.Empty, manifest.Files.Count, manifest.Files.Count));
            return Result<RestoreReport>.Ok(new RestoreReport(
                RestoredFiles: restored,
                RemovedFiles: removed,
                Conflicts: conflicts,
                Leftovers: leftovers,
                Warnings: warnings,
                ConflictedFiles: conflictedFiles));
        }
    }

    /// <summary>
    /// Runs one file operation and turns IO or access failures into a warning and false, so one
    /// stuck file does not abort the restore. Other exception types still propagate.
    /// </summary>
    private static bool TryFileAction(System.Action action, string relativePath, List<string> warnings)
    {
        try
        {
            action();
            return true;
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            warnings.Add("Could not update " + relativePath + ": " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Deletes the whole backup folder for the family and target, and treats a folder that is
    /// already gone as success. The work runs synchronously and the result is wrapped in a
    /// completed task. Access failures map to AccessDenied and other IO failures to FileLocked.
    /// </summary>
    public Task<Result> DiscardBackupAsync(string familyId, string targetDirectory, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(familyId);
        cancellationToken.ThrowIfCancellationRequested();
        Result<string> targetResult = ValidateTarget(targetDirectory);
        if (targetResult.IsFailure)
        {
            return Task.FromResult(Result.Fail(targetResult.Error!));
        }
        string backupDirectory = _backups.GetBackupDirectory(familyId, targetResult.Value!);
        if (!Directory.Exists(backupDirectory))
        {
            return Task.FromResult(Result.Ok());
        }
        try
        {
            Directory.Delete(backupDirectory, recursive: true);
            _logger.LogInformation("Discarded deployment backup at {Path}", backupDirectory);
            return Task.FromResult(Result.Ok());
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "Could not discard deployment backup at {Path}", backupDirectory);
            return Task.FromResult(Result.Fail(new AppError((ex is UnauthorizedAccessException) ? ErrorCode.AccessDenied : ErrorCode.FileLocked, ex.Message)));
        }
    }

    /// <summary>
    /// Returns the options saved with the last deployment only while that deployment is live. An
    /// invalid target, a missing manifest, a RolledBack or Restored state, or an empty option set
    /// each give null.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, string>?> LoadOptionsAsync(string familyId, string targetDirectory, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(familyId);
        Result<string> targetResult = ValidateTarget(targetDirectory);
        if (targetResult.IsFailure)
        {
            return null;
        }

        DeploymentManifest? previous = await _backups.LoadManifestAsync(familyId, targetResult.Value!, cancellationToken);
        if (previous is null || previous.State == DeploymentManifestState.RolledBack || previous.State == DeploymentManifestState.Restored || previous.Options.Count == 0)
        {
            return null;
        }
        return previous.Options;
    }

    /// <summary>
    /// An invalid target yields null instead of an error, so callers handle it the same way as a
    /// missing manifest.
    /// </summary>
    public Task<DeploymentManifest?> LoadManifestAsync(string familyId, string targetDirectory, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(familyId);
        Result<string> targetResult = ValidateTarget(targetDirectory);
        if (targetResult.IsFailure)
        {
            return Task.FromResult<DeploymentManifest?>(null);
        }
        return _backups.LoadManifestAsync(familyId, targetResult.Value!, cancellationToken);
    }

    /// <summary>
    /// Deletes each folder the caller names under the target recursively, unless a protected path
    /// lies inside it. Names that resolve outside the target, or folders that do not exist, are
    /// skipped without a warning.
    /// </summary>
    private static void SweepOwnedDirectories(IReadOnlyList<string>? ownedDirectories, string targetDirectory, IReadOnlyCollection<string> protectedPaths, List<string> warnings)
    {
        if (ownedDirectories == null || ownedDirectories.Count == 0)
        {
            return;
        }
        foreach (string directory in ownedDirectories)
        {
            Result<string> path = SafePath.CombineUnderRoot(targetDirectory, directory);
            if (path.IsFailure || !Directory.Exists(path.Value))
            {
                continue;
            }
            // The trailing separator makes the prefix test match only paths inside the folder. For
            // example, 'C:\game\mods\' matches 'C:\game\mods\a.dll' but not 'C:\game\mods2\a.dll'.
            string tree = path.Value!.TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            bool holdsProtectedPath = protectedPaths.Any((string protectedPath) => protectedPath.StartsWith(tree, StringComparison.OrdinalIgnoreCase));
            if (holdsProtectedPath)
            {
                warnings.Add("Kept deployment folder '" + directory + "' because it contains files that are not ours.");
                continue;
            }
            try
            {
                Directory.Delete(path.Value!, recursive: true);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                warnings.Add("Could not remove deployment folder '" + directory + "': " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Builds a new manifest from a plan, stamped with the current time. The file list and options
    /// are copied into new collections, so later changes to the plan do not reach the manifest.
    /// </summary>
    private static DeploymentManifest CreateManifest(
        DeploymentPlan plan,
        string targetDirectory,
        DeploymentManifestState state,
        IReadOnlyList<DeployedFileRecord> files)
    {
        return new DeploymentManifest
        {
            FamilyId = plan.FamilyId,
            PackId = plan.PackId,
            PackVersion = plan.PackVersion,
            TargetDirectory = targetDirectory,
            CreatedUtc = DateTimeOffset.UtcNow,
            State = state,
            Files = files.ToList(),
            Options = new Dictionary<string, string>(plan.Options, StringComparer.Ordinal)
        };
    }

    /// <summary>
    /// Copies a manifest with a new state and target. Files and Options are shared by reference,
    /// not copied. CreatedUtc is kept so the leftover scan still measures from the original
    /// deployment time.
    /// </summary>
    private static DeploymentManifest CreateManifest(
        DeploymentManifest manifest,
        string targetDirectory,
        DeploymentManifestState state)
    {
        return new DeploymentManifest
        {
            FamilyId = manifest.FamilyId,
            PackId = manifest.PackId,
            PackVersion = manifest.PackVersion,
            TargetDirectory = targetDirectory,
            CreatedUtc = manifest.CreatedUtc,
            State = state,
            Files = manifest.Files,
            Options = manifest.Options
        };
    }

    /// <summary>
    /// Undoes written files in reverse order, so later writes are undone first. An original with an
    /// existing backup is copied back; anything else is deleted if present. Failures are logged and
    /// the loop moves on, and the method does no asynchronous work.
    /// </summary>
    private async Task RollbackAsync(IReadOnlyList<DeployedFileRecord> written, string targetDirectory, string backupDirectory)
    {
        foreach (DeployedFileRecord file in written.Reverse())
        {
            Result<string> path = GetTargetPath(targetDirectory, file.RelativePath);
            if (path.IsFailure)
            {
                continue;
            }
            try
            {
                if (file.ExistedBefore)
                {
                    string? backupRelativePath = file.BackupRelativePath;
                    string? backupPath;
                    // A null and an empty backup name both mean no backup, so the record falls
                    // through to deletion like a newly added file.
                    if (backupRelativePath == null)
                    {
                        backupPath = null;
                    }
                    else
                    {
                        backupPath = ((backupRelativePath.Length > 0) ? BackupStore.GetBackupFilePath(backupDirectory, backupRelativePath) : null);
                    }
                    if (backupPath != null && File.Exists(backupPath))
                    {
                        File.Copy(backupPath, path.Value!, overwrite: true);
                        continue;
                    }
                }
                if (File.Exists(path.Value))
                {
                    File.Delete(path.Value);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                _logger.LogWarning(ex, "Rollback failed for {Path}", path.Value);
            }
        }
        await Task.CompletedTask;
    }

    /// <summary>
    /// Saves the manifest as RolledBack without a cancellation token, so a cancelled caller cannot
    /// stop the save. A save failure is only logged.
    /// </summary>
    private async Task SaveRolledBackAsync(DeploymentManifest manifest)
    {
        try
        {
            DeploymentManifest record = CreateManifest(manifest, manifest.TargetDirectory, DeploymentManifestState.RolledBack);
            await _backups.SaveManifestAsync(record, CancellationToken.None);
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "Could not persist rolled-back manifest");
        }
    }

    /// <summary>
    /// For each recorded file, walks up from its folder and deletes folders that are now empty. The
    /// walk stops at the first missing or non-empty folder, at the target root, or on any IO error.
    /// For example, for 'a/b/c.dll' it tries 'a/b' and then 'a', never the target itself.
    /// </summary>
    private static void RemoveEmptyParents(DeploymentManifest manifest, string targetDirectory)
    {
        foreach (DeployedFileRecord file in manifest.Files)
        {
            Result<string> path = GetTargetPath(targetDirectory, file.RelativePath);
            if (path.IsFailure)
            {
                continue;
            }
            string? directory = Path.GetDirectoryName(path.Value);
            while (!string.IsNullOrWhiteSpace(directory)
                && SafePath.IsUnderRoot(targetDirectory, directory)
                && !string.Equals(Path.TrimEndingDirectorySeparator(directory), Path.TrimEndingDirectorySeparator(targetDirectory), StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    // A non-recursive Directory.Delete would fail on a non-empty folder anyway;
                    // checking first lets the walk stop quietly instead.
                    if (!Directory.Exists(directory) || Directory.EnumerateFileSystemEntries(directory).Any())
                    {
                        break;
                    }
                    Directory.Delete(directory);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    break;
                }
                directory = Path.GetDirectoryName(directory);
            }
        }
    }

    private static List<string> CollectLeftovers(DeploymentManifest manifest, string targetDirectory)
    {
        // Only top-level folders from recorded paths are scanned; a first segment containing a dot
        // is taken to be a file at the root and skipped. Only files written since the manifest was
        // created count, so files the folder already held before the deployment are not leftovers.
        HashSet<string> recognized = new HashSet<string>(manifest.Files.Select((DeployedFileRecord file) => file.RelativePath), StringComparer.OrdinalIgnoreCase);
        // For example, 'mods/x/y.dll' yields 'mods', while 'game.dll' yields 'game.dll', which the
        // dot test then drops.
        IEnumerable<string> recordedFirstSegments = from @file in manifest.Files
                                                    select @file.RelativePath.Split('/')[0] into segment
                                                    where !segment.Contains('.')
                                                    select segment;
        IEnumerable<string> directories = recordedFirstSegments.Distinct(StringComparer.OrdinalIgnoreCase);
        List<string> leftovers = new List<string>();
        foreach (string directory in directories)
        {
            Result<string> path = GetTargetPath(targetDirectory, directory);
            if (path.IsFailure || !Directory.Exists(path.Value))
            {
                continue;
            }
            try
            {
                foreach (string file in Directory.EnumerateFiles(path.Value!, "*", SearchOption.AllDirectories))
                {
                    string relative = Path.GetRelativePath(targetDirectory, file).Replace('\\', '/');
                    // Relative paths are converted to '/' separators so they match recorded paths
                    // in the case-insensitive set.
                    if (!recognized.Contains(relative) && File.GetLastWriteTimeUtc(file) >= manifest.CreatedUtc.UtcDateTime)
                    {
                        leftovers.Add(relative);
                    }
                    // The scan stops at 20 entries to keep the report short; the state is already
                    // Partial once any leftover is found.
                    if (leftovers.Count >= 20)
                    {
                        return leftovers;
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // An unreadable folder is reported as a leftover entry itself, which also makes
                // the final state Partial.
                leftovers.Add(directory + ": could not enumerate leftovers (" + ex.Message + ")");
            }
        }
        return leftovers;
    }
    private static Result<string> GetTargetPath(string targetDirectory, string relativePath)
    {
        return SafePath.CombineUnderRoot(targetDirectory, relativePath);
    }

    /// <summary>
    /// Resolves the target to a full path and requires that it exists and is not a protected system
    /// folder; callers pass that full path on. Malformed paths become InvalidPath errors instead of
    /// exceptions.
    /// </summary>
    private static Result<string> ValidateTarget(string targetDirectory)
    {
        if (string.IsNullOrWhiteSpace(targetDirectory))
        {
            return Result<string>.Fail(new AppError(ErrorCode.InvalidPath, "target directory is empty"));
        }
        string full;
        try
        {
            full = Path.GetFullPath(targetDirectory);
        }
        catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException || ex is PathTooLongException)
        {
            return Result<string>.Fail(new AppError(ErrorCode.InvalidPath, ex.Message));
        }
        if (!Directory.Exists(full))
        {
            return Result<string>.Fail(new AppError(ErrorCode.InvalidPath, "target directory does not exist: " + full));
        }
        if (SafePath.IsProtectedSystemDirectory(full))
        {
            return Result<string>.Fail(AppError.Create(ErrorCode.ProtectedPath, ("target", full)));
        }
        return Result<string>.Ok(full);
    }

    /// <summary>
    /// Checks a plan before any write and stops at the first problem. It requires the ids, a
    /// non-empty file list and a target matching the resolved one. Each file needs a unique
    /// normalized path, a well-formed hash, a non-negative size, and exactly one of source path or
    /// inline content, whose size matches. Content hashes are checked separately by
    /// VerifyPlannedFileAsync.
    /// </summary>
    private static Result ValidatePlan(DeploymentPlan plan, string targetDirectory)
    {
        if (string.IsNullOrWhiteSpace(plan.FamilyId) || string.IsNullOrWhiteSpace(plan.PackId) || string.IsNullOrWhiteSpace(plan.PackVersion) || plan.Files is null || plan.Files.Count == 0)
        {
            return Result.Fail(new AppError(ErrorCode.InvalidArgument, "deployment plan is incomplete"));
        }
        // The plan target is resolved the same way ValidateTarget resolves its input, so relative
        // and absolute forms of one folder compare equal.
        if (!string.Equals(Path.GetFullPath(plan.TargetDirectory), targetDirectory, StringComparison.OrdinalIgnoreCase))
        {
            return Result.Fail(new AppError(ErrorCode.InvalidPath, "plan target does not match the resolved target"));
        }
        HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (DeploymentFilePlan file in plan.Files)
        {
            string? relative = NormalizeRelative(file.RelativePath);
            if (relative is null)
            {
                return Result.Fail(new AppError(ErrorCode.InvalidPath, file.RelativePath));
            }
            // The set ignores case, so 'Bin/a.dll' and 'bin/a.dll' collide here as duplicates.
            if (!seen.Add(relative))
            {
                return Result.Fail(AppError.Create(ErrorCode.Conflict, ("path", relative), ("reason", "duplicate target path")));
            }
            if (!IsValidSha256(file.Sha256) || file.Size < 0)
            {
                return Result.Fail(new AppError(ErrorCode.InvalidArgument, "file hash or size is invalid"));
            }
            bool hasSource = file.SourcePath != null;
            bool hasContent = file.Content != null;
            if (hasSource == hasContent)
            {
                return Result.Fail(new AppError(ErrorCode.InvalidArgument, "file must have exactly one of source path or content"));
            }
            if (file.SourcePath != null)
            {
                if (!File.Exists(file.SourcePath))
                {
                    return Result.Fail(AppError.Create(ErrorCode.AssetMissing, ("file", file.SourcePath), ("reason", "source file is missing")));
                }
                if (new FileInfo(file.SourcePath).Length != file.Size)
                {
                    return Result.Fail(AppError.Create(ErrorCode.AssetMissing, ("file", file.SourcePath), ("reason", "source size does not match the plan")));
                }
            }
            else if (file.Content!.Length != file.Size)
            {
                return Result.Fail(new AppError(ErrorCode.InvalidArgument, "content size does not match the plan"));
            }
        }
        return Result.Ok();
    }

    /// <summary>
    /// Confirms that the bytes to deploy hash to the planned SHA-256, reading the source file or
    /// hashing the inline content. A mismatch fails with PackHashMismatch, and upper- or lower-case
    /// hex in the plan both match.
    /// </summary>
    private static async Task<Result> VerifyPlannedFileAsync(DeploymentFilePlan file, CancellationToken cancellationToken)
    {
        if (file.SourcePath != null)
        {
            string sourceHash = await HashFileAsync(file.SourcePath, cancellationToken);
            if (!string.Equals(sourceHash, file.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                return Result.Fail(AppError.Create(ErrorCode.PackHashMismatch, ("file", file.SourcePath)));
            }
            return Result.Ok();
        }
        if (file.Content is null)
        {
            return Result.Fail(new AppError(ErrorCode.InvalidArgument, "file has no content"));
        }
        string contentHash = Convert.ToHexString(SHA256.HashData(file.Content)).ToLowerInvariant();
        if (!string.Equals(contentHash, file.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            return Result.Fail(new AppError(ErrorCode.PackHashMismatch, "generated content hash mismatch"));
        }
        return Result.Ok();
    }

    /// <summary>
    /// Returns the SHA-256 of a file as 64 lower-case hex characters, the form compared with
    /// recorded hashes. The sharing flags let other processes write or delete the file meanwhile,
    /// and open failures propagate as exceptions.
    /// </summary>
    private static async Task<string> HashFileAsync(string path, CancellationToken cancellationToken)
    {
        await using FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
        byte[] bytes = await SHA256.HashDataAsync(stream, cancellationToken);
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    /// <summary>
    /// Maps access failures to AccessDenied and every other exception to FileLocked, keeping the
    /// target and the message as details.
    /// </summary>
    private static AppError MapIoError(Exception exception, string targetDirectory)
    {
        return AppError.Create((exception is UnauthorizedAccessException) ? ErrorCode.AccessDenied : ErrorCode.FileLocked, ("target", targetDirectory), ("reason", exception.Message));
    }

    /// <summary>
    /// Reduces SafePath's result to either the normalized path or null, so callers handle every
    /// rejection the same way.
    /// </summary>
    private static string? NormalizeRelative(string? relativePath)
    {
        Result<string> safePath = SafePath.NormalizeRelativePath(relativePath);
        if (!safePath.IsSuccess)
        {
            return null;
        }
        return safePath.Value;
    }

    /// <summary>
    /// Tries an exclusive read-write open and reads any IO or access failure as locked. A missing
    /// file also counts as locked, because FileNotFoundException is an IOException.
    /// </summary>
    private static bool IsFileLocked(string path)
    {
        try
        {
            using FileStream stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            return false;
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            return true;
        }
    }

    /// <summary>
    /// Accepts exactly 64 hex digits in either case, the length of a SHA-256 digest written in hex.
    /// </summary>
    private static bool IsValidSha256(string? value)
    {
        if (value != null && value.Length == 64)
        {
            return value.All(Uri.IsHexDigit);
        }
        return false;
    }

    /// <summary>
    /// Returns copies of the records carrying each target file's current last-write time in ticks.
    /// A path that fails to resolve, or whose read throws, gets null. The input list is left
    /// unchanged.
    /// </summary>
    private static List<DeployedFileRecord> StampTimestamps(List<DeployedFileRecord> records, string targetDirectory)
    {
        var result = new List<DeployedFileRecord>(records.Count);
        foreach (DeployedFileRecord record in records)
        {
            Result<string> path = GetTargetPath(targetDirectory, record.RelativePath);
            long? ticks = null;
            if (path.IsSuccess)
            {
                try
                {
                    ticks = new FileInfo(path.Value!).LastWriteTimeUtc.Ticks;
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    ticks = null;
                }
            }
            // The with expression produces a new record, so the original records are not modified.
            result.Add(record with { LastWriteTimeUtcTicks = ticks });
        }
        return result;
    }
}
