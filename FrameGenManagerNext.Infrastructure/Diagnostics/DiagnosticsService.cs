using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;
using FrameGenManagerNext.Core.Features.Diagnostics;
using FrameGenManagerNext.Core.Features.Gpu;
using FrameGenManagerNext.Core.Features.Library;
using FrameGenManagerNext.Infrastructure.Paths;
using Microsoft.Extensions.Logging;

namespace FrameGenManagerNext.Infrastructure.Diagnostics;

/// <summary>
/// Reads the end of the current log and packs the logs with GPU and library summaries into a zip.
/// </summary>
/// <remarks>
/// Serilog's daily file sink writes logs/app-yyyyMMdd.log in shared mode, so every log is opened
/// with read/write sharing while it may still be written.
/// </remarks>
public sealed class DiagnosticsService : IDiagnosticsService
{
    /// <summary>
    /// Enums are written by name so the summaries read without the enum definitions.
    /// </summary>
    private static readonly JsonSerializerOptions SummaryOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly AppPaths _paths;
    private readonly IGpuService _gpuService;
    private readonly IGameLibraryStore _libraryStore;
    private readonly ILogger<DiagnosticsService> _logger;

    public DiagnosticsService(AppPaths paths, IGpuService gpuService, IGameLibraryStore libraryStore, ILogger<DiagnosticsService> logger)
    {
        _paths = paths;
        _gpuService = gpuService;
        _libraryStore = libraryStore;
        _logger = logger;
    }

    public string LogsDirectory => _paths.LogsDirectory;

    public async Task<string> GetLogTailAsync(int maxLines, CancellationToken cancellationToken)
    {
        // The daily file names sort by date; startup-failure.log does not match the pattern.
        var newest = Directory.Exists(LogsDirectory)
            ? Directory.EnumerateFiles(LogsDirectory, "app-*.log").Order(StringComparer.Ordinal).LastOrDefault()
            : null;
        // With no daily log, or a count of zero or less, the result is an empty string rather than
        // an error.
        if (newest is null || maxLines <= 0)
        {
            return "";
        }

        using var reader = new StreamReader(OpenShared(newest));
        var tail = new Queue<string>();
        while (await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false) is { } line)
        {
            tail.Enqueue(line);
            if (tail.Count > maxLines)
            {
                _ = tail.Dequeue();
            }
        }

        return string.Join(Environment.NewLine, tail);
    }

    public async Task<string> ExportAsync(CancellationToken cancellationToken)
    {
        var gpu = await _gpuService.GetAsync(cancellationToken).ConfigureAwait(false);
        var library = await _libraryStore.LoadAsync(cancellationToken).ConfigureAwait(false);
        var librarySummary = new
        {
            library.LastScanUtc,
            Scanned = library.Scanned.Count,
            Manual = library.Manual.Count,
            Ignored = library.IgnoredIds.Count,
            Games = library.EnumerateVisibleGames().ToList(),
        };

        // Left in the cache folder; the caller copies it where the user wants it.
        Directory.CreateDirectory(_paths.CacheDirectory);
        // Named by local time to the second.
        var zipPath = Path.Combine(_paths.CacheDirectory, $"diagnostics-{DateTime.Now:yyyyMMdd-HHmmss}.zip");
        // The using block closes the archive before the path is returned, so the zip is complete
        // when the caller copies it.
        using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
        {
            // Unlike the tail, this takes every log, all days plus startup-failure.log.
            foreach (var log in Directory.Exists(LogsDirectory) ? Directory.EnumerateFiles(LogsDirectory, "*.log") : [])
            {
                await using var source = OpenShared(log);
                await using var entry = zip.CreateEntry("logs/" + Path.GetFileName(log)).Open();
                await source.CopyToAsync(entry, cancellationToken).ConfigureAwait(false);
            }

            await WriteJsonAsync(zip, "gpu.json", gpu, cancellationToken).ConfigureAwait(false);
            await WriteJsonAsync(zip, "library.json", librarySummary, cancellationToken).ConfigureAwait(false);
        }

        _logger.LogInformation("Diagnostics exported to {Path}", zipPath);
        return zipPath;
    }

    /// <summary>
    /// Delete sharing lets the sink roll or remove a file while it is being read here.
    /// </summary>
    private static FileStream OpenShared(string path) =>
        new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);

    private static async Task WriteJsonAsync<T>(ZipArchive zip, string name, T value, CancellationToken cancellationToken)
    {
        await using var entry = zip.CreateEntry(name).Open();
        await JsonSerializer.SerializeAsync(entry, value, SummaryOptions, cancellationToken).ConfigureAwait(false);
    }
}
