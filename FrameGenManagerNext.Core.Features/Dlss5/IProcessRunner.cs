/*
 * Runs an external executable with arguments, a working directory and a timeout. It returns the
 * exit code, the captured output and error text, and a timed-out flag.
 */
namespace FrameGenManagerNext.Core.Features.Dlss5;

public sealed record ProcessResult(int ExitCode, string StandardOutput, string StandardError, bool TimedOut);

public interface IProcessRunner
{
    Task<ProcessResult> RunAsync(string executablePath, string arguments, string workingDirectory, TimeSpan timeout, CancellationToken cancellationToken);
}
