namespace FrameGenManagerNext.Domain.Library;

/// <summary>
/// The persisted game library (schema 1). The whole file round-trips as one
/// document: discovered games, hand-added games, what the user removed, and the
/// per-game target directory override. Nothing in here is display state.
/// </summary>
public sealed class GameLibrary
{
    public int SchemaVersion { get; init; } = 1;

    /// <summary>Last successful scan time; null until the first scan completes.</summary>
    public DateTimeOffset? LastScanUtc { get; init; }

    public List<GameEntry> Scanned { get; init; } = [];

    public List<GameEntry> Manual { get; init; } = [];

    /// <summary>Ids the user removed.</summary>
    public List<string> IgnoredIds { get; init; } = [];

    /// <summary>Per-game deployment directory override, keyed by game id.</summary>
    public Dictionary<string, string> TargetOverrides { get; init; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Visible games in UI order: whole Manual block first, then whole Scanned block.
    /// Ignored ids are filtered out and target overrides apply. Entries whose install
    /// directory was already yielded are skipped, so a game never appears twice and
    /// the manual entry wins over a scanned one for the same folder.
    /// </summary>
    public IEnumerable<GameEntry> EnumerateVisibleGames()
    {
        // Ignored ids match case-insensitively, as do the override keys.
        var ignored = new HashSet<string>(IgnoredIds, StringComparer.OrdinalIgnoreCase);
        var seenDirectories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Manual comes first so that when both blocks hold the same folder, the manual entry is
        // the one kept.
        foreach (var game in Manual.Concat(Scanned))
        {
            if (ignored.Contains(game.Id))
                continue;
            // The override changes only the exe path and target directory, so the
            // install-directory dedupe below is unaffected by it.
            var resolved = ApplyTargetOverride(game);
            // Dedupe by normalized install-directory path across Manual+Scanned.
            var dirKey = System.IO.Path.GetFullPath(resolved.InstallDirectory);
            if (!seenDirectories.Add(dirKey))
                continue;
            yield return resolved;
        }
    }

    /// <summary>
    /// Ignored ids that still have an entry (scanned or manual), Manual then Scanned,
    /// each id once, with target overrides applied.
    /// </summary>
    public IEnumerable<GameEntry> EnumerateRemovedGames()
    {
        var ignored = new HashSet<string>(IgnoredIds, StringComparer.OrdinalIgnoreCase);
        var seenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var game in Manual.Concat(Scanned))
        {
            // An id present in both blocks yields only its first, manual, entry.
            if (!ignored.Contains(game.Id) || !seenIds.Add(game.Id))
                continue;
            yield return ApplyTargetOverride(game);
        }
    }

    private GameEntry ApplyTargetOverride(GameEntry game)
    {
        if (!TargetOverrides.TryGetValue(game.Id, out var overridePath)
            || string.IsNullOrWhiteSpace(overridePath))
        {
            return game;
        }
        // A bare file name has no directory part; the override is then ignored and the entry is
        // returned unchanged.
        var dir = System.IO.Path.GetDirectoryName(overridePath);
        return string.IsNullOrWhiteSpace(dir)
            ? game
            : game with { RenderExePath = overridePath, TargetDirectory = dir };
    }
}
