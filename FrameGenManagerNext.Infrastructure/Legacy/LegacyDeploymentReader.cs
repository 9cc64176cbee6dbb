/*
 * Finds the deployment record an older manager left for a game folder by scanning manifest.json
 * files under backup roots. The first FindAsync call loads and parses every manifest once under a
 * lock and caches the list. Each call then returns the first entry whose normalized game directory
 * equals the normalized target, ignoring case. Roots come from the constructor or, when none are
 * given, default to two backups folders under roaming AppData. Unreadable or malformed manifests
 * are logged at debug level and dropped rather than raised.
 */
using System.Text.Json;
using FrameGenManagerNext.Core.Features.Framegen;
using FrameGenManagerNext.Domain.Safety;
using Microsoft.Extensions.Logging;

namespace FrameGenManagerNext.Infrastructure.Legacy;

public sealed class LegacyDeploymentReader : ILegacyDeploymentReader
{
    private readonly ILogger<LegacyDeploymentReader> _logger;
    private readonly IReadOnlyList<string> _backupRoots;
    private readonly object _gate = new();
    private IReadOnlyList<LegacyDeploymentInfo>? _cache;
    public LegacyDeploymentReader(ILogger<LegacyDeploymentReader> logger) : this(logger, null) { }
    /// <summary>
    /// Null is stored as is: Load reads null as "use the default roots" and an empty list as "scan
    /// nothing".
    /// </summary>
    public LegacyDeploymentReader(ILogger<LegacyDeploymentReader> logger, IReadOnlyList<string>? backupRoots) { _logger = logger; _backupRoots = backupRoots!; }

    public Task<LegacyDeploymentInfo?> FindAsync(string targetDirectory, CancellationToken cancellationToken)
    {
        // Cancellation is checked only here; the work runs synchronously and comes back as a
        // completed task.
        cancellationToken.ThrowIfCancellationRequested();
        if (string.IsNullOrWhiteSpace(targetDirectory)) return Task.FromResult<LegacyDeploymentInfo?>(null);
        string normalized;
        // Full path with any trailing separator trimmed, so D:\Games\Foo\ becomes D:\Games\Foo,
        // the same form Parse stores. An invalid path yields null instead of throwing.
        try { normalized = Path.TrimEndingDirectorySeparator(Path.GetFullPath(targetDirectory)); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { return Task.FromResult<LegacyDeploymentInfo?>(null); }
        // When several manifests name the same folder, the first one found wins: roots in list
        // order, then file enumeration order.
        return Task.FromResult(EnsureLoaded().FirstOrDefault(info => string.Equals(info.GameDirectory, normalized, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// The list is built once per instance, even when it is empty, and later changes on disk are
    /// not seen. The lock keeps concurrent first calls from loading twice.
    /// </summary>
    private IReadOnlyList<LegacyDeploymentInfo> EnsureLoaded() { lock (_gate) return _cache ??= Load(); }

    private List<LegacyDeploymentInfo> Load()
    {
        List<LegacyDeploymentInfo> deployments = [];
        IReadOnlyList<string> roots = _backupRoots ?? [];
        if (_backupRoots is null)
        {
            string? appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            if (string.IsNullOrWhiteSpace(appData)) return deployments;
            roots = [Path.Combine(appData, "FrameGen-Manager", "backups"),
                     Path.Combine(appData, "DLSSG-Manager", "backups")];
        }

        foreach (string root in roots)
        {
            // A missing root is skipped. A scan error partway through keeps the manifests already
            // parsed from that root and moves on to the next root.
            if (!Directory.Exists(root)) continue;
            // Manifests may sit at any depth below the root: recurse rather than guess it.
            try
            {
                foreach (string manifest in Directory.EnumerateFiles(root, "manifest.json", SearchOption.AllDirectories))
                {
                    LegacyDeploymentInfo? info = Parse(manifest);
                    if (info is not null) deployments.Add(info);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { _logger.LogDebug(ex, "Could not scan legacy backups at {Path}", root); }
        }

        return deployments;
    }

    private LegacyDeploymentInfo? Parse(string manifestPath)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(File.ReadAllText(manifestPath));
            JsonElement root = document.RootElement;
            string? gameDir = root.TryGetProperty("game_dir", out JsonElement gameDirElement) ? gameDirElement.GetString() : null;
            // Without a usable game_dir the manifest can never match a target, so it is dropped.
            if (string.IsNullOrWhiteSpace(gameDir)) return null;
            string normalizedGameDir;
            try { normalizedGameDir = Path.TrimEndingDirectorySeparator(Path.GetFullPath(gameDir)); }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { return null; }

            List<LegacyDeployedFile> files = [];
            if (root.TryGetProperty("files", out JsonElement filesElement) && filesElement.ValueKind == JsonValueKind.Array)
                foreach (JsonElement entry in filesElement.EnumerateArray())
                {
                    // Non-object entries, non-string values, paths rejected by
                    // NormalizeRelativePath and hashes that are not exactly 64 characters are
                    // skipped one entry at a time; the rest of the manifest is kept.
                    if (entry.ValueKind != JsonValueKind.Object) continue;
                    string? relativePath = entry.TryGetProperty("rel_path", out JsonElement relPath) && relPath.ValueKind == JsonValueKind.String ? relPath.GetString() : null;
                    string? deployedHash = entry.TryGetProperty("deployed_sha256", out JsonElement deployed) && deployed.ValueKind == JsonValueKind.String ? deployed.GetString() : null;
                    Domain.Results.Result<string> safe = SafePath.NormalizeRelativePath(relativePath);
                    if (safe.IsFailure || string.IsNullOrWhiteSpace(deployedHash) || deployedHash.Length != 64) continue;
                    // Hashes are stored lowercase.
                    files.Add(new LegacyDeployedFile(safe.Value, deployedHash.ToLowerInvariant()));
                }

            // A missing or JSON null proxy_name gives null.
            string? proxy = root.TryGetProperty("proxy_name", out JsonElement proxyElement) ? proxyElement.GetString() : null;
            // Only the JSON literal true counts; a missing value or the string "true" reads as
            // false.
            bool installing = root.TryGetProperty("installing", out JsonElement installingElement)
                              && installingElement.ValueKind == JsonValueKind.True;
            return new LegacyDeploymentInfo(manifestPath, proxy, installing, files) { GameDirectory = normalizedGameDir };
        }
        // A root that is not an object, or a game_dir or proxy_name that is not text, throws
        // InvalidOperationException and drops the manifest like unreadable JSON.
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException or InvalidOperationException)
        { _logger.LogDebug(ex, "Could not read legacy manifest {Path}", manifestPath); return null; }
    }
}
