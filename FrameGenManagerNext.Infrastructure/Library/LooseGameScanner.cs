/*
 * Finds game folders that no launcher manages by scanning fixed drives. FindLibraryRoots collects
 * top-level folders whose names match LibraryRootNames. Scan lists the child folders of each root.
 * HasGameExecutable accepts a child when a bounded walk below it finds an .exe of at least 64 KiB
 * that is neither a chat or tool program nor an installer or helper. The constants limit the
 * number of roots, children, games, walk entries and depth. The candidates carry the folder name,
 * the folder path and no app id, and are sorted by name.
 */
using System.IO;
using FrameGenManagerNext.Core.Features.Library;
using FrameGenManagerNext.Domain.Library;
using Microsoft.Extensions.Logging;

namespace FrameGenManagerNext.Infrastructure.Library;

public sealed partial class LooseGameScanner : IGameScanner
{
    /// <summary>
    /// Compared case-insensitively against the names of folders directly under each drive root,
    /// e.g. "D:\Games" or "E:\SteamLibrary".
    /// </summary>
    private static readonly HashSet<string> LibraryRootNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "games", "game", "my games", "steamlibrary", "gog games", "epic games",
        "xboxgames", "origin games", "repacks", "游戏", "单机游戏", "游戏库"
    };

    /// <summary>
    /// Used twice: to skip children of a root in Scan, and to stop HasGameExecutable from
    /// descending into such subfolders.
    /// </summary>
    private static readonly HashSet<string> NonGameDirectories = new(StringComparer.OrdinalIgnoreCase)
    {
        "steamapps", "workshop", "downloading", "shadercache", "temp", "tmp", "backup", "backups",
        "redist", "redistributable", "directx", "vcredist", "content", "engine", "__macosx",
        "save", "saves", "gamesave", "gamesaves", "config", "mods", "mod", "logs", "log", "cache", "common"
    };

    /// <summary>
    /// Executables of chat, social and tool suites; without this exclusion their folders would qualify as games
    /// purely on executable size.
    /// </summary>
    private static readonly string[] NonGameExeStems =
    {
        "qq", "qqnt", "qqprotect", "wechat", "weixin", "tim", "wegame", "wegamex", "qqmusic", "qqplayer", "qqlive",
        "tencentvideo", "tencentmeeting", "txmeeting", "qqbrowser", "qqpinyin", "wechatocr", "tencentdocs"
    };

    /// <summary>
    /// Matched as substrings, unlike NonGameExeStems, so "GameUpdater.exe" (contains "update") and
    /// "CrashReporter.exe" (contains "report") are both skipped.
    /// </summary>
    private static readonly string[] InstallerExeStems =
    {
        "unins", "uninstall", "setup", "install", "vcredist", "vc_redist", "dxsetup", "dxwebsetup",
        "oalinst", "crashpad", "crashreport", "crashhandler", "report", "launcher_installer", "update", "updater", "patcher", "helper"
    };

    private const int MaxRoots = 500;               // drives cost metadata IO, so bound the roots...
    private const int MaxChildrenPerRoot = 300;     // ...and folders considered per root...
    private const int MaxGames = 80;                // ...and games reported.
    private const int MaxWalkEntries = 4000;        // Bounds the per-game executable search.
    /// <summary>
    /// The game folder itself is depth 0, so in Foo\bin\x64\game.exe the file sits in a depth-2
    /// folder and is found. Folders at depth 3 are listed, but their subfolders are not pushed.
    /// </summary>
    private const int MaxDepth = 3;

    private readonly ILogger<LooseGameScanner> _logger;

    public LooseGameScanner(ILogger<LooseGameScanner> logger)
    {
        _logger = logger;
    }

    public LauncherKind Launcher => LauncherKind.Loose;

    /// <summary>
    /// Task.Run keeps the synchronous disk walk off the caller's thread. The token only affects
    /// whether the task starts; Scan does not check it.
    /// </summary>
    public Task<IReadOnlyList<GameCandidate>> ScanAsync(CancellationToken cancellationToken)
        => Task.Run(Scan, cancellationToken);

    private IReadOnlyList<GameCandidate> Scan()
    {
        var roots = FindLibraryRoots();
        var games = new List<GameCandidate>();
        // Full paths are compared case-insensitively, so each folder is tested and reported at
        // most once.
        var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var root in roots)
        {
            // The cap is checked in both loops, so the scan stops as soon as MaxGames candidates
            // exist rather than finishing the current root.
            if (games.Count >= MaxGames)
            {
                break;
            }

            List<string> children;
            try
            {
                // Take stops the lazy enumeration after MaxChildrenPerRoot entries, so huge roots
                // are not listed in full.
                children = Directory.EnumerateDirectories(root).Take(MaxChildrenPerRoot).ToList();
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                _logger.LogDebug(exception, "Could not enumerate loose root {Root}", root);
                continue;
            }

            foreach (var child in children)
            {
                if (games.Count >= MaxGames)
                {
                    break;
                }

                var name = Path.GetFileName(child);
                if (string.IsNullOrWhiteSpace(name) || NonGameDirectories.Contains(name))
                {
                    continue;
                }

                // Add runs first, so a folder is marked as seen even when it holds no game
                // executable.
                if (!seenPaths.Add(Path.GetFullPath(child)) || !HasGameExecutable(child))
                {
                    continue;
                }

                // The folder name becomes the display name.
                games.Add(new GameCandidate(name, child, LauncherKind.Loose, AppId: null));
            }
        }

        // Sorting happens after collection, so which folders survive the MaxGames cap depends on
        // drive and enumeration order, not on name.
        return games.OrderBy(game => game.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>
    /// Folders directly under each ready fixed drive whose names are in LibraryRootNames, at most
    /// MaxRoots; an unreadable drive is skipped.
    /// </summary>
    private List<string> FindLibraryRoots()
    {
        var roots = new List<string>();
        foreach (var drive in DriveInfo.GetDrives().Where(drive => drive.IsReady && drive.DriveType == DriveType.Fixed))
        {
            try
            {
                roots.AddRange(Directory.EnumerateDirectories(drive.RootDirectory.FullName)
                    .Where(directory => LibraryRootNames.Contains(Path.GetFileName(directory))));
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                _logger.LogDebug(exception, "Could not enumerate drive {Drive}", drive.Name);
            }
        }

        // The cap is applied after every drive has been listed, keeping the first MaxRoots in
        // drive order.
        return roots.Take(MaxRoots).ToList();
    }

    private bool HasGameExecutable(string gameDirectory)
    {
        // An explicit stack gives a depth-first walk without recursion. Each item carries its
        // depth so MaxDepth can be enforced.
        var pending = new Stack<(string Path, int Depth)>();
        pending.Push((gameDirectory, 0));
        var inspected = 0;

        while (pending.Count > 0 && inspected < MaxWalkEntries)
        {
            var (directory, depth) = pending.Pop();
            IEnumerable<string> entries;
            try
            {
                entries = Directory.EnumerateFileSystemEntries(directory);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                continue;
            }

            foreach (var entry in entries)
            {
                inspected++;
                // Files and folders both count toward MaxWalkEntries. Reaching the limit ends the
                // walk with false, even if unvisited folders remain.
                if (inspected >= MaxWalkEntries)
                {
                    break;
                }

                if (Directory.Exists(entry))
                {
                    if (depth < MaxDepth && !NonGameDirectories.Contains(Path.GetFileName(entry)) && !IsReparsePoint(entry))
                    {
                        pending.Push((entry, depth + 1));
                    }
                    continue;
                }

                // Only .exe files are considered, matched case-insensitively.
                if (!string.Equals(Path.GetExtension(entry), ".exe", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var stem = Path.GetFileNameWithoutExtension(entry);
                // Exact stem match, so "qq.exe" is skipped but a longer stem containing it is not.
                if (NonGameExeStems.Any(marker => string.Equals(stem, marker, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                if (InstallerExeStems.Any(marker => stem.Contains(marker, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                try
                {
                    // Size threshold 64 KiB (65,536 bytes). A 40 KB stub is passed over, while a
                    // 70 KB executable makes the folder a game.
                    if (new FileInfo(entry).Length >= 64 * 1024)
                    {
                        return true;
                    }
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    _logger.LogDebug(exception, "Could not inspect {File}", entry);
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Reparse points (junctions, symlinks) could loop the walk, so they are not followed. If the attributes can't be
    /// read, the entry is skipped.
    /// </summary>
    private static bool IsReparsePoint(string path)
    {
        try
        {
            return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Returning true on failure makes the caller treat the entry as a reparse point and
            // not descend into it.
            return true;
        }
    }
}
