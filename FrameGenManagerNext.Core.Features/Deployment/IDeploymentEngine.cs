/*
 * Contract for inspecting, deploying, restoring and cleaning one family's files in a target
 * directory, keyed by family id and directory path. Operations that can fail return a Result
 * wrapper, while the option and manifest loaders return nullable values instead.
 */
using FrameGenManagerNext.Domain.Deployment;
using FrameGenManagerNext.Domain.Results;

namespace FrameGenManagerNext.Core.Features.Deployment;

public interface IDeploymentEngine
{
    Task<Result<DeploymentInspection>> InspectAsync(DeploymentPlan plan, CancellationToken cancellationToken);
    Task<IReadOnlyDictionary<string, string>?> LoadOptionsAsync(string familyId, string targetDirectory, CancellationToken cancellationToken);
    Task<DeploymentManifest?> LoadManifestAsync(string familyId, string targetDirectory, CancellationToken cancellationToken);
    Task<Result<DeploymentReport>> DeployAsync(DeploymentPlan plan, IProgress<DeploymentProgress>? progress, CancellationToken cancellationToken);
    /// <summary>
    /// ownedDirectories defaults to null and force defaults to false, so callers may omit both.
    /// </summary>
    Task<Result<RestoreReport>> RestoreAsync(string familyId, string targetDirectory, IProgress<DeploymentProgress>? progress, CancellationToken cancellationToken, IReadOnlyList<string>? ownedDirectories = null, bool force = false);
    /// <summary>
    /// Unlike RestoreAsync, cleanup requires explicit candidates and owned directories, plus an
    /// optional relative ini path.
    /// </summary>
    Task<Result<RestoreReport>> CleanAsync(string familyId, string targetDirectory, IReadOnlyList<CleanupCandidate> candidates, IReadOnlyList<string> ownedDirectories, string? iniRelativePath, IProgress<DeploymentProgress>? progress, CancellationToken cancellationToken);
    Task<Result> DiscardBackupAsync(string familyId, string targetDirectory, CancellationToken cancellationToken);
}
