using System.Text.Json;
using FrameGenManagerNext.Infrastructure.Deployment;
using FrameGenManagerNext.Infrastructure.Paths;
using Microsoft.Extensions.Logging;

namespace FrameGenManagerNext.Infrastructure.SmoothMotion;

/// <summary>
/// Keeps one Smooth Motion record per game folder as JSON under StateDirectory/smooth-motion, so the
/// user's original driver values survive restarts. Load never throws; a missing or corrupt record
/// reads as none.
/// </summary>
public sealed class SmProfileStore
{
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
    };

    private readonly AppPaths _paths;
    private readonly ILogger<SmProfileStore> _logger;

    public SmProfileStore(AppPaths paths, ILogger<SmProfileStore> logger)
    {
        _paths = paths;
        _logger = logger;
    }

    public SmProfileRecord? Load(string targetDirectory)
    {
        try
        {
            var path = PathFor(targetDirectory);
            return File.Exists(path) ? JsonSerializer.Deserialize<SmProfileRecord>(File.ReadAllText(path), Options) : null;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            _logger.LogWarning(ex, "Could not read the Smooth Motion record for {Target}", targetDirectory);
            return null;
        }
    }

    /// <summary>
    /// Written to a temp file and moved over the old record, so a crash never leaves half a record.
    /// </summary>
    public void Save(SmProfileRecord record)
    {
        var path = PathFor(record.TargetDirectory);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(record, Options));
        File.Move(path + ".tmp", path, overwrite: true);
    }

    /// <summary>
    /// Deleting a record that does not exist does nothing.
    /// </summary>
    public void Delete(string targetDirectory)
    {
        var path = PathFor(targetDirectory);
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }

    private string PathFor(string targetDirectory) => Path.Combine(_paths.StateDirectory, "smooth-motion", DeploymentKey.ForPath(targetDirectory) + ".json");
}
