using FrameGenManagerNext.Core.Features.SmoothMotion;
using FrameGenManagerNext.Domain.Deployment;
using FrameGenManagerNext.Domain.Gpu;
using FrameGenManagerNext.Domain.Library;

namespace FrameGenManagerNext.App.Web;

/// <summary>
/// The Smooth Motion page: smoothMotion.list, smoothMotion.inspect (one game again after a change),
/// smoothMotion.enable and smoothMotion.restore (progress) and smoothMotion.disable.
/// </summary>
public sealed partial class AppWebBridge
{
    /// <summary>
    /// The driver state of a game whose executable is not known; the driver is not asked for it.
    /// </summary>
    private static readonly SmoothMotionSettingState NoExeSetting = new(null, string.Empty, false, "The render executable is not known.");

    partial void AddSmoothMotionHandlers()
    {
        _handlers["smoothMotion.list"] = ListSmoothMotionAsync;
        _handlers["smoothMotion.inspect"] = async call =>
        {
            var game = await FindPageGameAsync(call.Args<PageGameArgs>().Id, call.Token);
            return await SmoothMotionRowAsync(game, (await ReadSmoothMotionStatesAsync([game], call.Token))[0], call.Token);
        };
        _handlers["smoothMotion.enable"] = async call =>
        {
            var game = await FindPageGameAsync(call.Args<PageGameArgs>().Id, call.Token);
            return ResultOrError(await _smoothMotion.EnableAsync(game.Name, game.TargetDirectory, game.RenderExePath, call.Progress<DeploymentProgress>(), call.Token));
        };
        _handlers["smoothMotion.disable"] = async call =>
        {
            var game = await FindPageGameAsync(call.Args<PageGameArgs>().Id, call.Token);
            return ResultOrError(await _smoothMotion.DisableAsync(game.Name, game.TargetDirectory, game.RenderExePath, call.Token));
        };
        _handlers["smoothMotion.restore"] = async call =>
        {
            var game = await FindPageGameAsync(call.Args<PageGameArgs>().Id, call.Token);
            return ResultOrError(await _smoothMotion.RestoreAsync(game.Name, game.TargetDirectory, game.RenderExePath, call.Progress<DeploymentProgress>(), call.Token));
        };
    }

    /// <summary>
    /// The GPU with its gate, then every visible game: the driver states are read in one batch and
    /// handed to each inspection, whose failure is shown in the game's row.
    /// </summary>
    private async Task<object?> ListSmoothMotionAsync(BridgeCall call)
    {
        var gpu = await _gpu.GetAsync(call.Token);
        var games = (await _library.LoadAsync(call.Token)).EnumerateVisibleGames().ToList();
        var states = await ReadSmoothMotionStatesAsync(games, call.Token);
        var rows = new List<object>(games.Count);
        for (var i = 0; i < games.Count; i++)
        {
            rows.Add(await SmoothMotionRowAsync(games[i], states[i], call.Token));
        }
        return new { gpu, minimumDriver = GpuCompatibility.MinimumSmoothMotionDriver.ToString(), games = rows };
    }

    private async Task<List<SmoothMotionSettingState>> ReadSmoothMotionStatesAsync(IReadOnlyList<GameEntry> games, CancellationToken cancellationToken)
    {
        static bool HasExe(GameEntry game) => !string.IsNullOrWhiteSpace(game.RenderExePath);
        var read = await _nvapi.GetStatesAsync(games.Where(HasExe).Select(game => game.RenderExePath!).ToList(), cancellationToken);
        var next = 0;
        return games.Select(game => HasExe(game) ? read[next++] : NoExeSetting).ToList();
    }

    private async Task<object> SmoothMotionRowAsync(GameEntry game, SmoothMotionSettingState setting, CancellationToken cancellationToken)
    {
        var inspection = await _smoothMotion.InspectAsync(game.Name, game.TargetDirectory, game.RenderExePath, cancellationToken, setting);
        return new
        {
            game.Id,
            game.Name,
            game.TargetDirectory,
            exe = game.RenderExePath,
            setting,
            inspection = inspection.GetValueOrDefault(null),
            error = inspection.Error
        };
    }

    /// <summary>
    /// A visible game of the library by its id; the pages send only the id.
    /// </summary>
    private async Task<GameEntry> FindPageGameAsync(string id, CancellationToken cancellationToken) =>
        (await _library.LoadAsync(cancellationToken)).EnumerateVisibleGames()
            .FirstOrDefault(game => string.Equals(game.Id, id, StringComparison.OrdinalIgnoreCase))
        ?? throw new KeyNotFoundException($"game={id}");

    /// <summary>
    /// A game of the Smooth Motion or DLSS5 page; the DLSS5 page adds the API and proxy module the
    /// user chose (null: auto).
    /// </summary>
    private sealed record PageGameArgs(string Id, GraphicsApi? Api = null, string? Module = null);
}
