/*
 * Hosts the WebView2-based interface. A loading popup shows while AppWebBridge initializes the
 * browser, and a fallback panel replaces the browser whenever initialization or the running
 * browser fails. Recovery swaps in a new browser control up to three times, adding
 * software-rendering switches after the first attempt, and ends on an error message that names
 * RivaTuner when it appears involved. Flags shared by these methods keep recovery from running
 * twice at once, stop UI changes once the window has closed, and track whether the browser is
 * suspended. Minimizing or hiding the window suspends the browser, and showing it again resumes
 * it.
 */
namespace FrameGenManagerNext.App;

using FrameGenManagerNext.App.Localization;
using FrameGenManagerNext.App.Platform;
using FrameGenManagerNext.App.Web;
using FrameGenManagerNext.Infrastructure.Platform;
using Microsoft.Extensions.Logging;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System.Diagnostics;
using System.Runtime;
using System.Windows;
using System.Windows.Controls;

public partial class MainWindow
{
    /// <summary>
    /// Passed as extra browser arguments on the second and later recovery attempts.
    /// </summary>
    private const string SoftwareRenderingArguments = "--disable-gpu --disable-gpu-compositing --disable-software-rasterizer";
    private const int MaxRecoveryAttempts = 3;

    private readonly AppWebBridge _bridge;
    private readonly ILogger<MainWindow> _logger;
    private WebViewFailure? _lastFailure;
    private string? _lastDetail;
    /// <summary>
    /// Counts attempts across failures and is reset only by the Retry button, so attempts used on
    /// one failure count against later ones.
    /// </summary>
    private int _recoveryAttempts;
    /// <summary>
    /// Stays set for all of RecoverAsync, including its awaits, so a second failure or a Retry
    /// click during recovery does nothing.
    /// </summary>
    private bool _recovering;
    private bool _suspended;
    /// <summary>
    /// Set in OnClosed and checked after awaits, so pending async work does not touch a closed
    /// window.
    /// </summary>
    private bool _closing;

    public MainWindow(AppWebBridge bridge, ILogger<MainWindow> logger)
    {
        _bridge = bridge;
        _logger = logger;
        InitializeComponent();
        LoadingTitle.Text = Localize.Translate("Startup.Title");
        LoadingText.Text = Localize.Translate("Startup.Loading");
        _bridge.Failed += OnBridgeFailed;
        Loaded += OnLoaded;
        SizeChanged += OnWindowSizeChanged;
        StateChanged += OnWindowStateChanged;
        IsVisibleChanged += OnIsVisibleChanged;
        Closed += OnClosed;
    }

    /// <summary>
    /// This is an async void handler, so every exception is caught here; otherwise it would reach
    /// the dispatcher's unhandled-exception handler.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            _logger.LogInformation("startup.windowLoaded elapsed={Elapsed}ms", App.StartupClock.ElapsedMilliseconds);
            // Runs before the browser is first initialized; a failure is only logged and startup
            // continues.
            var rtssResult = RtssExclusion.Ensure();
            if (rtssResult.Changed)
            {
                _logger.LogInformation("RTSS WebView2 exclusion created: {Detail}", rtssResult.Detail);
            }
            else if (!rtssResult.Success)
            {
                _logger.LogWarning("Could not create RTSS WebView2 exclusion: {Detail}", rtssResult.Detail);
            }
            UpdateLoadingSize();
            LoadingPopup.IsOpen = true;
            // When TryInitializeAsync returns false it has already shown the fallback panel;
            // recovery then replaces the browser.
            if (!await TryInitializeAsync(Browser, null))
            {
                await RecoverAsync();
            }
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Window startup failed");
            if (!_closing)
            {
                ShowFallback(Localize.Translate("Fallback.Generic"), exception.Message, canRetry: true);
            }
        }
    }

    /// <summary>
    /// Returns false instead of throwing, so callers decide whether to retry; on success it undoes
    /// the loading and fallback states.
    /// </summary>
    private async Task<bool> TryInitializeAsync(WebView2 webView, string? additionalBrowserArguments)
    {
        try
        {
            await _bridge.InitializeAsync(webView, additionalBrowserArguments);
            LoadingPopup.IsOpen = false;
            BrowserHost.Visibility = Visibility.Visible;
            Fallback.Visibility = Visibility.Collapsed;
            RetryButton.IsEnabled = true;
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "WebView2 initialization failed");
            _lastDetail = ex.Message;
            if (!_closing)
            {
                ShowFallback(Localize.Translate("Fallback.Generic"), ex.Message, canRetry: true);
            }
            return false;
        }
    }

    private void OnBridgeFailed(object? sender, WebViewFailure failure)
    {
        if (_closing)
        {
            return;
        }
        _lastFailure = failure;
        _lastDetail = failure.Diagnostic;
        // Recovery is queued on the window's dispatcher instead of running inside the bridge's
        // event, so it runs on the UI thread after the current work finishes.
        _ = Dispatcher.BeginInvoke(new Action(() => _ = RecoverAsync()));
    }

    private async Task RecoverAsync()
    {
        if (_recovering || _closing)
        {
            return;
        }

        _recovering = true;
        try
        {
            // Trace with three attempts: attempt 1 recreates the browser with no extra arguments,
            // and attempts 2 and 3 wait 350 ms and use the software-rendering switches. After the
            // third failure the loop ends and ShowFailure replaces the reloading message.
            while (!_closing && _recoveryAttempts < MaxRecoveryAttempts)
            {
                _recoveryAttempts++;
                var arguments = _recoveryAttempts == 1 ? null : SoftwareRenderingArguments;
                _logger.LogWarning(
                    "Recreating WebView2 after a browser failure. Attempt={Attempt}/{Max}; Arguments={Arguments}",
                    _recoveryAttempts,
                    MaxRecoveryAttempts,
                    arguments ?? "-");

                // Passing false hides the Retry button while a reload is in progress.
                ShowFallback(Localize.Translate("Fallback.Reloading"), _lastDetail, false);
                if (_recoveryAttempts > 1)
                {
                    await Task.Delay(350);
                }
                // The window may have closed during the delay.
                if (_closing)
                {
                    return;
                }

                if (await RecreateBrowserAsync(arguments))
                {
                    return;
                }
            }

            ShowFailure();
        }
        finally
        {
            _recovering = false;
        }
    }

    private async Task<bool> RecreateBrowserAsync(string? additionalBrowserArguments)
    {
        if (_closing)
        {
            return false;
        }

        var oldBrowser = Browser;
        // The replacement is a new control, so no suspension carries over.
        _suspended = false;
        // The old control may already be out of the tree, because ShowFallback detaches and
        // disposes it.
        if (WebViewHost.Children.Contains(oldBrowser))
        {
            WebViewHost.Children.Remove(oldBrowser);
        }

        var replacement = new WebView2
        {
            HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
            VerticalAlignment = System.Windows.VerticalAlignment.Stretch,
            Visibility = Visibility.Visible
        };
        // Inserting at index 0 keeps the new browser beneath any other children of the host, and
        // assigning Browser makes every other method use it.
        WebViewHost.Children.Insert(0, replacement);
        Browser = replacement;

        try
        {
            oldBrowser.Dispose();
        }
        catch (InvalidOperationException)
        {
            // WPF can dispose HwndHost through the visual tree removal above.
        }

        return await TryInitializeAsync(replacement, additionalBrowserArguments);
    }

    private async void OnRetryClick(object sender, RoutedEventArgs e)
    {
        if (_recovering)
        {
            return;
        }
        // Restarts the full sequence, so the first retry attempt again runs without
        // software-rendering switches.
        _recoveryAttempts = 0;
        await RecoverAsync();
    }

    private void ShowFailure()
    {
        // Either the failure's own diagnostics or a running RTSS installation selects the
        // RivaTuner-specific message.
        var rtssActive = _lastFailure?.MentionsRivaTuner == true || IsRivaTunerActive();
        var message = rtssActive
            ? Localize.Translate("Fallback.Rtss")
            : Localize.Translate("Fallback.Generic");
        ShowFallback(message, _lastDetail, canRetry: true);
    }

    private void ShowFallback(string message, string? detail, bool canRetry)
    {
        if (_closing)
        {
            return;
        }

        // Every fallback screen removes and disposes the current browser, so the next
        // initialization goes through RecreateBrowserAsync with a fresh control.
        DetachBrowser();
        LoadingPopup.IsOpen = false;
        BrowserHost.Visibility = Visibility.Collapsed;
        Fallback.Visibility = Visibility.Visible;
        FallbackTitle.Text = Localize.Translate("Fallback.Title");
        FallbackText.Text = message;
        // A blank or null detail leaves the detail line empty instead of formatting an empty
        // value.
        FallbackDetail.Text = string.IsNullOrWhiteSpace(detail) ? string.Empty : Localize.FormatText("Fallback.Detail", detail);
        RetryButton.Content = Localize.Translate("Fallback.Retry");
        RetryButton.IsEnabled = canRetry;
        RetryButton.Visibility = canRetry ? Visibility.Visible : Visibility.Collapsed;
    }

    private void DetachBrowser()
    {
        var browser = Browser;
        if (WebViewHost.Children.Contains(browser))
        {
            WebViewHost.Children.Remove(browser);
        }
        try
        {
            browser.Dispose();
        }
        catch (InvalidOperationException)
        {
        }
    }

    /// <summary>
    /// Returns true only when the RTSS hook library exists under Program Files (x86) and at least
    /// one process named RTSS is running; the listed exceptions also yield false.
    /// </summary>
    private static bool IsRivaTunerActive()
    {
        try
        {
            var installed = File.Exists(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                "RivaTuner Statistics Server",
                "RTSSHooks64.dll"));
            if (!installed)
            {
                return false;
            }

            var processes = Process.GetProcessesByName("RTSS");
            try
            {
                return processes.Length > 0;
            }
            finally
            {
                // Process objects hold handles, so each one is disposed even though only the count
                // is used.
                foreach (var process in processes)
                {
                    process.Dispose();
                }
            }
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            return false;
        }
    }

    // Stop the web runtime while the app is hidden so WebView2 does not keep
    // rendering layers in the background. Resume happens only when visible.
    private async void OnWindowStateChanged(object? sender, EventArgs e)
    {
        if (WindowState == WindowState.Minimized)
        {
            await SuspendBrowserAsync();
        }
        else
        {
            ResumeBrowser();
        }
    }

    private async void OnIsVisibleChanged(object? sender, DependencyPropertyChangedEventArgs e)
    {
        if (!IsVisible)
        {
            await SuspendBrowserAsync();
        }
        else
        {
            ResumeBrowser();
        }
    }

    private async Task SuspendBrowserAsync()
    {
        // Fire-and-forget memory cleanup on a pool thread: the large object heap is set to compact
        // once, a generation 2 collection is requested, then the working set is trimmed. It runs
        // on every call, even when the browser is already suspended.
        _ = Task.Run(() =>
        {
            GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
            GC.Collect(2, GCCollectionMode.Optimized, blocking: false, compacting: true);
            ProcessMemory.TrimWorkingSet();
        });

        if (_suspended)
        {
            return;
        }
        try
        {
            // This is null before initialization finishes and after a failed initialization; it
            // throws once the fallback screen has disposed the browser.
            var core = Browser.CoreWebView2;
            if (core is null)
            {
                return;
            }

            // Minimizing leaves the control visible, and a visible browser cannot be suspended, so
            // it is hidden first; ResumeBrowser shows it again.
            Browser.Visibility = Visibility.Hidden;
            // TrySuspendAsync returns false when the runtime declines; the browser then stays
            // hidden until ResumeBrowser shows it.
            _suspended = await core.TrySuspendAsync();
            // A show that came while the suspend ran found nothing to resume, so it resumes here.
            if (_suspended && IsVisible && WindowState != WindowState.Minimized)
            {
                ResumeBrowser();
            }
        }
        catch (Exception exception) when (exception is InvalidOperationException
            or NotSupportedException
            or System.Runtime.InteropServices.COMException)
        {
            _logger.LogDebug(exception, "Could not suspend WebView2");
        }
    }

    private void ResumeBrowser()
    {
        // Always made visible, since a suspend attempt hides the control even when it does not
        // succeed.
        Browser.Visibility = Visibility.Visible;
        if (!_suspended)
        {
            return;
        }
        try
        {
            Browser.CoreWebView2?.Resume();
        }
        catch (Exception exception) when (exception is InvalidOperationException
            or NotSupportedException
            or System.Runtime.InteropServices.COMException)
        {
            _logger.LogDebug(exception, "Could not resume WebView2");
        }
        finally
        {
            // Cleared even when resume throws, so the next suspend is not skipped.
            _suspended = false;
        }
    }

    private void OnWindowSizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateLoadingSize();
    }

    private void UpdateLoadingSize()
    {
        // Before layout the host measures zero, so the loading panel keeps its previous size
        // instead.
        if (BrowserHost.ActualWidth > 0 && BrowserHost.ActualHeight > 0)
        {
            Loading.Width = BrowserHost.ActualWidth;
            Loading.Height = BrowserHost.ActualHeight;
        }
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        // Set first so that any continuations still pending see the window as closed.
        _closing = true;
        LoadingPopup.IsOpen = false;
        SizeChanged -= OnWindowSizeChanged;
        StateChanged -= OnWindowStateChanged;
        IsVisibleChanged -= OnIsVisibleChanged;
        _bridge.Failed -= OnBridgeFailed;
    }
}
