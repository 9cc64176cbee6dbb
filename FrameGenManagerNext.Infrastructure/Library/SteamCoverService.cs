/*
 * Finds a local image file to use as the cover of a Steam game with an app id. GetCoverPathAsync
 * tries, in order: the cached download, local Steam artwork located through FindSteamRoot and
 * FindLocalCover, a CDN download via DownloadCoverAsync, and a cached <appid>.jpg. Downloads use
 * one shared HttpClient with a 10-second timeout. Whichever variant downloads first is stored
 * under <appid>_2x.jpg, so later calls stop at the first check.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using FrameGenManagerNext.Core.Features.Library;
using FrameGenManagerNext.Domain.Library;
using FrameGenManagerNext.Infrastructure.Paths;
using Microsoft.Extensions.Logging;

namespace FrameGenManagerNext.Infrastructure.Library;

public sealed class SteamCoverService : IGameCoverService
{
    /// <summary>
    /// One static client is reused by every instance and request.
    /// </summary>
    private static readonly HttpClient Client = CreateClient();

    // Steam's library artwork in the order of preference (the 2x capsule first).
    private static readonly string[] CoverSuffixes =
    {
        "_library_600x900_2x.jpg", "_library_600x900_2x.png", "_library_600x900.jpg", "_library_600x900.png",
        "_header.jpg", "_library_hero.jpg"
    };

    /// <summary>
    /// For each path, these hosts are tried in array order.
    /// </summary>
    private static readonly string[] CdnHosts =
    {
        "https://cdn.cloudflare.steamstatic.com", "https://cdn.akamai.steamstatic.com", "https://steamcdn-a.akamaihd.net"
    };

    /// <summary>
    /// {0} is filled with the app id using the invariant culture.
    /// </summary>
    private static readonly string[] CdnPaths =
    {
        "/steam/apps/{0}/library_600x900_2x.jpg", "/steam/apps/{0}/library_600x900.jpg", "/steam/apps/{0}/header.jpg"
    };

    private readonly AppPaths _paths;
    private readonly ILogger<SteamCoverService> _logger;

    public SteamCoverService(AppPaths paths, ILogger<SteamCoverService> logger)
    {
        _paths = paths;
        _logger = logger;
    }

    public async Task<string?> GetCoverPathAsync(GameEntry game, CancellationToken cancellationToken, bool allowDownload = true)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Non-Steam entries and entries without an app id get null before any disk or network
        // access.
        if (string.IsNullOrWhiteSpace(game.AppId) || game.Launcher != LauncherKind.Steam)
        {
            return null;
        }

        var appId = game.AppId.Trim();
        var coverDirectory = Path.Combine(_paths.CacheDirectory, "covers");
        // Every successful download is written to this name, even a header.jpg, so its presence
        // alone means a cover was already fetched.
        var sentinel = Path.Combine(coverDirectory, appId + "_2x.jpg");
        if (IsUsableImage(sentinel))
        {
            return sentinel;
        }

        var steamRoot = FindSteamRoot(game.InstallDirectory);
        if (steamRoot is not null)
        {
            var local = FindLocalCover(steamRoot, appId);
            if (local is not null)
            {
                return local;
            }
        }

        // Downloads need the app id to be all ASCII digits, so "570" passes and "570a" does not.
        // With allowDownload false, only local results can be returned.
        if (!allowDownload || !appId.All(char.IsAsciiDigit))
        {
            return null;
        }

        var downloaded = await DownloadCoverAsync(appId, sentinel, cancellationToken);
        if (downloaded is not null)
        {
            return downloaded;
        }

        // A previously cached <appid>.jpg in the cover cache is the fallback when no capsule could be downloaded.
        var landscape = Path.Combine(coverDirectory, appId + ".jpg");
        if (IsUsableImage(landscape))
        {
            return landscape;
        }

        return steamRoot is null ? null : FindLocalCover(steamRoot, appId);
    }

    private async Task<string?> DownloadCoverAsync(string appId, string destination, CancellationToken cancellationToken)
    {
        // Path is the outer loop, so each image variant is tried on all three hosts before the
        // next variant: up to nine requests in all.
        foreach (var path in CdnPaths)
        {
            foreach (var host in CdnHosts)
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    // The 10-second client timeout surfaces as TaskCanceledException and is caught
                    // below, so the next host is tried; cancellation of the caller's token is not
                    // caught and reaches the caller.
                    using var response = await Client.GetAsync(host + string.Format(CultureInfo.InvariantCulture, path, appId), cancellationToken);
                    // A non-success status, such as a missing image, moves on to the next host.
                    if (!response.IsSuccessStatusCode)
                    {
                        continue;
                    }

                    var bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken);
                    if (!LooksLikeJpeg(bytes))
                    {
                        continue;
                    }

                    Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                    // Writing to a .part file and then moving it means the destination only ever
                    // appears complete; an interrupted write leaves just the .part file.
                    var temp = destination + ".part";
                    await File.WriteAllBytesAsync(temp, bytes, cancellationToken);
                    File.Move(temp, destination, overwrite: true);
                    return destination;
                }
                catch (Exception exception) when ((exception is HttpRequestException or TaskCanceledException or IOException) && !cancellationToken.IsCancellationRequested)
                {
                    _logger.LogDebug(exception, "Could not download Steam cover {AppId} from {Host}", appId, host);
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Steam stores grid art either in the librarycache or under userdata/&lt;user&gt;/config/grid. Users occasionally
    /// hand-curate those folders, so the newest file wins rather than the first accessible one.
    /// </summary>
    private static string? FindLocalCover(string steamRoot, string appId)
    {
        // Suffix preference is the outer loop, so a higher-preference file in librarycache beats a
        // lower-preference grid file. For example, a cached 2x capsule wins over a grid
        // header.jpg.
        foreach (var suffix in CoverSuffixes)
        {
            var name = appId + suffix;
            var grid = FindNewestFile(Path.Combine(steamRoot, "userdata"), Path.Combine("config", "grid"), name);
            if (grid is not null)
            {
                return grid;
            }

            var cached = Path.Combine(steamRoot, "appcache", "librarycache", name);
            if (File.Exists(cached))
            {
                return cached;
            }
        }

        return null;
    }

    /// <summary>
    /// Walks up from the install directory, at most six levels, to the steamapps folder; its parent is the Steam root
    /// (and holds its librarycache).
    /// </summary>
    private static string? FindSteamRoot(string installDirectory)
    {
        try
        {
            var directory = new DirectoryInfo(installDirectory);
            // Level 0 is the install directory itself. For D:\SteamLibrary\steamapps\common\Game
            // the chain is Game, common, steamapps, and the result is D:\SteamLibrary.
            for (var level = 0; level < 6 && directory is not null; directory = directory.Parent, level++)
            {
                if (directory.Name.Equals("steamapps", StringComparison.OrdinalIgnoreCase))
                {
                    // A steamapps folder at a drive root has no parent, so null is returned.
                    return directory.Parent?.FullName;
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }

        return null;
    }

    private static string? FindNewestFile(string userdata, string relativeDirectory, string fileName)
    {
        try
        {
            if (!Directory.Exists(userdata))
            {
                return null;
            }

            // Each userdata subfolder gives one candidate path; among those that exist, the one
            // with the latest UTC write time wins.
            return Directory.EnumerateDirectories(userdata)
                .Select(user => Path.Combine(user, relativeDirectory, fileName))
                .Where(File.Exists)
                .OrderByDescending(path => new FileInfo(path).LastWriteTimeUtc)
                .FirstOrDefault();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static bool IsUsableImage(string path)
    {
        try
        {
            // Files of 1024 bytes or less are treated as missing, so an empty or truncated cache
            // file is ignored.
            return File.Exists(path) && new FileInfo(path).Length > 1024;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private static bool LooksLikeJpeg(byte[] bytes)
    {
        // FF D8 is the JPEG start-of-image marker. The size range is more than 1 KiB and less than
        // 8 MiB.
        return bytes.Length > 1024 && bytes.Length < 8 * 1024 * 1024 && bytes[0] == 0xFF && bytes[1] == 0xD8;
    }

    private static HttpClient CreateClient()
    {
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("FrameGenManagerNext/2.0");
        return client;
    }
}
