/*
 * Reads the launcher's JSON manifests (`*.item` files under the common application data folder)
 * and turns each usable one into a GameCandidate. ScanAsync returns an empty list at once when the
 * manifest folder is missing. Otherwise it runs ScanFromDirectory on the thread pool. Each
 * manifest is parsed on its own, so a bad file is logged and skipped without stopping the rest.
 * Results are de-duplicated by full install path and sorted by display name.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using FrameGenManagerNext.Core.Features.Library;
using FrameGenManagerNext.Domain.Library;
using Microsoft.Extensions.Logging;

namespace FrameGenManagerNext.Infrastructure.Library;

public sealed class EpicGameScanner(ILogger<EpicGameScanner> logger) : IGameScanner
{
    public LauncherKind Launcher => LauncherKind.Epic;

    public Task<IReadOnlyList<GameCandidate>> ScanAsync(CancellationToken cancellationToken)
    {
        var manifestDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Epic", "EpicGamesLauncher", "Data", "Manifests");

        // The cancellation token only stops the task from starting; ScanFromDirectory itself never
        // checks it once running.
        return !Directory.Exists(manifestDirectory)
            ? Task.FromResult<IReadOnlyList<GameCandidate>>([])
            : Task.Run<IReadOnlyList<GameCandidate>>(() => this.ScanFromDirectory(manifestDirectory), cancellationToken);
    }

    public IReadOnlyList<GameCandidate> ScanFromDirectory(string manifestDirectory)
    {
        var results = new List<GameCandidate>();
        // Case-insensitive so that two manifests whose install paths differ only in case, or
        // resolve to the same full path, yield one candidate; the first manifest in enumeration
        // order wins.
        var seenInstallDirectories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        IEnumerable<string> manifestFiles;
        try
        {
            manifestFiles = Directory.EnumerateFiles(manifestDirectory, "*.item");
        }
        catch (Exception exception)
        {
            logger.LogWarning(exception, "Could not enumerate Epic manifests");
            return results;
        }

        foreach (var manifestFile in manifestFiles)
        {
            try
            {
                // The whole file is read and parsed at once; malformed JSON throws and falls into
                // the per-file catch below.
                using var document = JsonDocument.Parse(File.ReadAllText(manifestFile));
                var root = document.RootElement;
                // Only an explicit false marks a non-game entry; a missing flag still counts as a game.
                if (root.TryGetProperty("bIsApplication", out var isApplication)
                    && isApplication.ValueKind == JsonValueKind.False)
                {
                    continue;
                }

                // Both values must be present, of JSON string kind and not blank, or the manifest
                // is skipped.
                if (!TryGetString(root, "DisplayName", out var displayName)
                    || !TryGetString(root, "InstallLocation", out var installDirectory))
                {
                    continue;
                }

                // AppName is optional; when it is absent or blank the candidate gets a null app
                // id.
                var appId = TryGetString(root, "AppName", out var appName) ? appName : null;
                // Add returns false for an install path already taken, so this one condition both
                // filters and records the path.
                if (string.Equals(appId, "UnrealEngine", StringComparison.OrdinalIgnoreCase)
                    || !Directory.Exists(installDirectory)
                    || !seenInstallDirectories.Add(Path.GetFullPath(installDirectory)))
                {
                    continue;
                }

                // The install directory is stored as written in the manifest; only the duplicate
                // check uses the full path.
                results.Add(new GameCandidate(displayName, installDirectory, LauncherKind.Epic, appId));
            }
            catch (Exception exception)
            {
                logger.LogWarning(exception, "Could not parse Epic manifest {Manifest}", manifestFile);
            }
        }

        // Sorting by display name ignores case and follows the current culture, so order can
        // differ between machines.
        return results.OrderBy(static game => game.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>
    /// Fails for a missing property, a non-string kind such as a number or null, or a
    /// whitespace-only string. On failure `value` is the empty string, never null.
    /// </summary>
    private static bool TryGetString(JsonElement element, string property, [NotNullWhen(true)] out string? value)
    {
        value = string.Empty;
        if (!element.TryGetProperty(property, out var item) || item.ValueKind != JsonValueKind.String)
        {
            return false;
        }

        value = item.GetString() ?? string.Empty;
        return !string.IsNullOrWhiteSpace(value);
    }
}
