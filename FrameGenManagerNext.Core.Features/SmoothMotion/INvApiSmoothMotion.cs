/*
 * Reads the smooth motion setting state for one exe path, which may be null, or for a list of
 * paths. It also sets or restores that setting for a game, a target directory and an optional exe
 * path, returning a change result.
 */
namespace FrameGenManagerNext.Core.Features.SmoothMotion;

public interface INvApiSmoothMotion
{
    Task<SmoothMotionSettingState> GetStateAsync(string? exePath, CancellationToken cancellationToken);
    Task<IReadOnlyList<SmoothMotionSettingState>> GetStatesAsync(IReadOnlyList<string> exePaths, CancellationToken cancellationToken);
    Task<SmoothMotionChangeResult> SetAsync(string game, string targetDirectory, string? exePath, bool enabled, CancellationToken cancellationToken);
    Task<SmoothMotionChangeResult> RestoreAsync(string game, string targetDirectory, string? exePath, CancellationToken cancellationToken);
}
