/*
 * Finds games in a WeGame install by listing the folders under its rail_apps and WeGameApps
 * subfolders. ScanAsync resolves the install from registry values under Tencent\WeGame, checking
 * the current user before the 32-bit machine view, or falls back to the default Program Files
 * (x86) folder. It then runs ScanFromRoot on a worker thread. Each subfolder outside the skip list
 * that holds an .exe within three levels becomes a candidate. The folder name serves as both its
 * name and its app id. A failure listing one child folder is logged and the other is still
 * scanned.
 */
using FrameGenManagerNext.Core.Features.Library;
using FrameGenManagerNext.Domain.Library;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace FrameGenManagerNext.Infrastructure.Library;

/// <summary>
/// WeGame（腾讯游戏平台）本地游戏库扫描器。
/// </summary>
public sealed class WeGameGameScanner : IGameScanner
{
    /// <summary>
    /// Both subfolders are tried in this order; a missing one is skipped.
    /// </summary>
    private static readonly string[] ChildRoots = ["rail_apps", "WeGameApps"];
    /// <summary>
    /// Names ignored both as game folders and as folders to descend into while looking for
    /// executables.
    /// </summary>
    private static readonly HashSet<string> SkippedDirectories = new(StringComparer.OrdinalIgnoreCase)
    {
        "Download",
        "Downloads",
        "Temp",
        "Cache",
        "Logs",
        "Common"
    };

    private readonly ILogger<WeGameGameScanner> _logger;

    public WeGameGameScanner(ILogger<WeGameGameScanner> logger)
    {
        _logger = logger;
    }

    public LauncherKind Launcher => LauncherKind.WeGame;

    /// <summary>
    /// With no install found it returns a completed empty list; the token only stops the work
    /// before it starts.
    /// </summary>
    public Task<IReadOnlyList<GameCandidate>> ScanAsync(CancellationToken cancellationToken)
    {
        var root = FindWeGameRoot();
        if (string.IsNullOrWhiteSpace(root))
        {
            return Task.FromResult<IReadOnlyList<GameCandidate>>([]);
        }

        return Task.Run<IReadOnlyList<GameCandidate>>(() => ScanFromRoot(root), cancellationToken);
    }

    public IReadOnlyList<GameCandidate> ScanFromRoot(string weGameRoot)
    {
        var games = new List<GameCandidate>();
        var seenDirectories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var childRoot in ChildRoots)
        {
            var scanRoot = Path.Combine(weGameRoot, childRoot);
            if (!Directory.Exists(scanRoot))
            {
                continue;
            }

            try
            {
                foreach (var gameDirectory in Directory.EnumerateDirectories(scanRoot))
                {
                    var name = Path.GetFileName(gameDirectory);
                    // The cheap checks run first and the costly executable search last; a folder
                    // is marked seen before that search, so a folder without an executable is
                    // still recorded.
                    if (string.IsNullOrWhiteSpace(name) ||
                        SkippedDirectories.Contains(name) ||
                        !seenDirectories.Add(Path.GetFullPath(gameDirectory)) ||
                        !ContainsExecutable(gameDirectory, maxDepth: 3))
                    {
                        continue;
                    }

                    // The folder name doubles as display name and app id.
                    games.Add(new GameCandidate(name, gameDirectory, LauncherKind.WeGame, name));
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not enumerate WeGame apps in {Root}", scanRoot);
            }
        }

        return games.OrderBy(game => game.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>
    /// Depth-first with an explicit stack, where the game folder is depth 0, so with maxDepth 3
    /// Game\bin\x64\Win64\game.exe is found but nothing deeper. The entry that brings the shared
    /// counter to 2,000 stops the search with false, even if an executable lies further on.
    /// </summary>
    private static bool ContainsExecutable(string directory, int maxDepth)
    {
        const int maxEntriesPerRoot = 2_000;
        var pending = new Stack<(string Path, int Depth)>();
        pending.Push((directory, 0));
        var inspected = 0;

        while (pending.Count > 0 && inspected < maxEntriesPerRoot)
        {
            var (currentDirectory, depth) = pending.Pop();
            IEnumerable<string> entries;
            try
            {
                // An unreadable folder is skipped and the search continues with the rest of the
                // stack.
                entries = Directory.EnumerateFileSystemEntries(currentDirectory);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                continue;
            }

            foreach (var entry in entries)
            {
                inspected++;
                if (inspected >= maxEntriesPerRoot)
                {
                    break;
                }

                if (Directory.Exists(entry))
                {
                    if (depth < maxDepth && !SkippedDirectories.Contains(Path.GetFileName(entry)))
                    {
                        pending.Push((entry, depth + 1));
                    }

                    continue;
                }

                if (string.Equals(Path.GetExtension(entry), ".exe", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// For each value name in turn the current-user key is tried before the WOW6432Node machine
    /// key; the first value naming an existing folder wins and is returned as a full path.
    /// </summary>
    private static string? FindWeGameRoot()
    {
        const string registryPath = @"Software\Tencent\WeGame";
        foreach (var valueName in new[] { "InstallPath", "InstallPathNew", "InstallRoot", "WeGameInstallPath" })
        {
            using var userKey = Registry.CurrentUser.OpenSubKey(registryPath);
            var userValue = userKey?.GetValue(valueName) as string;
            if (userValue is not null && Directory.Exists(userValue))
            {
                return Path.GetFullPath(userValue);
            }

            using var machineKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Tencent\WeGame");
            var machineValue = machineKey?.GetValue(valueName) as string;
            if (machineValue is not null && Directory.Exists(machineValue))
            {
                return Path.GetFullPath(machineValue);
            }
        }

        var fallback = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Tencent", "WeGame");
        return Directory.Exists(fallback) ? fallback : null;
    }
}
