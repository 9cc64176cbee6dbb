namespace FrameGenManagerNext.Domain.Deployment;

/// <summary>
/// What a family deploys into one target folder, with the options that produced it.
/// </summary>
public sealed record DeploymentPlan(
    string FamilyId,
    string PackId,
    string PackVersion,
    string TargetDirectory,
    IReadOnlyList<DeploymentFilePlan> Files,
    IReadOnlyDictionary<string, string> Options);

/// <summary>
/// One planned file: either a SourcePath to copy or generated Content, with its expected hash.
/// </summary>
public sealed record DeploymentFilePlan(
    string RelativePath,
    string? SourcePath,
    byte[]? Content,
    string Sha256,
    long Size,
    string? Role);
