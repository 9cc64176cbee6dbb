using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using FrameGenManagerNext.Core.Features.Updates;
using FrameGenManagerNext.Domain;
using FrameGenManagerNext.Domain.Errors;
using FrameGenManagerNext.Domain.Updates;

namespace FrameGenManagerNext.App.Web;

/// <summary>
/// The About page: about.info, about.openData, update.check, update.download (progress),
/// update.install and update.openLink.
/// </summary>
public sealed partial class AppWebBridge
{
    /// <summary>
    /// The last manifest update.check returned; download and the links read it.
    /// </summary>
    private UpdateManifest? _manifest;
    /// <summary>
    /// Set only by a successful update.download and read by update.install; it stays null until
    /// then.
    /// </summary>
    private string? _installerPath;

    private void AddAboutHandlers()
    {
        _handlers["about.info"] = _ => Done(new
        {
            version = AppInfo.Version,
            runtime = RuntimeInformation.FrameworkDescription,
            browser = _browserVersion,
            dataDirectory = _environment.DataRoot,
            portable = _environment.IsPortable
        });
        _handlers["about.openData"] = _ => OpenShell(_environment.DataRoot);
        _handlers["update.check"] = CheckUpdateAsync;
        _handlers["update.download"] = DownloadUpdateAsync;
        _handlers["update.install"] = _ => InstallUpdate();
        _handlers["update.openLink"] = call =>
        {
            // Only "quark" and "baidu" map to a link. Any other name, a check not yet run, or a
            // manifest without that link gives null and so InvalidArgument.
            var url = call.Args<LinkArgs>().Link switch
            {
                "quark" => _manifest?.QuarkUrl,
                "baidu" => _manifest?.BaiduUrl,
                _ => null
            };
            return url is null ? Done(new AppError(ErrorCode.InvalidArgument, "link")) : OpenShell(url);
        };
    }

    private async Task<object?> CheckUpdateAsync(BridgeCall call)
    {
        var result = await _updateFeed.CheckAsync(call.Token);
        // A failed check returns its error and leaves the previously stored manifest in place.
        if (!result.TryGetValue(out var manifest) || manifest is null)
        {
            return result.Error;
        }
        _manifest = manifest;
        return new
        {
            current = AppInfo.Version,
            latest = manifest.Version,
            notes = manifest.Notes,
            available = Version.TryParse(manifest.Version.TrimStart('v', 'V'), out var latest)
                && latest > Version.Parse(AppInfo.Version),
            quark = manifest.QuarkUrl is not null,
            baidu = manifest.BaiduUrl is not null
        };
    }

    private async Task<object?> DownloadUpdateAsync(BridgeCall call)
    {
        if (_manifest is null)
        {
            return new AppError(ErrorCode.InvalidArgument, "Check for updates first.");
        }
        var result = await _updateFeed.DownloadInstallerAsync(_manifest, call.Progress<UpdateDownloadProgress>(), call.Token);
        if (!result.TryGetValue(out var path))
        {
            return result.Error;
        }
        _installerPath = path;
        return new { path };
    }

    /// <summary>
    /// Starts the downloaded installer and closes the program so it can replace the files.
    /// </summary>
    private Task<object?> InstallUpdate()
    {
        if (_installerPath is null)
        {
            return Done(new AppError(ErrorCode.FileNotFound, "No installer was downloaded."));
        }
        // Disposing only releases the process handle; the installer keeps running.
        using (Process.Start(new ProcessStartInfo(_installerPath) { UseShellExecute = true }))
        {
        }
        // This is not awaited: Done returns while the shutdown runs later on the UI thread.
        _ = _dispatcher?.InvokeAsync(() => Application.Current.Shutdown());
        return Done();
    }

    private sealed record LinkArgs(string Link);
}
