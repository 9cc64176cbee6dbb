using System.Security.Cryptography;
using FrameGenManagerNext.Core.Features.Updates;
using FrameGenManagerNext.Domain;
using FrameGenManagerNext.Domain.Errors;
using FrameGenManagerNext.Infrastructure.Paths;
using FrameGenManagerNext.Infrastructure.Updates;
using FrameGenManagerNext.Stubs;
using Microsoft.Extensions.Logging.Abstractions;

namespace FrameGenManagerNext.Tests.Updates;

/// <summary>
/// The feed address is a process-wide environment variable, so these tests do not run in parallel
/// with others in the collection.
/// </summary>
[Collection("Environment")]
public sealed class UpdateFeedClientTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("fgm-feed-").FullName;
    /// <summary>
    /// 1 &lt;&lt; 20 = 1,048,576 random bytes, large enough for progress to be reported while
    /// downloading.
    /// </summary>
    private readonly byte[] _bytes = RandomNumberGenerator.GetBytes(1 << 20);
    private readonly string _installer;
    private readonly string _staged;
    private readonly UpdateServer _server;
    private readonly UpdateFeedClient _feed = new(NullLogger<UpdateFeedClient>.Instance);

    public UpdateFeedClientTests()
    {
        // Two installers are served: the check must pick 9.1.0 over the empty 1.0.0, and take its
        // notes from notes.txt.
        _installer = Path.Combine(_folder, "FrameGenManagerNext-Setup-9.1.0.exe");
        // The staging folder is static and shared, so Dispose deletes the staged file itself.
        _staged = Path.Combine(AppPaths.UpdateStagingDirectory, Path.GetFileName(_installer));
        File.WriteAllBytes(_installer, _bytes);
        File.WriteAllBytes(Path.Combine(_folder, "FrameGenManagerNext-Setup-1.0.0.exe"), []);
        File.WriteAllText(Path.Combine(_folder, "notes.txt"), "Fixes");
        _server = UpdateServer.Start(_folder);
        Environment.SetEnvironmentVariable(UpdateFeedClient.FeedEnvironmentVariable, _server.ManifestAddress.ToString());
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(UpdateFeedClient.FeedEnvironmentVariable, null);
        _server.Dispose();
        Directory.Delete(_folder, recursive: true);
        if (File.Exists(_staged)) File.Delete(_staged);
    }

    [Fact]
    public async Task Check_finds_the_newer_version_and_fails_without_a_feed_address()
    {
        var manifest = (await _feed.CheckAsync(default)).Value!;

        Assert.True(Version.Parse(manifest.Version) > Version.Parse(AppInfo.Version));
        Assert.Equal(("9.1.0", "Fixes", (long?)_bytes.Length), (manifest.Version, manifest.Notes, manifest.Size));

        Environment.SetEnvironmentVariable(UpdateFeedClient.FeedEnvironmentVariable, null);
        var unset = await _feed.CheckAsync(default);
        // With no address set, the check fails with NetworkError, naming the variable.
        Assert.Equal(ErrorCode.NetworkError, unset.Error!.Code);
        Assert.Contains(UpdateFeedClient.FeedEnvironmentVariable, unset.Error.Diagnostic);
    }

    [Fact]
    public async Task Download_tries_the_sources_in_turn_reports_progress_and_writes_the_checked_installer()
    {
        var manifest = (await _feed.CheckAsync(default)).Value!;
        // A dead source comes first, so the download must fall through to the server's own source.
        manifest = manifest with { Sources = [new("dead", new Uri(_server.BaseAddress, "files/missing.exe").ToString()), .. manifest.Sources] };
        // A cancelled token gives OperationCancelled before any source is tried.
        Assert.Equal(ErrorCode.OperationCancelled, (await _feed.DownloadInstallerAsync(manifest, null, new CancellationToken(true))).Error!.Code);

        var progress = new Collect();
        var path = (await _feed.DownloadInstallerAsync(manifest, progress, default)).Value!;

        Assert.Equal(_staged, path);
        Assert.Equal(_bytes, File.ReadAllBytes(path));
        // The last report covers the whole file and names the source that served it.
        Assert.Equal((_bytes.Length, _bytes.Length, "update-server"), (progress[^1].Received, progress[^1].Total, progress[^1].Source));
        Assert.True(progress[^1].BytesPerSecond > 0);
    }

    [Theory]
    [InlineData(0, "SHA-256")]
    [InlineData(1, "bytes")]
    public async Task A_corrupted_installer_fails_with_DownloadFailed_and_leaves_no_file(int shortBy, string check)
    {
        // Read before corrupting, so the manifest keeps the original hash and size.
        var manifest = (await _feed.CheckAsync(default)).Value!;
        _bytes[0] ^= 0xFF;
        // With shortBy 0 the length stays the same and only the hash differs. With 1 the last byte
        // is dropped, so the size check fails.
        File.WriteAllBytes(_installer, _bytes[..^shortBy]);

        var result = await _feed.DownloadInstallerAsync(manifest, null, default);

        Assert.Equal(ErrorCode.DownloadFailed, result.Error!.Code);
        Assert.Contains(check, result.Error.Diagnostic);
        // Neither the installer nor its ".part" file is left behind.
        Assert.False(File.Exists(_staged) || File.Exists(_staged + ".part"));
    }

    /// <summary>
    /// Records synchronously, so every report is in the list when the download returns.
    /// </summary>
    private sealed class Collect : List<UpdateDownloadProgress>, IProgress<UpdateDownloadProgress>
    {
        public void Report(UpdateDownloadProgress value) => Add(value);
    }
}
