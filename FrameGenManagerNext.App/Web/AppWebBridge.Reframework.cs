using FrameGenManagerNext.Domain.Deployment;
using FrameGenManagerNext.Domain.Errors;
using FrameGenManagerNext.Domain.Library;
using FrameGenManagerNext.Domain.Results;

namespace FrameGenManagerNext.App.Web;

/// <summary>
/// REFramework for RE Engine games, installed ahead of DLSS5.
/// </summary>
public sealed partial class AppWebBridge
{
    /// <summary>
    /// Installs REFramework into the game's target folder first when its engine is RE Engine and the
    /// settings allow it. A skip never stops the main install: it comes back as the text key the page
    /// shows (Dlss5.ReframeworkSkipped or Dlss5.Dinput8Occupied); null when nothing was to be said.
    /// Any other failure is returned, and the caller stops before its own install.
    /// </summary>
    private async Task<Result<string?>> InstallReframeworkFirstAsync(GameEntry game, IProgress<DeploymentProgress>? progress, CancellationToken cancellationToken)
    {
        if (game.Engine != GameEngine.ReEngine || !_settings.Load().AutoInstallReframework)
        {
            return Result<string?>.Ok(null);
        }
        var result = await _reframework.InstallAsync(game.TargetDirectory, progress!, cancellationToken);
        return result.Error?.Code switch
        {
            null => Result<string?>.Ok(null),
            ErrorCode.AlreadyExists => Result<string?>.Ok("Dlss5.ReframeworkSkipped"),
            ErrorCode.Conflict => Result<string?>.Ok("Dlss5.Dinput8Occupied"),
            _ => Result<string?>.Fail(result.Error)
        };
    }
}
