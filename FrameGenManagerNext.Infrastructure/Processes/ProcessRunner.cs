using System.Diagnostics;
using FrameGenManagerNext.Core.Features.Dlss5;
using Microsoft.Extensions.Logging;

namespace FrameGenManagerNext.Infrastructure.Processes;

/// <summary>
/// Runs a program without a shell or window, reading both streams. A timeout kills the process
/// tree and is reported in the result; a cancel kills it and throws. A program that cannot start
/// throws (Win32Exception or IOException).
/// </summary>
public sealed class ProcessRunner : IProcessRunner
{
    private readonly ILogger<ProcessRunner> _logger;

    public ProcessRunner(ILogger<ProcessRunner> logger)
    {
        _logger = logger;
    }

    public async Task<ProcessResult> RunAsync(string executablePath, string arguments, string workingDirectory, TimeSpan timeout, CancellationToken cancellationToken)
    {
        using var process = new Process
        {
            StartInfo = new ProcessStartInfo(executablePath, arguments)
            {
                WorkingDirectory = workingDirectory,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            },
        };

        process.Start();
        var output = process.StandardOutput.ReadToEndAsync(CancellationToken.None);
        var error = process.StandardError.ReadToEndAsync(CancellationToken.None);

        using var timer = new CancellationTokenSource(timeout);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timer.Token);

        try
        {
            await process.WaitForExitAsync(linked.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            Kill(process);

            // The caller's cancel wins over a timeout that happens at the same moment.
            cancellationToken.ThrowIfCancellationRequested();
            _logger.LogWarning("{Program} timed out after {Timeout}", executablePath, timeout);

            return new ProcessResult(-1, await output.ConfigureAwait(false), await error.ConfigureAwait(false), TimedOut: true);
        }

        return new ProcessResult(process.ExitCode, await output.ConfigureAwait(false), await error.ConfigureAwait(false), TimedOut: false);
    }

    private static void Kill(Process process)
    {
        try
        {
            process.Kill(entireProcessTree: true);
            process.WaitForExit(5000);
        }
        catch (InvalidOperationException)
        {
            // It ended by itself meanwhile.
        }
    }
}
