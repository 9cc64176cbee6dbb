/*
 * Classifies a game install as RE Engine, MT Framework or unknown. Detect first searches the
 * target directory and the install directory, each with up to three parent levels, for RE Engine
 * archive files. Only if none is found does it compare the executable's base name against a fixed
 * list.
 */
using FrameGenManagerNext.Domain.Library;

namespace FrameGenManagerNext.Infrastructure.Library;

public static class EngineDetector
{
    private static readonly string[] ReEngineMarkers = { "re_chunk_000.pak", "re_dlc_000.pak" };
    private static readonly string[] MtFrameworkExecutables = { "mhw", "mhworld", "re5", "re6", "dmc4" };

    /// <summary>
    /// Directory evidence wins over the executable name, so a listed executable beside an RE Engine
    /// archive still yields ReEngine.
    /// </summary>
    public static GameEngine Detect(string installDirectory, string targetDirectory, string? exePath = null)
    {
        foreach (var candidate in CandidateDirectories(installDirectory, targetDirectory))
        {
            if (HasReEngineMarker(candidate)) return GameEngine.ReEngine;
        }

        // A null exePath becomes an empty name and ends as Unknown. "C:\Games\MHW.exe" gives
        // "MHW", which matches "mhw" case-insensitively.
        var exe = Path.GetFileNameWithoutExtension(exePath ?? string.Empty);
        return !string.IsNullOrWhiteSpace(exe) && MtFrameworkExecutables.Contains(exe, StringComparer.OrdinalIgnoreCase)
            ? GameEngine.MtFramework
            : GameEngine.Unknown;
    }

    private static IEnumerable<string> CandidateDirectories(string installDirectory, string targetDirectory)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var start in new[] { targetDirectory, installDirectory })
        {
            if (string.IsNullOrWhiteSpace(start)) continue;
            var directory = start;
            // Each start yields itself plus up to three parents: "C:\A\B\C" gives C:\A\B\C,
            // C:\A\B, C:\A and C:\. The walk stops early once GetDirectoryName returns null at a
            // root, and the seen set drops directories shared by both starts.
            for (var depth = 0; depth < 4 && !string.IsNullOrWhiteSpace(directory); depth++)
            {
                if (seen.Add(directory)) yield return directory;
                directory = Path.GetDirectoryName(directory) ?? string.Empty;
            }
        }
    }

    private static bool HasReEngineMarker(string directory)
    {
        // A missing or unreadable directory counts as having no marker, so detection moves on to
        // the next candidate instead of throwing.
        try
        {
            if (ReEngineMarkers.Any(marker => File.Exists(Path.Combine(directory, marker)))) return true;
            return Directory.EnumerateFiles(directory, "re_chunk_000.pak.patch_*.pak", SearchOption.TopDirectoryOnly).Any();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
