using System.ComponentModel;
using FrameGenManagerNext.Core.Features.Dlss5;
using FrameGenManagerNext.Core.Features.Gpu;
using FrameGenManagerNext.Domain.Gpu;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace FrameGenManagerNext.Infrastructure.Gpu;

/// <summary>
/// Reads GPU 0 from nvidia-smi's CSV query (found on PATH) and HAGS from the registry. Failures are
/// carried in GpuInfo.Diagnostic, never thrown: no nvidia-smi or no device gives Unsupported, any
/// other failure Unknown.
/// </summary>
public sealed class NvidiaSmiGpuProbe : IGpuProbe
{
    private const string NoAdapter = "No NVIDIA display adapter found";
    /// <summary>
    /// nvidia-smi exits with 6 when the driver sees no device.
    /// </summary>
    private const int NoDevicesExitCode = 6;
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);

    private readonly IProcessRunner _runner;
    private readonly ILogger<NvidiaSmiGpuProbe> _logger;

    public NvidiaSmiGpuProbe(IProcessRunner runner, ILogger<NvidiaSmiGpuProbe> logger)
    {
        _runner = runner;
        _logger = logger;
    }

    public async Task<GpuInfo> GetAsync(CancellationToken cancellationToken)
    {
        var hags = ReadHardwareScheduling();
        ProcessResult result;
        try
        {
            result = await _runner.RunAsync("nvidia-smi", "--query-gpu=name,driver_version,compute_cap --format=csv,noheader", AppContext.BaseDirectory, Timeout, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is Win32Exception or IOException)
        {
            // Without nvidia-smi on PATH there is no NVIDIA driver, so no adapter it can serve.
            _logger.LogInformation(ex, "nvidia-smi could not be started");
            return Create(string.Empty, string.Empty, GpuRoute.Unsupported, hags, NoAdapter);
        }

        var output = result.StandardOutput.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (result.TimedOut || result.ExitCode != 0 || output.Length == 0)
        {
            var message = result.TimedOut ? "nvidia-smi timed out." : output.FirstOrDefault() ?? result.StandardError.Trim();
            _logger.LogWarning("nvidia-smi failed exit={Exit} message={Message}", result.ExitCode, message);
            return result.ExitCode == NoDevicesExitCode
                ? Create(string.Empty, string.Empty, GpuRoute.Unsupported, hags, NoAdapter)
                : Create(string.Empty, string.Empty, GpuRoute.Unknown, hags, $"nvidia-smi failed ({result.ExitCode}): {message}");
        }

        // GPU 0 is the first line: "name, driver_version, compute_cap".
        var fields = output[0].Split(',', StringSplitOptions.TrimEntries);
        if (fields.Length < 3)
        {
            return Create(string.Empty, string.Empty, GpuRoute.Unknown, hags, $"Unexpected nvidia-smi output: {output[0]}");
        }

        var route = RouteFor(fields[0], fields[2]);
        return Create(fields[0], fields[1], route, hags, route == GpuRoute.Unknown ? $"Compute capability '{fields[2]}' is not recognized." : null);
    }

    /// <summary>
    /// Route names are CUDA SM versions: 8.6 is RTX 30, 7.5 is RTX 20 unless the name says GTX 16
    /// or MX (no tensor cores), 8.9 and 12.x (RTX 40/50) have frame generation of their own, and
    /// anything before 7.0 has no tensor cores.
    /// </summary>
    private static GpuRoute RouteFor(string name, string computeCapability)
    {
        if (!Version.TryParse(computeCapability, out var capability))
        {
            return GpuRoute.Unknown;
        }

        return (capability.Major, capability.Minor) switch
        {
            (8, 6) => GpuRoute.Sm86,
            (7, 5) when name.Contains("GTX 16", StringComparison.OrdinalIgnoreCase) => GpuRoute.Gtx16,
            (7, 5) when name.Contains(" MX", StringComparison.OrdinalIgnoreCase) => GpuRoute.NoTensorCore,
            (7, 5) => GpuRoute.Sm75,
            (8, 9) or (12, _) => GpuRoute.NotNeeded,
            ( < 7, _) => GpuRoute.NoTensorCore,
            _ => GpuRoute.Unknown,
        };
    }

    private static GpuInfo Create(string name, string driverVersion, GpuRoute route, bool? hags, string? diagnostic)
    {
        return new GpuInfo(name, driverVersion, route, hags,
            GpuCompatibility.EvaluateFrameGeneration(route, driverVersion),
            GpuCompatibility.EvaluateSmoothMotion(route, driverVersion),
            diagnostic);
    }

    /// <summary>
    /// HwSchMode 2 is on and 1 is off; anything else, or no registry, is unknown.
    /// </summary>
    private static bool? ReadHardwareScheduling()
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\GraphicsDrivers");
            return key?.GetValue("HwSchMode") switch
            {
                2 => true,
                1 => false,
                _ => null,
            };
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return null;
        }
    }
}
