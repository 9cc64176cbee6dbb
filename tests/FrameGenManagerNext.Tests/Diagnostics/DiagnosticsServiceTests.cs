using System.IO.Compression;
using FrameGenManagerNext.Core.Features.Gpu;
using FrameGenManagerNext.Domain.Gpu;
using FrameGenManagerNext.Infrastructure.Diagnostics;
using FrameGenManagerNext.Infrastructure.Library;
using FrameGenManagerNext.Infrastructure.Paths;
using Microsoft.Extensions.Logging.Abstractions;

namespace FrameGenManagerNext.Tests.Diagnostics;

public class DiagnosticsServiceTests
{
    /// <summary>
    /// A fixed GPU, so gpu.json content can be asserted.
    /// </summary>
    private sealed class FakeGpu : IGpuService
    {
        public Task<GpuInfo> GetAsync(CancellationToken cancellationToken) => Task.FromResult(new GpuInfo(
            "NVIDIA GeForce RTX 3060", "581.42", GpuRoute.Sm86, true, GpuFeatureGate.Supported, GpuFeatureGate.Supported));
    }

    private static DiagnosticsService Create(out AppPaths paths)
    {
        // A fresh temp directory on each call, so the tests share no logs.
        paths = new AppPaths(Directory.CreateTempSubdirectory("fgm-diag").FullName);
        paths.EnsureCreated();
        // An older dated app log and a startup-failure log, so "newest" must be chosen among
        // several.
        File.WriteAllText(Path.Combine(paths.LogsDirectory, "app-20240101.log"), "old\n");
        File.WriteAllText(Path.Combine(paths.LogsDirectory, "startup-failure.log"), "crash\n");
        return new DiagnosticsService(paths, new FakeGpu(), new GameLibraryStore(paths, NullLogger<GameLibraryStore>.Instance), NullLogger<DiagnosticsService>.Instance);
    }

    // Opened as Serilog's shared file sink keeps it: written and flushed, never closed.
    private static FileStream OpenLogForWriting(AppPaths paths, params string[] lines)
    {
        // FileShare.ReadWrite means the service can read only if it also opens with write sharing.
        var writer = new FileStream(Path.Combine(paths.LogsDirectory, "app-20250102.log"), FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
        var bytes = System.Text.Encoding.UTF8.GetBytes(string.Join("\n", lines) + "\n");
        writer.Write(bytes);
        writer.Flush();
        return writer;
    }

    [Fact]
    public async Task The_tail_comes_from_the_newest_app_log_while_it_is_held_open()
    {
        var service = Create(out var paths);
        using var writer = OpenLogForWriting(paths, "one", "two", "three");

        var tail = await service.GetLogTailAsync(2, CancellationToken.None);

        // The file is written with "\n", but the tail is joined with Environment.NewLine.
        Assert.Equal("two" + Environment.NewLine + "three", tail);
    }

    [Fact]
    public async Task The_export_holds_every_log_and_both_summaries()
    {
        var service = Create(out var paths);
        using var writer = OpenLogForWriting(paths, "live");

        var zipPath = await service.ExportAsync(CancellationToken.None);

        using var zip = ZipFile.OpenRead(zipPath);
        // Ordinal order; every log sits under "logs/", including the one held open.
        Assert.Equal(
            ["gpu.json", "library.json", "logs/app-20240101.log", "logs/app-20250102.log", "logs/startup-failure.log"],
            zip.Entries.Select(entry => entry.FullName).Order(StringComparer.Ordinal));
        using var gpu = new StreamReader(zip.GetEntry("gpu.json")!.Open());
        Assert.Contains("RTX 3060", gpu.ReadToEnd());
        using var log = new StreamReader(zip.GetEntry("logs/app-20250102.log")!.Open());
        // The held-open log is exported with exactly the flushed bytes.
        Assert.Equal("live\n", log.ReadToEnd());
    }
}
