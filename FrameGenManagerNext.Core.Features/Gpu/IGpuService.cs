/*
 * Has the same shape as IGpuProbe: it returns a GpuInfo asynchronously.
 */
using FrameGenManagerNext.Domain.Gpu;

namespace FrameGenManagerNext.Core.Features.Gpu;

public interface IGpuService
{
    Task<GpuInfo> GetAsync(CancellationToken cancellationToken);
}
