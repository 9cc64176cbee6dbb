/*
 * Inspects the current spoof state, applies a preset chosen by name, or restores to a given
 * target. Apply and restore wrap their report in a Result.
 */
using FrameGenManagerNext.Domain.Gpu;
using FrameGenManagerNext.Domain.Results;

namespace FrameGenManagerNext.Core.Features.Gpu;

public interface IGpuSpoofService
{
    Task<GpuSpoofState> InspectAsync(CancellationToken cancellationToken);
    Task<Result<GpuSpoofOperationReport>> ApplyAsync(string presetName, CancellationToken cancellationToken);
    Task<Result<GpuSpoofOperationReport>> RestoreAsync(GpuSpoofRestoreTarget target, CancellationToken cancellationToken);
}
