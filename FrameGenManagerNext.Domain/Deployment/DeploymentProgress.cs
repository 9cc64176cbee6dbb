namespace FrameGenManagerNext.Domain.Deployment;

/// <summary>
/// Phase is the suffix of a Progress.&lt;phase&gt; text (planning, writing, restoring, done, ...).
/// </summary>
public sealed record DeploymentProgress(string Phase, string Item, int Current, int Total);
