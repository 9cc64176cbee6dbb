/*
 * Frame generation deployment for a target directory. Inspect and deploy take FrameGenOptions,
 * while restore and clean need only the directory.
 */
using FrameGenManagerNext.Domain.Deployment;
using FrameGenManagerNext.Domain.Results;

namespace FrameGenManagerNext.Core.Features.Framegen;

public interface IFrameGenDeploymentService
{
    Task<Result<DeploymentInspection>> InspectAsync(string targetDirectory, FrameGenOptions options, CancellationToken cancellationToken);
    /// <summary>
    /// Here the progress sink is required, unlike the nullable progress of IDeploymentEngine.
    /// </summary>
    Task<Result<DeploymentReport>> DeployAsync(string targetDirectory, FrameGenOptions options, IProgress<DeploymentProgress> progress, CancellationToken cancellationToken);
    /// <summary>
    /// force defaults to false when omitted.
    /// </summary>
    Task<Result<RestoreReport>> RestoreAsync(string targetDirectory, IProgress<DeploymentProgress> progress, CancellationToken cancellationToken, bool force = false);
    Task<Result<RestoreReport>> CleanAsync(string targetDirectory, IProgress<DeploymentProgress> progress, CancellationToken cancellationToken);
}
