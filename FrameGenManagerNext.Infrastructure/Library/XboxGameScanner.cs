/*
 * Finds Xbox games by looking at the folders directly under an XboxGames folder at the root of
 * each ready fixed drive. ScanAsync runs Scan on a worker thread. Scan passes each existing
 * XboxGames folder to ScanFromRoot and merges the results. ScanFromRoot keeps subfolders that have
 * a Content folder or a marker file, naming each after its folder with no app id.
 */
using FrameGenManagerNext.Core.Features.Library;
using FrameGenManagerNext.Domain.Library;
using Microsoft.Extensions.Logging;

namespace FrameGenManagerNext.Infrastructure.Library;

/// <summary>
/// Xbox游戏扫描器
/// </summary>
public sealed partial class XboxGameScanner : IGameScanner
{
    /// <summary>
    /// Only the first 200 subfolders of each root, in enumeration order, are examined; later ones
    /// are never seen.
    /// </summary>
    private const int MaxDirectoriesPerRoot = 200;
    private static readonly string[] Markers = ["MicrosoftGame.config", "AppxManifest.xml"];

    private readonly ILogger<XboxGameScanner> _logger;

    public XboxGameScanner(ILogger<XboxGameScanner> logger)
    {
        _logger = logger;
    }

    public LauncherKind Launcher => LauncherKind.Xbox;

    public Task<IReadOnlyList<GameCandidate>> ScanAsync(CancellationToken cancellationToken)
    {
        // The token only prevents the scan from starting; Scan itself never checks it.
        return Task.Run<IReadOnlyList<GameCandidate>>(Scan, cancellationToken);
    }

    /// <summary>
    /// Scans the XboxGames folder of each ready fixed drive; a folder reported twice is kept once,
    /// by full path ignoring case, and the result is sorted by name.
    /// </summary>
    private IReadOnlyList<GameCandidate> Scan()
    {
        var games = new Dictionary<string, GameCandidate>(StringComparer.OrdinalIgnoreCase);
        foreach (var root in DriveInfo.GetDrives()
                     .Where(drive => drive.IsReady && drive.DriveType == DriveType.Fixed)
                     .Select(drive => Path.Combine(drive.RootDirectory.FullName, "XboxGames"))
                     .Where(Directory.Exists))
        {
            foreach (var game in ScanFromRoot(root))
            {
                games.TryAdd(Path.GetFullPath(game.InstallDirectory!), game);
            }
        }

        return games.Values.OrderBy(game => game.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    public IReadOnlyList<GameCandidate> ScanFromRoot(string root)
    {
        var games = new List<GameCandidate>();
        var seenDirectories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        IEnumerable<string> directories;
        try
        {
            // ToList forces the listing inside the try, so enumeration errors are caught here and
            // the root yields an empty list, logged only at debug level.
            directories = Directory.EnumerateDirectories(root).Take(MaxDirectoriesPerRoot).ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogDebug(ex, "Could not enumerate Xbox root {Root}", root);
            return games;
        }

        foreach (var directory in directories)
        {
            var name = Path.GetFileName(directory);
            // Guards against one folder appearing twice within a single root; duplicates across
            // drives are handled by Scan.
            if (string.IsNullOrWhiteSpace(name) ||
                !seenDirectories.Add(Path.GetFullPath(directory)))
            {
                continue;
            }

            if (!LooksLikeXboxGame(directory))
            {
                continue;
            }

            games.Add(new GameCandidate(
                name,
                directory,
                LauncherKind.Xbox,
                AppId: null));
        }

        return games.OrderBy(game => game.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>
    /// A Content folder alone is enough; otherwise either marker file at the top of the folder
    /// qualifies it.
    /// </summary>
    private static bool LooksLikeXboxGame(string directory)
    {
        if (Directory.Exists(Path.Combine(directory, "Content")))
        {
            return true;
        }

        foreach (var marker in Markers)
        {
            if (File.Exists(Path.Combine(directory, marker)))
            {
                return true;
            }
        }

        return false;
    }
}
