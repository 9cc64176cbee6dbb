using FrameGenManagerNext.Core.Features.Dlss5;
using FrameGenManagerNext.Domain.Deployment;
using FrameGenManagerNext.Domain.Library;

namespace FrameGenManagerNext.App.Web;

/// <summary>
/// The DLSS5 / ReShade page: dlss5.list, dlss5.inspect, dlss5.install, dlss5.restore and
/// dlss5.uninstall (progress; uninstall also cleans legacy files) and dlss5.setOverlayKey.
/// </summary>
public sealed partial class AppWebBridge
{
    /// <summary>
    /// For each API the page can choose: the module auto picks for a detected API, the module an
    /// explicit choice installs, and the modules that may be chosen with it.
    /// </summary>
    private static readonly object[] Dlss5Apis = Enum.GetValues<GraphicsApi>()
        .Where(api => api != GraphicsApi.Unknown)
        .Select(api => (object)new
        {
            api,
            auto = Dlss5ProxyCatalog.AutoModule(api),
            exact = Dlss5ProxyCatalog.ExplicitModule(api),
            modules = Dlss5ProxyCatalog.Modules.Where(module => Dlss5ProxyCatalog.IsCompatible(api, module)).ToArray()
        })
        .ToArray();

    partial void AddDlss5Handlers()
    {
        _handlers["dlss5.list"] = ListDlss5Async;
        _handlers["dlss5.inspect"] = async call =>
        {
            var args = call.Args<PageGameArgs>();
            return await Dlss5RowAsync(await FindPageGameAsync(args.Id, call.Token), args.Api, call.Token);
        };
        _handlers["dlss5.install"] = InstallDlss5Async;
        _handlers["dlss5.restore"] = async call =>
        {
            var game = await FindPageGameAsync(call.Args<PageGameArgs>().Id, call.Token);
            return ResultOrError(await _dlss5.RestoreAsync(game.TargetDirectory, call.Progress<DeploymentProgress>(), call.Token));
        };
        _handlers["dlss5.uninstall"] = async call =>
        {
            var game = await FindPageGameAsync(call.Args<PageGameArgs>().Id, call.Token);
            return ResultOrError(await _dlss5.UninstallAsync(game.TargetDirectory, game.RenderExePath ?? string.Empty, call.Progress<DeploymentProgress>(), call.Token));
        };
        _handlers["dlss5.setOverlayKey"] = SetOverlayKeyAsync;
    }

    private async Task<object?> ListDlss5Async(BridgeCall call)
    {
        var gpu = await _gpu.GetAsync(call.Token);
        var rows = new List<object>();
        foreach (var game in (await _library.LoadAsync(call.Token)).EnumerateVisibleGames())
        {
            rows.Add(await Dlss5RowAsync(game, null, call.Token));
        }
        return new { gpu.Route, overlayKey = _settings.Load().ReShadeOverlayKey, apis = Dlss5Apis, games = rows };
    }

    /// <summary>
    /// A game without a known executable has no API to detect and is only listed.
    /// </summary>
    private async Task<object> Dlss5RowAsync(GameEntry game, GraphicsApi? chosenApi, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(game.RenderExePath))
        {
            return new { game.Id, game.Name, game.TargetDirectory };
        }
        var detected = await _apiProbe.DetectAsync(game.RenderExePath, cancellationToken);
        var inspection = await _dlss5.InspectAsync(game.TargetDirectory, game.RenderExePath, cancellationToken, chosenApi ?? detected);
        return new
        {
            game.Id,
            game.Name,
            game.TargetDirectory,
            exe = game.RenderExePath,
            detectedApi = detected,
            inspection = inspection.GetValueOrDefault(null),
            error = inspection.Error
        };
    }

    /// <summary>
    /// REFramework goes in first for RE Engine games: its skip notes come back with the report, its
    /// failure stops the install. The saved overlay key is written with the install.
    /// </summary>
    private async Task<object?> InstallDlss5Async(BridgeCall call)
    {
        var args = call.Args<PageGameArgs>();
        var game = await FindPageGameAsync(args.Id, call.Token);
        var progress = call.Progress<DeploymentProgress>();
        var first = await InstallReframeworkFirstAsync(game, progress, call.Token);
        if (!first.TryGetValue(out var note))
        {
            return first.Error;
        }
        var options = new Dlss5InstallOptions(args.Api, args.Module, _settings.Load().ReShadeOverlayKey);
        var result = await _dlss5.InstallAsync(game.TargetDirectory, game.RenderExePath ?? string.Empty, progress, call.Token, options);
        return result.TryGetValue(out var report) ? new { report, note } : result.Error;
    }

    /// <summary>
    /// Saves the key, then writes it to every game whose DLSS5 files are deployed. A game that
    /// fails is listed and does not stop the others.
    /// </summary>
    private async Task<object?> SetOverlayKeyAsync(BridgeCall call)
    {
        var key = call.Args<OverlayKeyArgs>().Key;
        var saved = await _settings.SaveAsync(_settings.Load() with { ReShadeOverlayKey = key }, call.Token);
        if (saved.IsFailure)
        {
            return saved.Error;
        }
        var updated = 0;
        var failed = new List<object>();
        foreach (var game in (await _library.LoadAsync(call.Token)).EnumerateVisibleGames())
        {
            if (string.IsNullOrWhiteSpace(game.RenderExePath)
                || !(await _dlss5.InspectAsync(game.TargetDirectory, game.RenderExePath, call.Token)).TryGetValue(out var inspection)
                || inspection!.FileState == DeploymentState.NotDeployed)
            {
                continue;
            }
            var written = await _dlss5.SetOverlayKeyAsync(game.TargetDirectory, key, call.Token);
            if (written.IsFailure)
            {
                failed.Add(new { game.Name, written.Error });
            }
            else
            {
                updated++;
            }
        }
        return new { key, updated, failed };
    }

    private sealed record OverlayKeyArgs(int Key);
}
