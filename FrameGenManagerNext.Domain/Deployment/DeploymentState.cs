namespace FrameGenManagerNext.Domain.Deployment;

/// <summary>
/// Derived deployment state from manifest and actual file presence.
/// </summary>
public enum DeploymentState
{
    /// <summary>
    /// NotDeployed is the first member, so default(DeploymentState) means nothing is deployed.
    /// </summary>
    NotDeployed,
    Installed,
    Outdated,
    Partial,
    Conflict,
    InstalledWithoutManifest
}
