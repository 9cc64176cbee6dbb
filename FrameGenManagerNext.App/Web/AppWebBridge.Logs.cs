using System.Windows;
using FrameGenManagerNext.App.Localization;
using Microsoft.Win32;

namespace FrameGenManagerNext.App.Web;

/// <summary>
/// The Logs page: logs.tail, logs.openFolder and logs.export.
/// </summary>
public sealed partial class AppWebBridge
{
    private const int LogTailLines = 500;

    private void AddLogsHandlers()
    {
        _handlers["logs.tail"] = async call => new { text = await _diagnostics.GetLogTailAsync(LogTailLines, call.Token) };
        _handlers["logs.openFolder"] = _ => OpenShell(_diagnostics.LogsDirectory);
        _handlers["logs.export"] = ExportDiagnosticsAsync;
    }

    /// <summary>
    /// The package is written first; the dialog only chooses where a copy goes, so closing it
    /// leaves the package where the service wrote it.
    /// </summary>
    private async Task<object?> ExportDiagnosticsAsync(BridgeCall call)
    {
        var package = await _diagnostics.ExportAsync(call.Token);
        var target = OnUi(() =>
        {
            var dialog = new SaveFileDialog
            {
                Title = Localize.Translate("Logs.ExportDialogTitle"),
                FileName = Path.GetFileName(package),
                Filter = "Zip (*.zip)|*.zip"
            };
            return dialog.ShowDialog(Application.Current.MainWindow) == true ? dialog.FileName : null;
        });
        if (target is null)
        {
            return new { path = package };
        }
        File.Copy(package, target, overwrite: true);
        return new { path = target };
    }
}
