using System.Diagnostics;
using FrameGenManagerNext.Domain.Gpu;
using FrameGenManagerNext.Domain.Results;

namespace FrameGenManagerNext.App.Web;

/// <summary>
/// The GPU page: gpu.info, the spoof panel's gpu.spoofInspect, gpu.spoofApply, gpu.spoofRestore and
/// gpu.restart. The HAGS link is system.openHags.
/// </summary>
public sealed partial class AppWebBridge
{
    partial void AddGpuHandlers()
    {
        _handlers["gpu.info"] = async call => await _gpu.GetAsync(call.Token);
        _handlers["gpu.spoofInspect"] = async call => await _spoof.InspectAsync(call.Token);
        _handlers["gpu.spoofApply"] = async call =>
            ResultOrError(await _spoof.ApplyAsync(call.Args<SpoofApplyArgs>().Preset, call.Token));
        _handlers["gpu.spoofRestore"] = async call =>
            ResultOrError(await _spoof.RestoreAsync(call.Args<SpoofRestoreArgs>().Target, call.Token));
        // A new GPU name takes effect after a restart, which the page offers after each change.
        _handlers["gpu.restart"] = _ =>
        {
            using var process = Process.Start(new ProcessStartInfo("shutdown", "/r /t 0") { UseShellExecute = false, CreateNoWindow = true });
            return Done();
        };
    }

    /// <summary>
    /// The value of a success, else its error, which the bridge sends as the answer's error.
    /// </summary>
    private static object? ResultOrError<T>(Result<T> result) => result.TryGetValue(out var value) ? value : result.Error;

    private sealed record SpoofApplyArgs(string Preset);

    private sealed record SpoofRestoreArgs(GpuSpoofRestoreTarget Target);
}
