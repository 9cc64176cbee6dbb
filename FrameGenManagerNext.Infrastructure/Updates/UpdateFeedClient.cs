using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using FrameGenManagerNext.Core.Features.Updates;
using FrameGenManagerNext.Domain.Errors;
using FrameGenManagerNext.Domain.Results;
using FrameGenManagerNext.Domain.Updates;
using FrameGenManagerNext.Infrastructure.Paths;
using Microsoft.Extensions.Logging;

namespace FrameGenManagerNext.Infrastructure.Updates;

/// <summary>
/// Reads the update manifest (camelCase JSON) from the address in FGM_UPDATE_FEED and downloads the
/// installer it names into AppPaths.UpdateStagingDirectory, trying its sources in order and
/// checking the size and SHA-256 the manifest gives.
/// </summary>
public sealed class UpdateFeedClient : IUpdateFeed
{
    /// <summary>Environment variable holding the address of the update manifest.</summary>
    public const string FeedEnvironmentVariable = "FGM_UPDATE_FEED";

    /// <summary>
    /// One client is shared by every instance and call. Its 30-second timeout surfaces as
    /// TaskCanceledException, which both public methods treat as a network failure unless the
    /// caller's own token fired.
    /// </summary>
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Web defaults read property names as camelCase and case-insensitively, matching the manifest.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Throttle for intermediate progress reports; the final report is sent regardless.
    /// </summary>
    private static readonly TimeSpan ReportInterval = TimeSpan.FromMilliseconds(200);

    private readonly ILogger<UpdateFeedClient> _logger;

    public UpdateFeedClient(ILogger<UpdateFeedClient> logger)
    {
        _logger = logger;
    }

    public async Task<Result<UpdateManifest>> CheckAsync(CancellationToken cancellationToken)
    {
        // The variable is read on every check, as PackRepository reads FGM_PACKS_DIR; the tree names
        // no default address.
        var feed = Environment.GetEnvironmentVariable(FeedEnvironmentVariable);
        // TryCreate returns false for a null string, so an unset variable and a relative or
        // malformed address both end here.
        if (!Uri.TryCreate(feed, UriKind.Absolute, out var address))
        {
            return Result<UpdateManifest>.Fail(new AppError(ErrorCode.NetworkError,
                $"{FeedEnvironmentVariable} is unset or not an absolute address, so there is no update feed to check."));
        }

        try
        {
            var manifest = await Client.GetFromJsonAsync<UpdateManifest>(address, JsonOptions, cancellationToken).ConfigureAwait(false);
            // A body of JSON null deserializes to a null manifest and fails here alongside a blank
            // version, so Ok never carries null.
            return string.IsNullOrWhiteSpace(manifest?.Version)
                ? Result<UpdateManifest>.Fail(AppError.Create(ErrorCode.NetworkError, ("feed", address.ToString()), ("reason", "the manifest names no version")))
                : Result<UpdateManifest>.Ok(manifest);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Reached only when the caller's token fired; a client timeout goes to the next catch
            // as a network error.
            return Result<UpdateManifest>.Fail(new AppError(ErrorCode.OperationCancelled));
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or JsonException or NotSupportedException)
        {
            _logger.LogWarning(exception, "Update check against {Feed} failed", address);
            return Result<UpdateManifest>.Fail(AppError.Create(ErrorCode.NetworkError, ("feed", address.ToString()), ("reason", exception.Message)));
        }
    }

    public async Task<Result<string>> DownloadInstallerAsync(UpdateManifest manifest, IProgress<UpdateDownloadProgress>? progress, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        var failures = new List<string>();
        // Sources are tried in manifest order and the first verified download wins; later sources
        // are never contacted.
        foreach (var source in manifest.Sources)
        {
            try
            {
                var result = await DownloadFromAsync(manifest, source, progress, cancellationToken).ConfigureAwait(false);
                if (result.IsSuccess)
                {
                    _logger.LogInformation("Update {Version} downloaded from {Source} to {Path}", manifest.Version, source.Name, result.Value);
                    return result;
                }

                // A size or hash mismatch is a failed Result, not an exception, and moves on to
                // the next source.
                failures.Add($"{source.Name}: {result.Error!.Diagnostic}");
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                return Result<string>.Fail(new AppError(ErrorCode.OperationCancelled));
            }
            catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or IOException or UnauthorizedAccessException or UriFormatException)
            {
                // The next source is tried; a timeout of the shared client lands here too.
                _logger.LogWarning(exception, "Update download from {Source} failed", source.Name);
                failures.Add($"{source.Name}: {exception.Message}");
            }
        }

        // No failures with no success means the source list was empty.
        return Result<string>.Fail(new AppError(ErrorCode.DownloadFailed,
            failures.Count == 0 ? "The manifest names no installer source." : string.Join("; ", failures)));
    }

    /// <summary>
    /// Streams one source into a .part file beside the installer's name, reporting progress at most
    /// every 200 ms and once at the end; only a download that passes the checks is moved into place.
    /// </summary>
    private static async Task<Result<string>> DownloadFromAsync(UpdateManifest manifest, UpdateSource source, IProgress<UpdateDownloadProgress>? progress, CancellationToken cancellationToken)
    {
        // A relative or malformed URL throws UriFormatException, which DownloadInstallerAsync
        // counts as that source failing.
        var uri = new Uri(source.Url, UriKind.Absolute);
        // Only the last path segment is kept, so the file lands directly in the staging directory.
        // A URL ending in "/" gives an empty name and the versioned fallback.
        var name = Path.GetFileName(uri.LocalPath);
        var destination = Path.Combine(AppPaths.UpdateStagingDirectory, string.IsNullOrWhiteSpace(name) ? $"FrameGenManagerNext-{manifest.Version}-setup.exe" : name);
        // The .part file sits in the same directory as the destination, so the final Move is a
        // rename within one folder.
        var temp = destination + ".part";
        Directory.CreateDirectory(AppPaths.UpdateStagingDirectory);
        try
        {
            // Headers only, so the installer streams to disk instead of being buffered whole in
            // memory.
            using var response = await Client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
            // A non-success status throws HttpRequestException and the next source is tried.
            response.EnsureSuccessStatusCode();
            // Total falls back to the manifest size, then 0 when neither is known.
            var total = response.Content.Headers.ContentLength ?? manifest.Size ?? 0;
            var clock = Stopwatch.StartNew();
            var lastReport = TimeSpan.Zero;
            long received = 0;
            // Hashing while streaming avoids reading the file a second time.
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            // Both streams are closed before the checks, so Move and the Delete in finally find no
            // open handle.
            await using (var input = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false))
            await using (var output = File.Create(temp))
            {
                var buffer = new byte[81920];
                int read;
                while ((read = await input.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
                {
                    await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                    hash.AppendData(buffer, 0, read);
                    received += read;
                    if (clock.Elapsed - lastReport >= ReportInterval)
                    {
                        lastReport = clock.Elapsed;
                        // lastReport is at least 200 ms here, so the rate never divides by zero;
                        // for example, 1,048,576 bytes at 0.25 s reports 4,194,304 bytes/s.
                        progress?.Report(new UpdateDownloadProgress(received, total, received / lastReport.TotalSeconds, source.Name));
                    }
                }
            }

            // Math.Max guards a download that finishes at elapsed zero.
            progress?.Report(new UpdateDownloadProgress(received, total, received / Math.Max(clock.Elapsed.TotalSeconds, 0.001), source.Name));
            // ToHexString yields uppercase, hence the case-insensitive comparison below.
            var sha256 = Convert.ToHexString(hash.GetHashAndReset());
            // Each check runs only when the manifest gives that value, and size is checked first.
            // For example, Size 1000 with 998 received gives "received 998 bytes, expected 1000".
            var mismatch = manifest.Size is { } size && size != received ? $"received {received} bytes, expected {size}"
                : !string.IsNullOrWhiteSpace(manifest.Sha256) && !string.Equals(sha256, manifest.Sha256, StringComparison.OrdinalIgnoreCase) ? $"SHA-256 {sha256}, expected {manifest.Sha256}"
                : null;
            if (mismatch is not null)
            {
                return Result<string>.Fail(new AppError(ErrorCode.DownloadFailed, mismatch));
            }

            // This replaces an earlier download of the same name. Afterwards the finally's
            // File.Delete finds no file, which it tolerates without throwing.
            File.Move(temp, destination, overwrite: true);
            return Result<string>.Ok(destination);
        }
        finally
        {
            // A failed or rejected download leaves no partial file behind.
            File.Delete(temp);
        }
    }
}
