/*
 * Exposes the logs folder, reads a log tail bounded by maxLines, and exports diagnostics as a
 * returned string.
 */
namespace FrameGenManagerNext.Core.Features.Diagnostics;

public interface IDiagnosticsService
{
    string LogsDirectory { get; }

    Task<string> GetLogTailAsync(int maxLines, CancellationToken cancellationToken);

    Task<string> ExportAsync(CancellationToken cancellationToken);
}
