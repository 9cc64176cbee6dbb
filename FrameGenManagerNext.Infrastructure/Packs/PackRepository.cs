/*
 * Locates a pack by id by looking for pack.json in a folder named after the id under each
 * candidate root. It loads that manifest, finds a directory that holds its payload, and chooses
 * which copy to return. Roots are searched in order: the FGM_PACKS_DIR directory, the packs folder
 * beside the executable, the data directory's packs folder, and a repository packs folder found by
 * walking up from the executable. Among copies that pass schema validation the highest version
 * wins; if none passes, the first copy with a payload is returned.
 */
using System.Collections.Concurrent;
using FrameGenManagerNext.Core.Features.Packs;
using FrameGenManagerNext.Domain;
using FrameGenManagerNext.Domain.Packs;
using FrameGenManagerNext.Domain.Safety;
using FrameGenManagerNext.Infrastructure.Paths;
using Microsoft.Extensions.Logging;

namespace FrameGenManagerNext.Infrastructure.Packs;

/// <summary>
/// Finds asset pack definitions on disk.
/// </summary>
/// <remarks>
/// Each directory is treated as a candidate root. This keeps behavior deterministic when multiple
/// roots contain the same pack id, while still allowing a later root to provide a newer version.
/// </remarks>
public sealed class PackRepository : IPackRepository
{
    /// <summary>
    /// Environment variable naming an additional pack root that is searched first.
    /// </summary>
    public const string PackRootEnvironmentVariable = "FGM_PACKS_DIR";

    private readonly AppPaths _paths;
    private readonly ILogger<PackRepository> _logger;
    /// <summary>
    /// Keyed by pack id, ignoring case. Only found results are stored, so an id that was not found
    /// is searched again on the next call, while a found pack is not re-read from disk for the life
    /// of this instance.
    /// </summary>
    private readonly ConcurrentDictionary<string, PackLocation?> _cache = new(StringComparer.OrdinalIgnoreCase);

    public PackRepository(AppPaths paths, ILogger<PackRepository> logger)
    {
        _paths = paths;
        _logger = logger;
    }

    public Task<PackLocation?> FindAsync(string packId, CancellationToken cancellationToken)
    {
        // Cancellation is checked only on entry, and the disk scan below runs to completion.
        cancellationToken.ThrowIfCancellationRequested();

        if (_cache.TryGetValue(packId, out var cached))
        {
            return Task.FromResult(cached);
        }

        PackLocation? fallback = null;
        PackLocation? best = null;

        foreach (var root in EnumerateRoots())
        {
            var directory = Path.Combine(root, packId);
            var manifest = Path.Combine(directory, "pack.json");

            if (!File.Exists(manifest))
            {
                continue;
            }

            var loaded = PackJsonSerializer.LoadFromFile(manifest);
            if (loaded.IsFailure)
            {
                _logger.LogWarning(
                    "Could not load pack {Pack} from {Manifest}: {Error}",
                    packId,
                    manifest,
                    loaded.Error?.Diagnostic);
                continue;
            }

            // A copy whose payload cannot be found in either candidate directory is skipped
            // entirely and never becomes the fallback.
            var payload = PayloadDirectoryFor(packId, directory, loaded.Value!);
            if (payload is null)
            {
                continue;
            }

            var location = new PackLocation(loaded.Value!, manifest, payload);
            // The first located copy is kept even if it fails schema validation, so a pack is
            // still returned when no copy is valid.
            fallback ??= location;

            if (!AssetPackValidator.ValidateSchema(
                    loaded.Value!,
                    AppInfo.Version).IsValid)
            {
                continue;
            }

            // Only a strictly higher version replaces the current best, so on a tie the earlier
            // root wins. Roots holding 1.2.0 then 1.3.0 return the second, while 1.2.0 then 1.2.0
            // return the first.
            if (best is null || CompareVersions(loaded.Value!.Version, best.Pack.Version) > 0)
            {
                best = location;
            }
        }

        var result = best ?? fallback;
        if (result is not null)
        {
            _cache[packId] = result;
        }

        return Task.FromResult(result);
    }

    private static int CompareVersions(string left, string right)
    {
        return ParseVersion(left).CompareTo(ParseVersion(right));
    }

    /// <summary>
    /// Prerelease and build suffixes are dropped before parsing, so 1.4.0-beta+7 compares as 1.4.0.
    /// Text that Version cannot parse, including a bare major number such as 2, counts as 0.0.0.
    /// </summary>
    private static Version ParseVersion(string value)
    {
        return Version.TryParse(
            value.Split(new[] { '-', '+' })[0],
            out var parsed)
            ? parsed
            : new Version(0, 0, 0);
    }

    private IEnumerable<string> EnumerateRoots()
    {
        var roots = new List<string>();

        var configured = Environment.GetEnvironmentVariable(PackRootEnvironmentVariable);
        if (!string.IsNullOrWhiteSpace(configured))
        {
            AddRoot(roots, configured);
        }

        AddRoot(roots, Path.Combine(AppContext.BaseDirectory, "packs"));
        AddRoot(roots, _paths.PacksDirectory);

        // Development convenience: pack assets live at the repository root.
        var repositoryRoot = FindRepositoryRoot();
        if (repositoryRoot is not null)
        {
            AddRoot(roots, Path.Combine(repositoryRoot, "packs"));
        }

        // Drops a root that repeats an earlier one differing only in case, so the same directory
        // is not scanned twice.
        return roots.Distinct(StringComparer.OrdinalIgnoreCase);
    }

    private string? PayloadDirectoryFor(string packId, string packDirectory, AssetPack pack)
    {
        // The manifest's own directory is preferred; otherwise the assets/packs folder for this id
        // under the repository root is tried.
        if (PayloadLooksPresent(pack, packDirectory))
        {
            return packDirectory;
        }

        var repositoryRoot = FindRepositoryRoot();
        if (repositoryRoot is not null)
        {
            var assetRoot = Path.Combine(repositoryRoot, "assets", "packs", packId);
            if (Directory.Exists(assetRoot) && PayloadLooksPresent(pack, assetRoot))
            {
                return assetRoot;
            }
        }

        _logger.LogDebug("Pack {Pack} was found but its payload is incomplete", packId);
        return null;
    }

    private static bool PayloadLooksPresent(AssetPack pack, string directory)
    {
        // Presence is judged from the first listed file and the INI template only, not from every
        // file, and a pack with no files never counts as present.
        var firstFile = pack.Files.FirstOrDefault();
        if (firstFile is null)
        {
            return false;
        }

        var resolved = SafePath.CombineUnderRoot(directory, firstFile.Source);
        if (resolved.IsFailure || !File.Exists(resolved.Value!))
        {
            return false;
        }

        if (pack.Ini is not null)
        {
            var ini = SafePath.CombineUnderRoot(directory, pack.Ini.Template);
            return ini.IsSuccess && File.Exists(ini.Value!);
        }

        return true;
    }

    private static void AddRoot(List<string> roots, string candidate)
    {
        if (string.IsNullOrWhiteSpace(candidate))
        {
            return;
        }

        try
        {
            // Paths that fail to normalize are skipped silently, and only directories that exist
            // become roots.
            var full = Path.GetFullPath(candidate);

            if (Directory.Exists(full))
            {
                roots.Add(full);
            }
        }
        catch (Exception exception)
            when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
        }
    }

    private static string? FindRepositoryRoot()
    {
        var candidate = new DirectoryInfo(AppContext.BaseDirectory);

        // Checks the base directory and up to seven of its parents for the solution file, stopping
        // early at the filesystem root.
        for (var depth = 0; depth < 8 && candidate is not null; depth++, candidate = candidate.Parent!)
        {
            if (File.Exists(Path.Combine(candidate.FullName, "FrameGenManagerNext.slnx")))
            {
                return candidate.FullName;
            }
        }

        return null;
    }
}
