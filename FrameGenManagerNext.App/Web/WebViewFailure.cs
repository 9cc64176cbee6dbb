/*
 * Holds the details of a failed WebView2 process. It flags failures whose module path or process
 * description names RTSS or RivaTuner, ignoring case.
 */
using Microsoft.Web.WebView2.Core;

namespace FrameGenManagerNext.App.Web;

public sealed record WebViewFailure(
    CoreWebView2ProcessFailedKind Kind,
    CoreWebView2ProcessFailedReason Reason,
    int ExitCode,
    string? ProcessDescription,
    string? FailureSourceModulePath)
{
    public bool MentionsRivaTuner =>
        ContainsRivaTuner(FailureSourceModulePath) || ContainsRivaTuner(ProcessDescription);

    /// <summary>
    /// One log line; null module or process shows as "-".
    /// </summary>
    public string Diagnostic =>
        $"kind={Kind}; reason={Reason}; exit={ExitCode}; " +
        $"module={FailureSourceModulePath ?? "-"}; process={ProcessDescription ?? "-"}";

    private static bool ContainsRivaTuner(string? value) =>
        value != null &&
        (value.Contains("RTSS", StringComparison.OrdinalIgnoreCase) ||
         value.Contains("RivaTuner", StringComparison.OrdinalIgnoreCase));
}
