/*
 * Builds the logger and application host in the constructor, then starts the host, applies saved
 * settings and shows the main window in OnStartup, and shuts down in OnExit. The Serilog file
 * logger exists before the host is built, so failures during host building are recorded, and both
 * unhandled-exception hooks write to it. MainWindow is resolved from the container only after the
 * host has started. OnExit stops the host, disposes it and flushes the log, in that order.
 */
using FrameGenManagerNext.Core.Features.App;
using FrameGenManagerNext.Core.Features.Settings;
using FrameGenManagerNext.Infrastructure.Composition;
using FrameGenManagerNext.Infrastructure.Paths;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Interop;
using FrameGenManagerNext.App.Web;
using FrameGenManagerNext.App.Localization;

namespace FrameGenManagerNext.App;

public partial class App : Application
{
    private readonly IHost _host;
    /// <summary>
    /// Started by the static initializer, so the elapsed values in the startup log entries here and
    /// in MainWindow measure from roughly the first use of App.
    /// </summary>
    internal static Stopwatch StartupClock { get; } = Stopwatch.StartNew();

    public App()
    {
        // Some legacy Intel/AMD laptop and VM graphics drivers crash D3D9.
        // This app has no 3D rendering, so WPF uses the reliable software path.
        RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;

        var paths = AppPaths.CreateDefault();
        paths.EnsureCreated();
        // Writes daily rolling files based on app-.log, keeps at most 14 of them and caps each at
        // 1 GiB; shared lets more than one process write the same file.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .Enrich.FromLogContext()
            .WriteTo.File(
                Path.Combine(paths.LogsDirectory, "app-.log"),
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                formatProvider: CultureInfo.InvariantCulture,
                retainedFileCountLimit: 14,
                rollingInterval: RollingInterval.Day,
                fileSizeLimitBytes: 1_073_741_824,
                shared: true)
            .CreateLogger();

        // Marking the exception handled keeps the dispatcher running, so the user sees the message
        // box and the app carries on instead of exiting.
        DispatcherUnhandledException += (_, eventArgs) =>
        {
            Log.Fatal(eventArgs.Exception, "Unhandled UI exception");
            MessageBox.Show(
                "FrameGen Manager-Next hit an unexpected error.\n\n" + eventArgs.Exception.Message,
                "FrameGen Manager-Next",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            eventArgs.Handled = true;
        };
        // Exceptions from non-UI threads can only be logged here, because this event cannot stop
        // the process from terminating.
        AppDomain.CurrentDomain.UnhandledException += (_, eventArgs) =>
        {
            if (eventArgs.ExceptionObject is Exception exception)
            {
                Log.Fatal(exception, "Unhandled application exception");
            }
        };

        Log.Information("startup.hostBuilding elapsed={Elapsed}ms", StartupClock.ElapsedMilliseconds);
        _host = Host.CreateDefaultBuilder()
            .UseSerilog()
            .ConfigureServices(services =>
            {
                services.AddFrameGenServices(paths);
                services.AddSingleton<AppWebBridge>();
                services.AddSingleton<MainWindow>();
            })
            .Build();
        Log.Information("startup.hostBuilt elapsed={Elapsed}ms", StartupClock.ElapsedMilliseconds);
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        try
        {
            _host.Start();
            Log.Information("startup.hostStarted elapsed={Elapsed}ms", StartupClock.ElapsedMilliseconds);
            var settings = _host.Services.GetRequiredService<ISettingsService>().Load();
            LocalizationService.Current.SetLanguage(settings.Language);
            // The task from SetBackground is discarded, so startup does not wait for it.
            _ = _host.Services.GetRequiredService<IEfficiencyModeService>().SetBackground(true);
        }
        catch (Exception exception)
        {
            Log.Fatal(exception, "Application host failed to start");
            MessageBox.Show(
                "FrameGen Manager-Next failed to start.\n\n" + exception.Message,
                "FrameGen Manager-Next",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            // Returning here skips creating MainWindow and calling base.OnStartup.
            Shutdown(-1);
            return;
        }

        var window = _host.Services.GetRequiredService<MainWindow>();
        MainWindow = window;
        window.Show();
        base.OnStartup(e);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Blocks the UI thread for at most five seconds while hosted services stop; the log is
        // flushed last so their shutdown messages are kept.
        _host.StopAsync(TimeSpan.FromSeconds(5)).GetAwaiter().GetResult();
        _host.Dispose();
        Serilog.Log.CloseAndFlush();
        base.OnExit(e);
    }
}
