namespace FrameGenManagerNext.Domain.Updates;

/// <summary>
/// The feed's latest release: installer sources tried in order, an optional size and SHA-256 to
/// check the download against, and browser pages (Quark, Baidu) the user may open instead.
/// </summary>
public sealed record UpdateManifest
{
    public string Version { get; init; } = string.Empty;
    public string? Notes { get; init; }
    public IReadOnlyList<UpdateSource> Sources { get; init; } = [];
    public string? Sha256 { get; init; }
    public long? Size { get; init; }
    public string? QuarkUrl { get; init; }
    public string? BaiduUrl { get; init; }
}

public sealed record UpdateSource(string Name, string Url);
