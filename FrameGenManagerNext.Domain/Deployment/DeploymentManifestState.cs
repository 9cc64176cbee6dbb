namespace FrameGenManagerNext.Domain.Deployment;

/// <summary>
/// Persisted deployment manifest state.
/// </summary>
public enum DeploymentManifestState
{
    /// <summary>
    /// Installing is the first member, so an unset manifest state reads as an install in progress.
    /// </summary>
    Installing,
    Installed,
    RolledBack,
    Partial,
    Restored
}
