using FrameGenManagerNext.App.Localization;
using FrameGenManagerNext.Domain.Errors;
using FrameGenManagerNext.Domain.Settings;

namespace FrameGenManagerNext.App.Web;

/// <summary>
/// The Settings page: settings.load, settings.save, settings.openFolder and system.openHags.
/// </summary>
public sealed partial class AppWebBridge
{
    private void AddSettingsHandlers()
    {
        _handlers["settings.load"] = _ => Done(new
        {
            settings = _settings.Load(),
            portable = _environment.IsPortable,
            folders = new
            {
                data = _environment.DataRoot,
                packs = _environment.PacksDirectory,
                backups = _environment.BackupsDirectory,
                config = _environment.ConfigDirectory,
                logs = _environment.LogsDirectory
            }
        });
        _handlers["settings.save"] = SaveSettingsAsync;
        // An unknown folder name gives InvalidArgument with the name in the detail; no folder is
        // opened.
        _handlers["settings.openFolder"] = call => call.Args<FolderArgs>().Folder switch
        {
            "data" => OpenShell(_environment.DataRoot),
            "packs" => OpenShell(_environment.PacksDirectory),
            "backups" => OpenShell(_environment.BackupsDirectory),
            "config" => OpenShell(_environment.ConfigDirectory),
            "logs" => OpenShell(_environment.LogsDirectory),
            var other => Done(new AppError(ErrorCode.InvalidArgument, $"folder={other}"))
        };
        // This opens the Windows Settings page through the shell URI; no setting is changed here.
        _handlers["system.openHags"] = _ => OpenShell("ms-settings:display-advancedgraphics");
    }

    /// <summary>
    /// Saves the page's fields over the stored settings, so fields other pages keep (the overlay
    /// key) are not lost, then applies the language, which re-sends the texts, and the theme.
    /// </summary>
    private async Task<object?> SaveSettingsAsync(BridgeCall call)
    {
        var form = call.Args<SettingsForm>();
        // The form's fields are laid over freshly loaded settings, so every field the form lacks
        // keeps its stored value.
        var result = await _settings.SaveAsync(
            _settings.Load() with
            {
                Language = form.Language,
                Theme = form.Theme,
                ShowCovers = form.ShowCovers,
                AutoScanOnStartup = form.AutoScanOnStartup,
                AutoInstallReframework = form.AutoInstallReframework
            },
            call.Token);
        // A failed save applies neither the language nor the theme, so the UI never shows settings
        // that were not stored.
        if (!result.TryGetValue(out var saved) || saved is null)
        {
            return result.Error;
        }
        // Language and theme change UI state, so both are applied on the UI thread. The saved
        // settings become the reply.
        return OnUi(() =>
        {
            LocalizationService.Current.SetLanguage(saved.Language);
            ApplyTheme(saved.Theme);
            return saved;
        });
    }

    private sealed record FolderArgs(string Folder);

    private sealed record SettingsForm(
        AppLanguage Language,
        AppTheme Theme,
        bool ShowCovers,
        bool AutoScanOnStartup,
        bool AutoInstallReframework);
}
