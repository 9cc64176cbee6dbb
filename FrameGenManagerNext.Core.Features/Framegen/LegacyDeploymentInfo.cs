namespace FrameGenManagerNext.Core.Features.Framegen;

/// <summary>
/// A legacy deployment: its manifest path, proxy name, install state and deployed files.
/// </summary>
public sealed record LegacyDeploymentInfo(
    string ManifestPath,
    string? ProxyName,
    bool Installing,
    IReadOnlyList<LegacyDeployedFile> Files)
{
    /// <summary>
    /// Set separately from the positional members, and empty unless an initializer assigns it.
    /// </summary>
    public string GameDirectory { get; init; } = string.Empty;
}
