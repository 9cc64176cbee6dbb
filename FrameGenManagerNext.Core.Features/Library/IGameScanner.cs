/*
 * Each scanner names its LauncherKind and returns a list of game candidates, the input type that
 * IGameProbe.ProbeAsync takes.
 */
using FrameGenManagerNext.Domain.Library;

namespace FrameGenManagerNext.Core.Features.Library;

public interface IGameScanner
{
    LauncherKind Launcher { get; }
    Task<IReadOnlyList<GameCandidate>> ScanAsync(CancellationToken cancellationToken);
}
