using System.Runtime.InteropServices;

namespace FrameGenManagerNext.Infrastructure.Platform;

/// <summary>
/// Working-set trimming for when the window is hidden.
/// </summary>
public static class ProcessMemory
{
    /// <summary>
    /// Removes as many pages as possible from the process's working set (both sizes -1, per
    /// SetProcessWorkingSetSizeEx). False off Windows or when Windows refuses it.
    /// </summary>
    public static bool TrimWorkingSet()
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        return SetProcessWorkingSetSizeEx(GetCurrentProcess(), -1, -1, 0);
    }

    [DllImport("kernel32.dll")]
    private static extern IntPtr GetCurrentProcess();

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetProcessWorkingSetSizeEx(IntPtr process, nint minimumSize, nint maximumSize, uint flags);
}
