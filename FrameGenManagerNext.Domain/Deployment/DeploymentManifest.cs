namespace FrameGenManagerNext.Domain.Deployment;

/// <summary>
/// The record of one family's deployment into one target folder, kept beside its backups.
/// </summary>
public sealed record DeploymentManifest
{
    public string FamilyId { get; init; } = string.Empty;
    public string PackId { get; init; } = string.Empty;
    public string PackVersion { get; init; } = string.Empty;
    public string TargetDirectory { get; init; } = string.Empty;
    public DateTimeOffset CreatedUtc { get; init; }
    public DeploymentManifestState State { get; init; }
    public IReadOnlyList<DeployedFileRecord> Files { get; init; } = [];
    public IReadOnlyDictionary<string, string> Options { get; init; } = new Dictionary<string, string>(StringComparer.Ordinal);
}

/// <summary>
/// A written file; BackupRelativePath is null or empty when no original was backed up.
/// </summary>
public sealed record DeployedFileRecord(string RelativePath, string Sha256, bool ExistedBefore, string? BackupRelativePath)
{
    public long? LastWriteTimeUtcTicks { get; init; }
}
