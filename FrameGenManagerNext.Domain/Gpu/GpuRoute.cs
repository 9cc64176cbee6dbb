/*
 * Three related enums: a GPU route, a feature-gate verdict and a spoof restore target, each
 * defaulting to its first member.
 */
namespace FrameGenManagerNext.Domain.Gpu;

public enum GpuRoute
{
    Unknown,
    Sm86,
    Sm75,
    Gtx16,
    NoTensorCore,
    NotNeeded,
    Unsupported
}

public enum GpuFeatureGate
{
    Unknown,
    Supported,
    DriverTooOld,
    GpuNotSupported,
    GpuNotNeeded
}

public enum GpuSpoofRestoreTarget
{
    DriverName,
    OriginalValue
}
