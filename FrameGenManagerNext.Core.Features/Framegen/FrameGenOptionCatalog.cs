namespace FrameGenManagerNext.Core.Features.Framegen;

/// <summary>
/// Shared selectable option sets for UI view models.
/// </summary>
public static class FrameGenOptionCatalog
{
    /// <summary>
    /// ProxySlot is not checked by the INI builder; this list is the only set of slots offered.
    /// </summary>
    public static IReadOnlyList<string> ProxySlots { get; } =
    [
        "version.dll",
        "winmm.dll",
        "dbghelp.dll",
        "dinput8.dll",
        "dxgi.dll",
        "d3d12.dll"
    ];

    /// <summary>
    /// These lists must match the sets FrameGenIniBuilder.Validate accepts, or the UI can offer
    /// values that fail validation.
    /// </summary>
    public static IReadOnlyList<int> OptimizedLevels { get; } = [0, 1, 2, 3];

    /// <summary>Selectable total frame multipliers: 2X, 3X, 4X and 6X.</summary>
    public static IReadOnlyList<int> FrameMultipliers { get; } = [1, 2, 3, 5];
    public static IReadOnlyList<string> Presets { get; } = ["A", "B", "C"];
    public static IReadOnlyList<string> Engines { get; } = ["DLSS", "XeSS"];
    public static IReadOnlyList<string> SuperResolutionModes { get; } = ["Off", "M-INT8", "L-INT8", "M-FP16", "L-FP16"];
    public static IReadOnlyList<string> XeSsFlowResolutions { get; } = ["Coarse", "Middle", "Fine"];
    public static IReadOnlyList<string> XeSsHudlessValues { get; } = ["Auto", "1", "0"];
}

/// <summary>User-controlled frame generation knobs; anything not listed here keeps the pack template's value.</summary>
public sealed record FrameGenOptions(
    string ProxySlot = "version.dll",
    int Optimized = 1,
    int MaxGeneratedFrames = 3,
    string Preset = "A",
    string Engine = "DLSS",
    string SuperResolutionMode = "Off",
    string XeSsFlowResolution = "Middle",
    string XeSsHudless = "Auto")
{
    /// <summary>The default options (version.dll, Optimized 1, 4X, Preset A, DLSS, Off, Middle, Auto).</summary>
    public static FrameGenOptions Default { get; } = new();
}

/// <summary>
/// A file deployed by a legacy install, with its SHA-256 hash.
/// </summary>
public sealed record LegacyDeployedFile(string RelativePath, string DeployedSha256);
