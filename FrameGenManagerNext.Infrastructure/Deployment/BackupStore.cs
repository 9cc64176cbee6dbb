using System.Text.Json;
using System.Text.Json.Serialization;
using FrameGenManagerNext.Domain.Deployment;
using FrameGenManagerNext.Infrastructure.Paths;
using Microsoft.Extensions.Logging;

namespace FrameGenManagerNext.Infrastructure.Deployment;

/// <summary>
/// Keeps one manifest and the backed-up originals per family and target folder, under
/// BackupsDirectory/&lt;familyId&gt;/&lt;target key&gt;; the manifest lives inside that folder, so
/// discarding the folder discards both.
/// </summary>
public sealed class BackupStore
{
    private const string ManifestFileName = "manifest.json";

    /// <summary>
    /// camelCase names and enum strings; a manifest without a state reads as Installing.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) }
    };

    private readonly AppPaths _paths;
    private readonly ILogger<BackupStore> _logger;

    public BackupStore(AppPaths paths, ILogger<BackupStore> logger)
    {
        _paths = paths;
        _logger = logger;
    }

    public string GetBackupDirectory(string familyId, string targetDirectory) =>
        Path.Combine(_paths.BackupsDirectory, familyId, DeploymentKey.ForPath(targetDirectory));

    /// <summary>
    /// Originals sit under "files" so they never collide with the manifest.
    /// </summary>
    public static string GetBackupFilePath(string backupDirectory, string backupRelativePath) =>
        Path.Combine(backupDirectory, "files", backupRelativePath);

    /// <summary>
    /// Null when no manifest was saved or it cannot be read; a corrupt manifest is only logged.
    /// </summary>
    public async Task<DeploymentManifest?> LoadManifestAsync(string familyId, string targetDirectory, CancellationToken cancellationToken)
    {
        string path = Path.Combine(GetBackupDirectory(familyId, targetDirectory), ManifestFileName);
        if (!File.Exists(path))
        {
            return null;
        }
        try
        {
            await using FileStream stream = File.OpenRead(path);
            return await JsonSerializer.DeserializeAsync<DeploymentManifest>(stream, JsonOptions, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is JsonException || ex is IOException || ex is UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "Could not read deployment manifest {Path}", path);
            return null;
        }
    }

    /// <summary>
    /// Writes a temporary file and moves it over the manifest, so a crash never leaves half a
    /// manifest; IO and permission errors reach the caller.
    /// </summary>
    public async Task SaveManifestAsync(DeploymentManifest manifest, CancellationToken cancellationToken)
    {
        string directory = GetBackupDirectory(manifest.FamilyId, manifest.TargetDirectory);
        Directory.CreateDirectory(directory);
        string path = Path.Combine(directory, ManifestFileName);
        string temporary = path + ".tmp";
        await using (FileStream stream = File.Create(temporary))
        {
            await JsonSerializer.SerializeAsync(stream, manifest, JsonOptions, cancellationToken).ConfigureAwait(false);
        }
        File.Move(temporary, path, overwrite: true);
    }
}
