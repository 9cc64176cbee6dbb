/*
 * Maps a GPU route plus driver version text to a feature gate for frame generation and for smooth
 * motion. Only the Sm86 and Sm75 routes reach a driver check; other listed routes get fixed gates,
 * and any other route gives Unknown. Driver checks parse the text with TryParseDriverVersion and
 * compare it with a minimum, returning Unknown when parsing fails.
 */
namespace FrameGenManagerNext.Domain.Gpu;

public static class GpuCompatibility
{
    /// <summary>
    /// Checked as Version(580, 0), so 580.88 passes and 579.99 gives DriverTooOld.
    /// </summary>
    public const int MinimumFrameGenerationDriver = 580;
    public static readonly Version MinimumSmoothMotionDriver = new(616, 64);

    public static GpuFeatureGate EvaluateFrameGeneration(GpuRoute route, string? driverVersion)
    {
        return route switch
        {
            GpuRoute.Sm86 or GpuRoute.Sm75 => EvaluateDriver(driverVersion, MinimumFrameGenerationDriver),
            GpuRoute.NotNeeded => GpuFeatureGate.GpuNotNeeded,
            GpuRoute.Gtx16 or GpuRoute.NoTensorCore or GpuRoute.Unsupported => GpuFeatureGate.GpuNotSupported,
            _ => GpuFeatureGate.Unknown,
        };
    }

    public static GpuFeatureGate EvaluateSmoothMotion(GpuRoute route, string? driverVersion)
    {
        return route switch
        {
            GpuRoute.Sm86 or GpuRoute.Sm75 => EvaluateDriverVersion(driverVersion, MinimumSmoothMotionDriver),
            GpuRoute.NotNeeded => GpuFeatureGate.GpuNotNeeded,
            GpuRoute.Gtx16 or GpuRoute.NoTensorCore or GpuRoute.Unsupported => GpuFeatureGate.GpuNotSupported,
            _ => GpuFeatureGate.Unknown,
        };
    }

    public static bool TryParseDriverVersion(string? value, out Version version)
    {
        version = new Version(0, 0);
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        // Only the first space-separated token is parsed, so trailing text is ignored; a bare
        // "580" fails because Version.TryParse needs at least major and minor.
        var normalized = value.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries)[0];
        if (Version.TryParse(normalized, out var parsed))
        {
            version = parsed;
            return true;
        }

        return false;
    }

    private static GpuFeatureGate EvaluateDriver(string? driverVersion, int major, int minor = 0)
    {
        if (!TryParseDriverVersion(driverVersion, out var version))
        {
            return GpuFeatureGate.Unknown;
        }

        return version >= new Version(major, minor)
            ? GpuFeatureGate.Supported
            : GpuFeatureGate.DriverTooOld;
    }

    private static GpuFeatureGate EvaluateDriverVersion(string? driverVersion, Version minimum)
    {
        if (!TryParseDriverVersion(driverVersion, out var version))
        {
            return GpuFeatureGate.Unknown;
        }

        // Comparison goes component by component: 616.63 gives DriverTooOld, while 616.64 or 617.0
        // gives Supported.
        return version >= minimum
            ? GpuFeatureGate.Supported
            : GpuFeatureGate.DriverTooOld;
    }
}
