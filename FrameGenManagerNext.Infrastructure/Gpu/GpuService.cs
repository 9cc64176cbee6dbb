using FrameGenManagerNext.Core.Features.Gpu;
using FrameGenManagerNext.Domain.Gpu;
using Microsoft.Extensions.Logging;

namespace FrameGenManagerNext.Infrastructure.Gpu;

/// <summary>
/// App-facing GPU lookup over the probe. The Smooth Motion page asks once per game, so an answer is
/// kept for a short while and concurrent callers share one probe run; a probe that throws gives an
/// Unknown GpuInfo.
/// </summary>
public sealed class GpuService : IGpuService
{
    private static readonly TimeSpan CacheLifetime = TimeSpan.FromSeconds(30);

    private readonly IGpuProbe _probe;
    private readonly ILogger<GpuService> _logger;
    private readonly SemaphoreSlim _lock = new(1, 1);
    private GpuInfo? _cached;
    private DateTime _cachedAtUtc;

    public GpuService(IGpuProbe probe, ILogger<GpuService> logger)
    {
        _probe = probe;
        _logger = logger;
    }

    public async Task<GpuInfo> GetAsync(CancellationToken cancellationToken)
    {
        await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_cached is not null && DateTime.UtcNow - _cachedAtUtc < CacheLifetime)
            {
                return _cached;
            }

            try
            {
                _cached = await _probe.GetAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "GPU probe failed");
                _cached = new GpuInfo(string.Empty, string.Empty, GpuRoute.Unknown, null, GpuFeatureGate.Unknown, GpuFeatureGate.Unknown, ex.Message);
            }

            _cachedAtUtc = DateTime.UtcNow;
            return _cached;
        }
        finally
        {
            _lock.Release();
        }
    }
}
