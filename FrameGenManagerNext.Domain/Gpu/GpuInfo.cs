/*
 * Immutable record carrying a GPU's name, driver text, route, scheduling flag and feature gates.
 */
namespace FrameGenManagerNext.Domain.Gpu;

public sealed record GpuInfo(
    string Name,
    string DriverVersion,
    GpuRoute Route,
    bool? HardwareAcceleratedGpuScheduling,
    GpuFeatureGate FrameGeneration,
    GpuFeatureGate SmoothMotion,
    string? Diagnostic = null);
