/*
 * Checks for an update manifest, then downloads the installer that manifest describes. The
 * download reports optional progress and returns a string inside a Result.
 */
using FrameGenManagerNext.Domain.Results;
using FrameGenManagerNext.Domain.Updates;

namespace FrameGenManagerNext.Core.Features.Updates;

public interface IUpdateFeed
{
    Task<Result<UpdateManifest>> CheckAsync(CancellationToken cancellationToken);

    Task<Result<string>> DownloadInstallerAsync(UpdateManifest manifest, IProgress<UpdateDownloadProgress>? progress, CancellationToken cancellationToken);
}
