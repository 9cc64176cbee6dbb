using System.Runtime.InteropServices;
using FrameGenManagerNext.Core.Features.App;

namespace FrameGenManagerNext.Infrastructure.Platform;

/// <summary>
/// Windows EcoQoS: background turns execution-speed power throttling on for this process,
/// foreground turns it off. Never throws; false off Windows or where Windows refuses it.
/// </summary>
public sealed class EfficiencyModeService : IEfficiencyModeService
{
    /// <summary>
    /// ProcessPowerThrottling in the Windows PROCESS_INFORMATION_CLASS enumeration.
    /// </summary>
    private const int ProcessPowerThrottling = 4;
    private const uint ProcessPowerThrottlingCurrentVersion = 1;
    private const uint ProcessPowerThrottlingExecutionSpeed = 0x1;

    public bool SetBackground(bool background)
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        var state = new ProcessPowerThrottlingState
        {
            Version = ProcessPowerThrottlingCurrentVersion,
            ControlMask = ProcessPowerThrottlingExecutionSpeed,
            StateMask = background ? ProcessPowerThrottlingExecutionSpeed : 0,
        };
        try
        {
            // The size passed is 12 bytes: three uints laid out in order, as the native struct
            // expects.
            return SetProcessInformation(GetCurrentProcess(), ProcessPowerThrottling, ref state, (uint)Marshal.SizeOf<ProcessPowerThrottlingState>());
        }
        catch (EntryPointNotFoundException)
        {
            // Windows before 8 has no SetProcessInformation.
            return false;
        }
    }

    /// <summary>
    /// Field order and width must stay as PROCESS_POWER_THROTTLING_STATE defines them.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessPowerThrottlingState
    {
        public uint Version;
        public uint ControlMask;
        public uint StateMask;
    }

    [DllImport("kernel32.dll")]
    private static extern IntPtr GetCurrentProcess();

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetProcessInformation(IntPtr process, int informationClass, ref ProcessPowerThrottlingState information, uint size);
}
