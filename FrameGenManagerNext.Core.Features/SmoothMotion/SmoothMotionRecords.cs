using FrameGenManagerNext.Domain.Deployment;
using FrameGenManagerNext.Domain.Gpu;

namespace FrameGenManagerNext.Core.Features.SmoothMotion;

/// <summary>
/// The driver's Smooth Motion setting for one executable: on, off, or unknown (null).
/// </summary>
public sealed record SmoothMotionSettingState(bool? Enabled, string Profile, bool IsManagedProfile, string? Diagnostic);

/// <summary>
/// Value is the first value read back after the write.
/// </summary>
public sealed record SmoothMotionChangeResult(bool Ok, uint? Value, string Profile, string Message);

public sealed record SmoothMotionInspection(DeploymentState Component, GpuRoute Route, string? PackId, SmoothMotionSettingState Setting, bool HasAntiCheat);

public sealed record SmoothMotionReport(DeploymentReport Deployment, SmoothMotionChangeResult Setting, string Message);

public sealed record SmoothMotionRestoreReport(RestoreReport Files, SmoothMotionChangeResult Setting, string Message);

/// <summary>
/// Rules about a game folder that the Smooth Motion page shows.
/// </summary>
public static class SmoothMotionGameRules
{
    private static readonly string[] AntiCheatMarkers =
    [
        "EasyAntiCheat", "EasyAntiCheat_EOS", "BattlEye", "vgk.sys", "vgc.exe", "nProtect", "GameGuard", "xigncode", "ACE-Base.sys", "mhyprot2.sys",
    ];

    /// <summary>
    /// True when a kernel anti-cheat marker sits in the target folder or one of its two parents.
    /// Never throws.
    /// </summary>
    public static bool HasAntiCheat(string targetDirectory)
    {
        try
        {
            var directory = new DirectoryInfo(targetDirectory);

            for (var level = 0; level < 3 && directory is { Exists: true }; level++, directory = directory.Parent)
            {
                var names = directory.EnumerateFileSystemInfos().Select(entry => entry.Name);

                if (names.Any(name => AntiCheatMarkers.Any(marker => name.StartsWith(marker, StringComparison.OrdinalIgnoreCase))))
                {
                    return true;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or System.Security.SecurityException)
        {
        }

        return false;
    }
}
