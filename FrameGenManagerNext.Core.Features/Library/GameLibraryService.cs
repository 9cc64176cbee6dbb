/*
 * Builds and edits a game library by scanning launchers and probing installs before saving.
 * ScanAsync runs every scanner in parallel, drops candidates without an existing install
 * directory, keeps one candidate per full install path chosen by LauncherPriority, then probes
 * them in parallel with at most one probe per processor. The final save and every edit method take
 * the same single-permit _writeLock around a load-modify-save, so two writes never interleave.
 * Each write reloads the store inside the lock rather than reusing older state. LoadAsync reads
 * without the lock.
 */
using FrameGenManagerNext.Domain.Library;
using FrameGenManagerNext.Domain.Safety;
using Microsoft.Extensions.Logging;
using System.IO;

namespace FrameGenManagerNext.Core.Features.Library;

public sealed partial class GameLibraryService : IGameLibraryService, IDisposable
{
    /// <summary>
    /// Materialised once so Count stays fixed for progress totals and the scanners are enumerated
    /// only once.
    /// </summary>
    private readonly List<IGameScanner> _scanners;
    private readonly IGameProbe _probe;
    private readonly IGameLibraryStore _store;
    private readonly ILogger<GameLibraryService> _logger;
    /// <summary>
    /// Async single-permit lock, because the guarded sections await store IO. Any new write path
    /// must take it around its own load and save, or a concurrent edit could be lost.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    public GameLibraryService(IEnumerable<IGameScanner> scanners, IGameProbe probe,
                              IGameLibraryStore store, ILogger<GameLibraryService> logger)
    {
        _scanners = scanners.ToList();
        _probe = probe;
        _store = store;
        _logger = logger;
    }

    public Task<GameLibrary> LoadAsync(CancellationToken cancellationToken)
        => _store.LoadAsync(cancellationToken);

    public async Task<GameScanResult> ScanAsync(IProgress<GameScanProgress>? progress,
                                                CancellationToken cancellationToken)
    {
        var warnings = new List<string>();
        var candidates = new List<GameCandidate>();
        // Scanner lambdas run concurrently, so this counter is only changed through Interlocked.
        var launchersDone = 0;

        // Each launcher's library is independent (registry/file IO) — enumerate all of them in
        // parallel instead of one after another.
        await Task.WhenAll(_scanners.Select(async scanner =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                var found = await scanner.ScanAsync(cancellationToken).ConfigureAwait(false);
                // List is not thread-safe, and with ConfigureAwait(false) these continuations may
                // run on different pool threads at once.
                lock (candidates) candidates.AddRange(found);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so WhenAll faults and the whole scan stops; any other
                // failure only becomes a warning, so one broken launcher does not abort the rest.
                throw;
            }
            catch (Exception exception)
            {
                lock (warnings) warnings.Add($"{scanner.Launcher}: {exception.Message}");
                LogLauncherScanFailed(_logger, exception, scanner.Launcher);
            }
            finally
            {
                // Runs on success and failure alike, so with four scanners Current goes 1 to 4 of
                // Total 4, in completion order rather than scanner order.
                var done = Interlocked.Increment(ref launchersDone);
                progress?.Report(new GameScanProgress("launchers", scanner.Launcher.ToString(), done, _scanners.Count));
            }
        })).ConfigureAwait(false);

        // Paths are normalised and compared case-insensitively, so the same folder reported by two
        // launchers collapses to one candidate. If Steam and Epic both report it, Epic (priority
        // 0) is kept. Xbox and VKPlay tie at 2, so the one that reached candidates first wins,
        // which depends on scanner completion order.
        var unique = candidates
            .Where(candidate => !string.IsNullOrWhiteSpace(candidate.InstallDirectory))
            .Where(candidate => Directory.Exists(candidate.InstallDirectory))
            .GroupBy(candidate => Path.GetFullPath(candidate.InstallDirectory),
                     StringComparer.OrdinalIgnoreCase)
            .Select(group => group.OrderBy(candidate => LauncherPriority(candidate.Launcher)).First())
            .OrderBy(candidate => candidate.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        // Probe installs in parallel as well; each probe inspects several large sibling modules.
        var entries = new List<GameEntry>();
        var completed = 0;
        // Every probe task is created at once, but the gate lets only ProcessorCount of them (at
        // least 1) run ProbeAsync at a time.
        using var gate = new SemaphoreSlim(Math.Max(1, Environment.ProcessorCount));
        await Task.WhenAll(unique.Select(async candidate =>
        {
            // Kept outside the try: if the wait is cancelled, no permit was taken, so finally must
            // not call Release.
            await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                var entry = await _probe.ProbeAsync(candidate, cancellationToken).ConfigureAwait(false);
                // A null probe result drops the candidate silently, with no warning.
                if (entry is not null) lock (entries) entries.Add(entry);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception exception)
            {
                lock (warnings) warnings.Add($"{candidate.Name}: {exception.Message}");
                LogGameProbeFailed(_logger, exception, candidate.Name);
            }
            finally
            {
                gate.Release();
                var done = Interlocked.Increment(ref completed);
                progress?.Report(new GameScanProgress("games", candidate.Name, done, unique.Count));
            }
        })).ConfigureAwait(false);

        // Like every other edit, the final write holds _writeLock across load and save, so an add,
        // removal or target override saved while probing ran is kept.
        await _writeLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        // Declared outside the try so it can still be reported and returned after the lock is
        // released.
        GameLibrary library;
        try
        {
            // Reloaded under the lock so manual adds, removals and target overrides saved while
            // probing ran are kept.
            var existing = await _store.LoadAsync(cancellationToken).ConfigureAwait(false);
            // A manual entry wins over a scanned one at the same install directory; the scanned
            // duplicate is dropped below.
            var manualDirectories = new HashSet<string>(existing.Manual.Select(g => Path.GetFullPath(g.InstallDirectory)),
                                                        StringComparer.OrdinalIgnoreCase);
            // IgnoredIds are not applied here; ignored games stay in Scanned and the id list is
            // carried over unchanged.
            var scanned = entries
                .Where(entry => !manualDirectories.Contains(Path.GetFullPath(entry.InstallDirectory)))
                .OrderBy(entry => entry.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            // Scanned entries are rebuilt from this run; Manual, IgnoredIds and TargetOverrides are
            // the stored ones.
            library = new GameLibrary
            {
                SchemaVersion = 1,
                LastScanUtc = DateTimeOffset.UtcNow,
                Scanned = scanned,
                Manual = existing.Manual,
                IgnoredIds = existing.IgnoredIds,
                TargetOverrides = existing.TargetOverrides
            };
            await _store.SaveAsync(library, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }
        // The final report uses the saved scanned count for both Current and Total.
        progress?.Report(new GameScanProgress("done", string.Empty, library.Scanned.Count, library.Scanned.Count));
        // Warnings are returned even though the library was saved, so callers see partial
        // failures.
        return new GameScanResult(library, warnings);
    }

    public async Task<GameLibrary> AddManualAsync(string exePath, CancellationToken cancellationToken)
    {
        // Probed before the lock is taken, so slow file inspection does not block other edits. A
        // null result becomes an ArgumentException.
        var entry = await _probe.ProbeManualAsync(exePath, cancellationToken).ConfigureAwait(false)
            ?? throw new ArgumentException("The selected file is not a usable game executable.", nameof(exePath));

        await _writeLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var current = await _store.LoadAsync(cancellationToken).ConfigureAwait(false);
            // An existing manual entry with the same target directory (full path,
            // case-insensitive) is replaced by the new one, and the list is re-sorted by name.
            var manual = current.Manual
                .Where(game => !string.Equals(Path.GetFullPath(game.TargetDirectory),
                                              Path.GetFullPath(entry.TargetDirectory),
                                              StringComparison.OrdinalIgnoreCase))
                .Append(entry)
                .OrderBy(game => game.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            var updated = new GameLibrary
            {
                SchemaVersion = current.SchemaVersion,
                LastScanUtc = current.LastScanUtc,
                Scanned = current.Scanned,
                Manual = manual,
                IgnoredIds = current.IgnoredIds
                    .Where(id => !string.Equals(id, entry.Id, StringComparison.OrdinalIgnoreCase))
                    .ToList(),
                TargetOverrides = current.TargetOverrides
            };
            await _store.SaveAsync(updated, cancellationToken).ConfigureAwait(false);
            return updated;
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>
    /// Removal hides rather than deletes: the game stays in Manual or Scanned and its id is added
    /// to IgnoredIds.
    /// </summary>
    public async Task<GameLibrary> RemoveAsync(string gameId, CancellationToken cancellationToken)
    {
        await _writeLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var current = await _store.LoadAsync(cancellationToken).ConfigureAwait(false);
            var found = current.Manual.Concat(current.Scanned)
                .Any(game => string.Equals(game.Id, gameId, StringComparison.OrdinalIgnoreCase));
            // An unknown id returns the current library without saving.
            if (!found) return current;

            var updated = new GameLibrary
            {
                SchemaVersion = current.SchemaVersion,
                LastScanUtc = current.LastScanUtc,
                Scanned = current.Scanned,
                Manual = current.Manual,
                IgnoredIds = current.IgnoredIds.Append(gameId).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
                TargetOverrides = current.TargetOverrides
            };
            await _store.SaveAsync(updated, cancellationToken).ConfigureAwait(false);
            return updated;
        }
        finally
        {
            _writeLock.Release();
        }
    }

    public async Task<GameLibrary> SetIgnoredAsync(string gameId, bool ignored,
                                                   CancellationToken cancellationToken)
    {
        await _writeLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var current = await _store.LoadAsync(cancellationToken).ConfigureAwait(false);
            // Case-insensitive set, so adding an already ignored id or removing an absent one
            // changes nothing. The id is not checked against the library, and the library is saved
            // either way.
            var ignoredIds = new HashSet<string>(current.IgnoredIds, StringComparer.OrdinalIgnoreCase);
            if (ignored) ignoredIds.Add(gameId);
            else ignoredIds.Remove(gameId);

            var updated = new GameLibrary
            {
                SchemaVersion = current.SchemaVersion,
                LastScanUtc = current.LastScanUtc,
                Scanned = current.Scanned,
                Manual = current.Manual,
                IgnoredIds = ignoredIds.ToList(),
                TargetOverrides = current.TargetOverrides
            };
            await _store.SaveAsync(updated, cancellationToken).ConfigureAwait(false);
            return updated;
        }
        finally
        {
            _writeLock.Release();
        }
    }

    public async Task<GameLibrary> SetTargetAsync(string gameId, string exePath,
                                                  CancellationToken cancellationToken)
    {
        // Validation runs before the lock, so bad input never holds up other writes.
        ArgumentException.ThrowIfNullOrWhiteSpace(gameId);
        if (string.IsNullOrWhiteSpace(exePath) || !File.Exists(exePath))
            throw new ArgumentException("The selected target executable does not exist.", nameof(exePath));

        var fullPath = Path.GetFullPath(exePath);
        // Checked on the resolved path, case-insensitively, so "Game.EXE" passes.
        if (!string.Equals(Path.GetExtension(fullPath), ".exe", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("The selected target must be an .exe file.", nameof(exePath));

        var folder = Path.GetDirectoryName(fullPath);
        // The executable's folder must not be a directory that SafePath.IsProtectedSystemDirectory
        // reports as protected.
        if (string.IsNullOrWhiteSpace(folder) || SafePath.IsProtectedSystemDirectory(folder))
            throw new ArgumentException("The selected target directory is not allowed.", nameof(exePath));

        await _writeLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var current = await _store.LoadAsync(cancellationToken).ConfigureAwait(false);
            var exists = current.Manual.Concat(current.Scanned)
                .Any(game => string.Equals(game.Id, gameId, StringComparison.OrdinalIgnoreCase));
            if (!exists) throw new ArgumentException("Game was not found in the library.", nameof(gameId));

            // Copied with a case-insensitive comparer; the indexer replaces any earlier override
            // for this id.
            var overrides = new Dictionary<string, string>(current.TargetOverrides,
                                                           StringComparer.OrdinalIgnoreCase)
            {
                [gameId] = fullPath
            };

            var updated = new GameLibrary
            {
                SchemaVersion = current.SchemaVersion,
                LastScanUtc = current.LastScanUtc,
                Scanned = current.Scanned,
                Manual = current.Manual,
                IgnoredIds = current.IgnoredIds,
                TargetOverrides = overrides
            };
            await _store.SaveAsync(updated, cancellationToken).ConfigureAwait(false);
            return updated;
        }
        finally
        {
            _writeLock.Release();
        }
    }

    public void Dispose() => _writeLock.Dispose();

    [LoggerMessage(EventId = 1, Level = LogLevel.Warning, Message = "Launcher scan failed: {Launcher}")]
    private static partial void LogLauncherScanFailed(ILogger logger, Exception exception,
                                                      LauncherKind launcher);

    [LoggerMessage(EventId = 2, Level = LogLevel.Warning, Message = "Game probe failed: {Game}")]
    private static partial void LogGameProbeFailed(ILogger logger, Exception exception, string game);

    /// <summary>
    /// Lower value wins during deduplication; launcher kinds not listed get 5 and lose to every
    /// listed one.
    /// </summary>
    private static int LauncherPriority(LauncherKind launcher) => launcher switch
    {
        // Epic first: games often sit in several launcher libraries at once, and Epic tends to carry a
        // working BranchInfo (Fortnite, UE titles), which boosts detection confidence.
        LauncherKind.Epic => 0,
        LauncherKind.Steam => 1,
        LauncherKind.Xbox => 2,
        LauncherKind.VKPlay => 2,
        LauncherKind.GOG => 3,
        LauncherKind.Ubisoft => 4,
        _ => 5
    };
}

/// <summary>
/// Phase is "launchers", "games" or "done"; Current and Total count finished items within that
/// phase.
/// </summary>
public sealed record GameScanProgress(string Phase, string Subject, int Current, int Total);

/// <summary>
/// Warnings hold one "subject: message" line per failed launcher scan or game probe.
/// </summary>
public sealed record GameScanResult(GameLibrary Library, IReadOnlyList<string> Warnings);
