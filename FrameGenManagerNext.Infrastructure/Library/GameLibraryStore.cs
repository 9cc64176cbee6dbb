/*
 * Persists the game library as indented camelCase JSON in `library.json` under the library
 * directory. LoadAsync returns a fresh empty library when the file is missing, unreadable or
 * corrupt; a corrupt file is renamed with a `.bad` suffix first. A successful load passes through
 * Normalize, so callers never see null collections. SaveAsync writes to a `.tmp` file and then
 * moves it over the target, so a failed write leaves the previous file untouched.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using FrameGenManagerNext.Core.Features.Library;
using FrameGenManagerNext.Domain.Library;
using FrameGenManagerNext.Infrastructure.Paths;
using Microsoft.Extensions.Logging;

namespace FrameGenManagerNext.Infrastructure.Library;

public sealed class GameLibraryStore(AppPaths paths, ILogger<GameLibraryStore> logger) : IGameLibraryStore
{
    // String enums (launcher kind) must use the same camelCase convention as the outer properties.
    internal static readonly JsonSerializerOptions Options = CreateOptions();

    private string LibraryPath => Path.Combine(paths.LibraryDirectory, "library.json");

    public async Task<GameLibrary> LoadAsync(CancellationToken cancellationToken)
    {
        paths.EnsureCreated();
        if (!File.Exists(this.LibraryPath))
        {
            return new GameLibrary();
        }

        try
        {
            await using var stream = File.OpenRead(this.LibraryPath);
            // DeserializeAsync yields null for a JSON `null` document; Normalize turns that into
            // an empty library.
            var library = await JsonSerializer.DeserializeAsync<GameLibrary>(stream, Options, cancellationToken);
            return Normalize(library);
        }
        catch (JsonException exception)
        {
            logger.LogWarning(exception, "Game library cache is corrupt; quarantining it");
            this.Quarantine();
            return new GameLibrary();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            logger.LogWarning(exception, "Could not read game library cache");
            return new GameLibrary();
        }
    }

    public async Task SaveAsync(GameLibrary library, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(library);
        paths.EnsureCreated();
        var tempPath = this.LibraryPath + ".tmp";
        try
        {
            // The inner using block disposes the stream before the move, because an open file
            // cannot be moved over the target.
            await using (var stream = File.Create(tempPath))
            {
                await JsonSerializer.SerializeAsync(stream, library, Options, cancellationToken);
                await stream.FlushAsync(cancellationToken);
            }

            // `overwrite: true` replaces the existing library in one step.
            File.Move(tempPath, this.LibraryPath, overwrite: true);
        }
        finally
        {
            // After a successful move the temp file no longer exists, so this cleanup only acts
            // when serialization or the move failed. That exception still propagates to the
            // caller.
            if (File.Exists(tempPath))
            {
                try
                {
                    File.Delete(tempPath);
                }
                catch (IOException)
                {
                    // already gone or locked; a stray temp file is harmless
                }
            }
        }
    }

    private static GameLibrary Normalize(GameLibrary? library)
    {
        if (library is null)
        {
            return new GameLibrary();
        }

        return new GameLibrary
        {
            SchemaVersion = library.SchemaVersion <= 0 ? 1 : library.SchemaVersion,
            LastScanUtc = library.LastScanUtc,
            Scanned = library.Scanned ?? [],
            Manual = library.Manual ?? [],
            IgnoredIds = library.IgnoredIds ?? [],
            TargetOverrides = new Dictionary<string, string>(library.TargetOverrides ?? [],
                StringComparer.OrdinalIgnoreCase),
        };
    }

    private void Quarantine()
    {
        try
        {
            // Any earlier `.bad` copy is overwritten, so only the most recent corrupt file is
            // kept. A failure here is only logged, and LoadAsync still returns an empty library.
            File.Move(this.LibraryPath, this.LibraryPath + ".bad", overwrite: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            logger.LogWarning(exception, "Could not quarantine corrupt game library cache");
        }
    }

    private static JsonSerializerOptions CreateOptions()
    {
        var options = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
            WriteIndented = true,
        };
        // Enums are written as camelCase strings; for example, LauncherKind.Epic becomes "epic".
        options.Converters.Add(new JsonStringEnumConverter(JsonNamingPolicy.CamelCase));
        return options;
    }
}
