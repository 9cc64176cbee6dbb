/*
 * Entry point that handles the uninstall cleanup switch, sets the interface language from the
 * system, and then starts the WPF application once per user session. A named mutex in the Local
 * namespace decides whether another instance is already running. Any exception that escapes
 * startup is appended to a failure log and reported in a message box.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using FrameGenManagerNext.Infrastructure.Installation;
using FrameGenManagerNext.Infrastructure.Paths;
using WpfApplication = System.Windows.Application;

using FrameGenManagerNext.App.Localization;
namespace FrameGenManagerNext.App;

public static class Program
{
    private const string InstanceMutexName = @"Local\FrameGenManagerNext.App";
    private static Mutex? _instanceMutex;

    [STAThread]
    public static void Main(string[] args)
    {
        // The cleanup switch is matched case-insensitively and runs before localization, the mutex
        // and any window.
        if (args.Any(argument => string.Equals(argument, "--uninstall-cleanup", StringComparison.OrdinalIgnoreCase)))
        {
            UninstallCleanup.Run();
            return;
        }

        // Set before Run so the already-running and failure message boxes are translated;
        // App.OnStartup later applies the language from saved settings.
        LocalizationService.Current.SetLanguage(LocalizationService.DetectSystemLanguage());

        try
        {
            Run();
        }
        catch (Exception exception)
        {
            WriteStartupFailure(exception);
        }
    }

    private static void Run()
    {
        // Kept in a static field so the mutex stays referenced, and therefore owned, until the
        // process exits.
        _instanceMutex = new Mutex(initiallyOwned: false, InstanceMutexName);
        try
        {
            // A zero timeout makes this a non-blocking check: false means another instance owns
            // the mutex.
            if (!_instanceMutex.WaitOne(TimeSpan.Zero))
            {
                MessageBox.Show(
                    Localize.Translate("Startup.AlreadyRunning"),
                    Localize.Translate("Startup.FailedTitle"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }
        }
        catch (AbandonedMutexException)
        {
            // The previous process crashed; the OS transferred ownership.
        }

        var application = new App();
        application.InitializeComponent();
        application.Run();
    }

    private static void WriteStartupFailure(Exception exception)
    {
        // Stays as this placeholder when the log directory or file cannot be written.
        var logPath = "(unavailable)";
        try
        {
            var paths = AppPaths.CreateDefault();
            Directory.CreateDirectory(paths.LogsDirectory);
            var path = Path.Combine(paths.LogsDirectory, "startup-failure.log");
            File.AppendAllText(
                path,
                $"{DateTimeOffset.Now:O} {RuntimeInformation.OSDescription} {RuntimeInformation.ProcessArchitecture}{Environment.NewLine}{exception}{Environment.NewLine}{Environment.NewLine}");
            logPath = path;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }

        MessageBox.Show(
            Localize.FormatText("Startup.FailedMessage", logPath) + Environment.NewLine + Environment.NewLine + exception.Message,
            Localize.Translate("Startup.FailedTitle"),
            MessageBoxButton.OK,
            MessageBoxImage.Error);
    }
}
