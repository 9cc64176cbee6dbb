/*
 * Wraps smooth motion changes in a Result. Inspect, enable, disable and restore each take a game
 * string, a target directory and an optional exe path.
 */
using FrameGenManagerNext.Domain.Deployment;
using FrameGenManagerNext.Domain.Results;

namespace FrameGenManagerNext.Core.Features.SmoothMotion;

public interface ISmoothMotionDeploymentService
{
    /// <summary>
    /// knownSetting is optional and takes the same SmoothMotionSettingState type that
    /// INvApiSmoothMotion returns.
    /// </summary>
    Task<Result<SmoothMotionInspection>> InspectAsync(string game, string targetDirectory, string? exePath, CancellationToken cancellationToken, SmoothMotionSettingState? knownSetting = null);
    Task<Result<SmoothMotionReport>> EnableAsync(string game, string targetDirectory, string? exePath, IProgress<DeploymentProgress>? progress, CancellationToken cancellationToken);
    /// <summary>
    /// Disable takes no progress sink, unlike enable and restore.
    /// </summary>
    Task<Result<SmoothMotionChangeResult>> DisableAsync(string game, string targetDirectory, string? exePath, CancellationToken cancellationToken);
    Task<Result<SmoothMotionRestoreReport>> RestoreAsync(string game, string targetDirectory, string? exePath, IProgress<DeploymentProgress>? progress, CancellationToken cancellationToken);
}
