/*
 * Library operations that load, scan and edit the game list. Each edit takes a game id or an exe
 * path and returns the resulting GameLibrary.
 */
using FrameGenManagerNext.Domain.Library;

namespace FrameGenManagerNext.Core.Features.Library;

public interface IGameLibraryService
{
    Task<GameLibrary> LoadAsync(CancellationToken cancellationToken);
    /// <summary>
    /// Scan reports through an optional progress sink and yields a GameScanResult rather than the
    /// library itself.
    /// </summary>
    Task<GameScanResult> ScanAsync(IProgress<GameScanProgress>? progress, CancellationToken cancellationToken);
    Task<GameLibrary> AddManualAsync(string exePath, CancellationToken cancellationToken);
    Task<GameLibrary> RemoveAsync(string gameId, CancellationToken cancellationToken);
    Task<GameLibrary> SetIgnoredAsync(string gameId, bool ignored, CancellationToken cancellationToken);
    Task<GameLibrary> SetTargetAsync(string gameId, string exePath, CancellationToken cancellationToken);
}
