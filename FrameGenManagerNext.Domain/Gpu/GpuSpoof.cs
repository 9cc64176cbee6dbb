namespace FrameGenManagerNext.Domain.Gpu;

/// <summary>
/// What the spoof panel shows: the adapter's current and driver-recorded names, whether they differ,
/// whether the process is elevated, whether a pre-change value is kept, and the presets offered.
/// </summary>
public sealed record GpuSpoofState(
    bool AdapterFound,
    string? CurrentName,
    string? DriverName,
    bool IsSpoofed,
    bool IsElevated,
    bool HasOriginalBackup,
    IReadOnlyList<string> Presets,
    string? Diagnostic = null);

public sealed record GpuSpoofOperationReport(string? PreviousName, string NewName, bool RestartRequired, string Message);
