/*
 * Returns legacy deployment info for a target directory, or null.
 */
namespace FrameGenManagerNext.Core.Features.Framegen;

public interface ILegacyDeploymentReader
{
    Task<LegacyDeploymentInfo?> FindAsync(string targetDirectory, CancellationToken cancellationToken);
}
