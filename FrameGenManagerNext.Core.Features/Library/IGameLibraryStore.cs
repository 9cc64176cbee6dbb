/*
 * Persistence pair for the game library: load returns a GameLibrary and save writes one back.
 */
using FrameGenManagerNext.Domain.Library;

namespace FrameGenManagerNext.Core.Features.Library;

public interface IGameLibraryStore
{
    Task<GameLibrary> LoadAsync(CancellationToken cancellationToken);
    Task SaveAsync(GameLibrary library, CancellationToken cancellationToken);
}
