namespace FrameGenManagerNext.Domain.Deployment;

public sealed record DeploymentReport(DeploymentState State, int FilesWritten, int FilesBackedUp, IReadOnlyList<string> Warnings);

public sealed record DeploymentInspection(DeploymentState State);

/// <summary>
/// A file a clean may remove when its hash still matches.
/// </summary>
public sealed record CleanupCandidate(string RelativePath, string Sha256);
