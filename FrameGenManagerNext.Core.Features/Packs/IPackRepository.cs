/*
 * Finds a pack's location by its id, or returns null.
 */
namespace FrameGenManagerNext.Core.Features.Packs;

public interface IPackRepository
{
    Task<PackLocation?> FindAsync(string packId, CancellationToken cancellationToken);
}
