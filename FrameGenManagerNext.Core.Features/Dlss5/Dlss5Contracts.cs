using FrameGenManagerNext.Domain.Deployment;
using FrameGenManagerNext.Domain.Library;

namespace FrameGenManagerNext.Core.Features.Dlss5;

/// <summary>
/// A deploy request. The known API, proxy module and overlay key are optional overrides.
/// </summary>
public sealed record Dlss5InstallOptions(
    GraphicsApi? KnownApi = null,
    string? ProxyModule = null,
    int? OverlayKey = null);

/// <summary>What the read-only inspection of a game folder found.</summary>
public sealed record Dlss5Inspection(
    DeploymentState FileState,
    GraphicsApi Api,
    bool ReShadePresent,
    string? ReShadeModule = null,
    bool LegacyRenoDxPresent = false,
    bool HasLeftovers = false,
    IReadOnlyList<string>? LegacyFiles = null);

/// <summary>Result of installing or updating into a folder.</summary>
public sealed record Dlss5Report(DeploymentReport FileReport, GraphicsApi Api, string InstallerOutput);

/// <summary>Result of restoring a profile's own pre-install copies.</summary>
public sealed record Dlss5RestoreReport(RestoreReport FileRestore, string Message);

/// <summary>
/// Result of removing DLSS5. It names exactly what was removed and what, if anything, remains.
/// </summary>
public sealed record Dlss5UninstallReport(
    IReadOnlyList<string> Removed,
    IReadOnlyList<string> Remaining,
    string Message)
{
    /// <summary>
    /// Clean only when nothing at all remains; an empty Remaining list means every listed file was
    /// removed, whatever Removed holds.
    /// </summary>
    public bool IsClean => Remaining.Count == 0;
}
