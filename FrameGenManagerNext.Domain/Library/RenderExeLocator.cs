namespace FrameGenManagerNext.Domain.Library;

/// <summary>
/// Picks the one executable per install that plugins should be deployed into.
/// A game can ship many binaries (tools, crash reporters, uninstallers, launchers);
/// only the render executable is a valid target.
/// Pure heuristic: no I/O, fully unit-testable.
/// </summary>
public static class RenderExeLocator
{
    /// <summary>
    /// Matched as lower-case substrings anywhere in the file name, so "MyGameLauncher.exe" and
    /// "ShaderHelper.exe" are both skipped.
    /// </summary>
    private static readonly string[] ExcludedNameParts =
    [
        "unins", "vcredist", "dxsetup", "dxwebsetup", "crashreport", "unitycrashhandler",
        "unrealcefsubprocess", "epicwebhelper", "eossdk", "easyanticheat", "eaclauncher",
        "beservice", "prereq", "installer", "subprocess", "helper", "launcher", "vconsole",
    ];

    /// <summary>
    /// Returns the highest scoring candidate, or null when nothing scores above zero
    /// (e.g. a bare installer exe). Ties break on larger file size.
    /// </summary>
    public static GameExeCandidate? FindBest(
        IReadOnlyList<GameExeCandidate> candidates,
        string? installDirectoryName = null)
    {
        ArgumentNullException.ThrowIfNull(candidates);
        GameExeCandidate? best = null;
        // Starting at -1 lets the first non-excluded candidate become best even with score 0; the
        // final check then rejects it.
        var bestScore = -1;
        var bestSize = -1L;
        foreach (var candidate in candidates)
        {
            if (candidate is null || string.IsNullOrWhiteSpace(candidate.FullPath))
                continue;
            if (IsExcluded(candidate.FileName.ToLowerInvariant()))
                continue;
            var score = Score(candidate, installDirectoryName);
            // Ties go to the larger file; at equal size the earlier candidate in list order is
            // kept.
            if (score > bestScore || (score == bestScore && candidate.Size > bestSize))
            {
                best = candidate;
                bestScore = score;
                bestSize = candidate.Size;
            }
        }
        // A candidate without any positive signal must not become a deployment target.
        return bestScore > 0 ? best : null;
    }

    /// <summary>
    /// Score one candidate. Shipping builds outrank everything else; Win64 directories
    /// are preferred over Win32; "Binaries/Win64" nesting and exe/install-dir name
    /// match add certainty. A bare installer exe scores 0 and is rejected by
    /// <see cref="FindBest"/>.
    /// </summary>
    public static int Score(GameExeCandidate candidate, string? installDirectoryName = null)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        var name = candidate.FileName.ToLowerInvariant();
        var stem = Path.GetFileNameWithoutExtension(name);
        // Either separator works, so "Foo\Binaries\Win64" and "Foo/Binaries/Win64" score alike.
        var parts = candidate.RelativeDirectory
            .Replace('\\', '/')
            .Split('/', StringSplitOptions.RemoveEmptyEntries);

        var score = 0;
        if (name.EndsWith("-win64-shipping.exe", StringComparison.Ordinal))
            score += 50;
        else if (name.EndsWith("-win32-shipping.exe", StringComparison.Ordinal))
            score += 20;

        // Example: "Foo.exe" in "Foo/Binaries/Win64", install folder "Foo", 50 MB, scores 10 + 30
        // + 20 + 15 = 75.
        var inWin64 = parts.Length > 0
            && string.Equals(parts[^1], "Win64", StringComparison.OrdinalIgnoreCase);
        if (inWin64)
        {
            score += 10;
            if (parts.Length > 1
                && string.Equals(parts[^2], "Binaries", StringComparison.OrdinalIgnoreCase))
            {
                // Under Binaries/Win64 the name match checks the folder above Binaries; otherwise
                // it checks the folder directly above Win64.
                if (parts.Length > 2
                    && string.Equals(parts[^3], stem, StringComparison.OrdinalIgnoreCase))
                    score += 30;
            }
            else if (parts.Length > 1
                && string.Equals(parts[^2], stem, StringComparison.OrdinalIgnoreCase))
            {
                score += 30;
            }
        }

        if (!string.IsNullOrWhiteSpace(installDirectoryName)
            && string.Equals(stem, installDirectoryName.Trim(), StringComparison.OrdinalIgnoreCase))
            score += 20;

        // Thresholds are strict: exactly 10 MiB (10,485,760 bytes) earns 3, not 15.
        if (candidate.Size > 10L * 1024 * 1024)
            score += 15;
        else if (candidate.Size > 2L * 1024 * 1024)
            score += 3;

        return score;
    }

    private static bool IsExcluded(string fileName) =>
        ExcludedNameParts.Any(part => fileName.Contains(part, StringComparison.Ordinal));
}
