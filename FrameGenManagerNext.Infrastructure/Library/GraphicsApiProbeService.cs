using FrameGenManagerNext.Core.Features.Dlss5;
using FrameGenManagerNext.Domain.Library;

namespace FrameGenManagerNext.Infrastructure.Library;

// Thin Infrastructure adapter exposing the (static) GameProbe PE sniffer to Core.Features.Dlss5,
// which reaches Infrastructure only through its own interface (layering rule). Safe to call on
// any thread: the probe is a read-only PE scan.
public sealed class GraphicsApiProbeService : IGraphicsApiProbe
{
    /// <summary>
    /// Runs the synchronous file scan on the thread pool. Cancellation only applies before the work
    /// starts.
    /// </summary>
    public Task<GraphicsApi> DetectAsync(string exePath, CancellationToken cancellationToken) =>
        Task.Run(() => GameProbe.DetectApi(exePath), cancellationToken);
}
