using System.Text.Json;
using System.Windows;
using FrameGenManagerNext.App.Localization;
using FrameGenManagerNext.Core.Features.Dlss5;
using FrameGenManagerNext.Core.Features.Framegen;
using FrameGenManagerNext.Core.Features.Library;
using FrameGenManagerNext.Core.Features.Maintenance;
using FrameGenManagerNext.Core.Features.Reframework;
using FrameGenManagerNext.Core.Features.SmoothMotion;
using FrameGenManagerNext.Domain.Deployment;
using FrameGenManagerNext.Domain.Errors;
using FrameGenManagerNext.Domain.Library;
using FrameGenManagerNext.Infrastructure.Deployment;
using Microsoft.Win32;

namespace FrameGenManagerNext.App.Web;

/// <summary>
/// The Frame generation page: library.load, library.scan (progress), library.add, library.remove,
/// library.unremove, library.setTarget, library.openFolder, library.openAssets, library.cover,
/// framegen.catalog, framegen.inspect, framegen.deploy (progress), framegen.restore (progress),
/// framegen.clean (progress); and the asset-update dialog: assets.detect, assets.clear (progress).
/// </summary>
public sealed partial class AppWebBridge
{
    /// <summary>
    /// The families whose deployments can hold a proxy slot, with the text key naming each.
    /// </summary>
    private static readonly (string FamilyId, string Key)[] FrameGenProxyOwners =
    [
        (FrameGenDeploymentService.FamilyId, "Proxy.Owner.FrameGen"),
        (Dlss5DeploymentService.FamilyId, "Proxy.Owner.Dlss5"),
        (ReframeworkDeploymentService.FamilyId, "Proxy.Owner.Reframework")
    ];

    /// <summary>
    /// The last report assets.detect returned; assets.clear works from it.
    /// </summary>
    private AssetUpdateReport? _assetReport;

    partial void AddLibraryHandlers()
    {
        // Every library call answers with the same LibraryView shape, so the page redraws from any
        // of them.
        _handlers["library.load"] = async call => LibraryView(await _library.LoadAsync(call.Token));
        _handlers["library.scan"] = async call =>
        {
            var scan = await _library.ScanAsync(call.Progress<GameScanProgress>(), call.Token);
            return new { library = LibraryView(scan.Library), scan.Warnings };
        };
        // A cancelled file dialog answers null and leaves the library unchanged; library.setTarget
        // below does the same.
        _handlers["library.add"] = async call =>
            PickGameExe("Library.Dialog.AddTitle") is { } exe ? LibraryView(await _library.AddManualAsync(exe, call.Token)) : null;
        _handlers["library.remove"] = async call => LibraryView(await _library.RemoveAsync(call.Args<LibraryGameArgs>().Id, call.Token));
        _handlers["library.unremove"] = async call =>
            LibraryView(await _library.SetIgnoredAsync(call.Args<LibraryGameArgs>().Id, false, call.Token));
        _handlers["library.setTarget"] = async call =>
            PickGameExe("Deploy.SelectExe") is { } exe ? LibraryView(await _library.SetTargetAsync(call.Args<LibraryGameArgs>().Id, exe, call.Token)) : null;
        _handlers["library.openFolder"] = call =>
        {
            var path = call.Args<LibraryPathArgs>().Path;
            // A folder that no longer exists gives FileNotFound with the path as the detail, and
            // no shell window opens.
            return Directory.Exists(path) ? OpenShell(path) : Done(new AppError(ErrorCode.FileNotFound, path));
        };
        _handlers["library.openAssets"] = _ => OpenShell(_environment.PacksDirectory);
        _handlers["library.cover"] = LoadCoverAsync;
        _handlers["framegen.catalog"] = _ => Done(new
        {
            FrameGenOptionCatalog.ProxySlots,
            FrameGenOptionCatalog.OptimizedLevels,
            FrameGenOptionCatalog.FrameMultipliers,
            FrameGenOptionCatalog.Presets,
            FrameGenOptionCatalog.Engines,
            FrameGenOptionCatalog.SuperResolutionModes,
            FrameGenOptionCatalog.XeSsFlowResolutions,
            FrameGenOptionCatalog.XeSsHudlessValues
        });
        _handlers["framegen.inspect"] = InspectFrameGenAsync;
        _handlers["framegen.deploy"] = DeployFrameGenAsync;
        _handlers["framegen.restore"] = async call =>
        {
            var args = call.Args<LibraryGameArgs>();
            var game = await FindLibraryGameAsync(args.Id, call.Token);
            // Force comes from the page and defaults to false. Only restore reads it.
            var result = await _frameGen.RestoreAsync(game.TargetDirectory, call.Progress<DeploymentProgress>(), call.Token, args.Force);
            return result.TryGetValue(out var report) ? report : result.Error;
        };
        _handlers["framegen.clean"] = async call =>
        {
            var game = await FindLibraryGameAsync(call.Args<LibraryGameArgs>().Id, call.Token);
            var result = await _frameGen.CleanAsync(game.TargetDirectory, call.Progress<DeploymentProgress>(), call.Token);
            return result.TryGetValue(out var report) ? report : result.Error;
        };
        _handlers["assets.detect"] = async call =>
        {
            var report = await _assets.DetectAsync(call.Token);
            // This stored snapshot is what assets.clear works through, even if the library has
            // changed since.
            _assetReport = report;
            return new
            {
                report.GameCount,
                frameGen = report.CountFor(AssetFamily.FrameGen),
                smoothMotion = report.CountFor(AssetFamily.SmoothMotion),
                dlss5 = report.CountFor(AssetFamily.Dlss5)
            };
        };
        // Without a prior assets.clear's detect step this gives InvalidArgument. The report is not
        // reset after clearing, so a second clear runs the same items again.
        _handlers["assets.clear"] = async call => _assetReport is { } report
            ? await _assets.ClearAsync(report, call.Progress<AssetMaintenanceProgress>(), call.Token)
            : new AppError(ErrorCode.InvalidArgument, "Detect asset updates first.");
    }

    /// <summary>
    /// The visible and the removed games, with the settings the page reads at start.
    /// </summary>
    private object LibraryView(GameLibrary library)
    {
        // Settings are read on every call, so a changed ShowCovers or AutoScanOnStartup shows up
        // on the next library reply.
        var settings = _settings.Load();
        return new
        {
            games = library.EnumerateVisibleGames().ToList(),
            removed = library.EnumerateRemovedGames().ToList(),
            settings.ShowCovers,
            autoScan = settings.AutoScanOnStartup
        };
    }

    /// <summary>
    /// Only visible games are searched, so a removed game's id throws KeyNotFoundException just
    /// like an unknown one.
    /// </summary>
    private async Task<GameEntry> FindLibraryGameAsync(string id, CancellationToken cancellationToken) =>
        (await _library.LoadAsync(cancellationToken)).EnumerateVisibleGames().FirstOrDefault(game => game.Id == id)
        ?? throw new KeyNotFoundException($"game={id}");

    /// <summary>
    /// The dialog runs on the UI thread and is owned by the main window.
    /// </summary>
    private string? PickGameExe(string titleKey) => OnUi(() =>
    {
        var dialog = new OpenFileDialog
        {
            Title = Localize.Translate(titleKey),
            Filter = Localize.Translate("Library.Dialog.ExeFilter")
        };
        return dialog.ShowDialog(Application.Current.MainWindow) == true ? dialog.FileName : null;
    });

    /// <summary>
    /// Only when the settings show covers. The cover goes as a data: URI, since the file may lie outside the folder the page can reach.
    /// </summary>
    private async Task<object?> LoadCoverAsync(BridgeCall call)
    {
        // With covers off, this returns before the library is loaded or any file is read.
        if (!_settings.Load().ShowCovers)
        {
            return null;
        }
        var game = await FindLibraryGameAsync(call.Args<LibraryGameArgs>().Id, call.Token);
        if (await _covers.GetCoverPathAsync(game, call.Token) is not { } path)
        {
            return null;
        }
        // Any extension other than .png, including .jpg, is labelled image/jpeg.
        var type = Path.GetExtension(path).Equals(".png", StringComparison.OrdinalIgnoreCase) ? "image/png" : "image/jpeg";
        return $"data:{type};base64,{Convert.ToBase64String(await File.ReadAllBytesAsync(path, call.Token))}";
    }

    /// <summary>
    /// The state under the options of the last deploy, which also fill the dialog; the old tool's
    /// files still present; whether Smooth Motion is on; and which proxy slots hold a file, by whom.
    /// </summary>
    private async Task<object?> InspectFrameGenAsync(BridgeCall call)
    {
        var game = await FindLibraryGameAsync(call.Args<LibraryGameArgs>().Id, call.Token);
        var target = game.TargetDirectory;
        // With no saved options the dialog starts from defaults. Saved options are round-tripped
        // through JSON into FrameGenOptions.
        var saved = await _engine.LoadOptionsAsync(FrameGenDeploymentService.FamilyId, target, call.Token);
        var options = saved is null
            ? FrameGenOptions.Default
            : JsonSerializer.SerializeToElement(saved, JsonOptions).Deserialize<FrameGenOptions>(JsonOptions)!;
        var inspection = await _frameGen.InspectAsync(target, options, call.Token);
        if (!inspection.TryGetValue(out var state))
        {
            return inspection.Error;
        }
        var legacy = await _legacy.FindAsync(target, call.Token);
        // Smooth Motion counts as on when its manifest is active or the driver state for the
        // render executable is Enabled. A null Enabled, or an unknown render executable, counts as
        // off.
        var smoothMotionOn = IsActiveManifest(await _engine.LoadManifestAsync(SmoothMotionDeploymentService.FamilyId, target, call.Token))
            || (game.RenderExePath is { } exe && (await _nvapi.GetStateAsync(exe, call.Token)).Enabled == true);
        var owners = new List<(string Key, DeploymentManifest Manifest)>();
        // When more than one active manifest lists the same slot, the order of FrameGenProxyOwners
        // decides which owner is named.
        foreach (var (familyId, key) in FrameGenProxyOwners)
        {
            if (await _engine.LoadManifestAsync(familyId, target, call.Token) is { } manifest && IsActiveManifest(manifest))
            {
                owners.Add((key, manifest));
            }
        }
        return new
        {
            state = state!.State,
            options,
            smoothMotionOn,
            legacyFiles = (legacy?.Files ?? []).Select(file => file.RelativePath)
                .Where(path => File.Exists(Path.Combine(target, path))).ToList(),
            slots = FrameGenOptionCatalog.ProxySlots.Select(slot => new
            {
                name = slot,
                owner = File.Exists(Path.Combine(target, slot))
                    ? owners.FirstOrDefault(owner => owner.Manifest.Files.Any(file =>
                        string.Equals(file.RelativePath, slot, StringComparison.OrdinalIgnoreCase))).Key ?? "Proxy.Owner.Other"
                    : null
            }).ToList()
        };
    }

    private async Task<object?> DeployFrameGenAsync(BridgeCall call)
    {
        var args = call.Args<FrameGenDeployArgs>();
        var game = await FindLibraryGameAsync(args.Id, call.Token);
        var result = await _frameGen.DeployAsync(game.TargetDirectory, args.Options, call.Progress<DeploymentProgress>(), call.Token);
        return result.TryGetValue(out var report) ? report : result.Error;
    }

    /// <summary>
    /// This follows the same rule as the engine: restored or rolled-back manifests record nothing.
    /// </summary>
    private static bool IsActiveManifest(DeploymentManifest? manifest) =>
        manifest is not null && manifest.State is not (DeploymentManifestState.Restored or DeploymentManifestState.RolledBack);

    private sealed record LibraryGameArgs(string Id, bool Force = false);

    private sealed record LibraryPathArgs(string Path);

    private sealed record FrameGenDeployArgs(string Id, FrameGenOptions Options);
}
