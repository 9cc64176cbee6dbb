using System.Text.Json;
using FrameGenManagerNext.Core.Features.Settings;
using FrameGenManagerNext.Domain.Errors;
using FrameGenManagerNext.Domain.Results;
using FrameGenManagerNext.Domain.Settings;
using FrameGenManagerNext.Infrastructure.Library;
using FrameGenManagerNext.Infrastructure.Paths;
using Microsoft.Extensions.Logging;

namespace FrameGenManagerNext.Infrastructure.Settings;

/// <summary>
/// Keeps the user's settings in config/app.json under the data folder. Loading never throws: a
/// missing or unreadable file gives the defaults, a corrupt one is set aside as app.json.bad.
/// </summary>
public sealed class SettingsService : ISettingsService
{
    // The same conventions as library.json: camelCase names and camelCase string enums.
    private static readonly JsonSerializerOptions Options = GameLibraryStore.Options;

    private readonly AppPaths _paths;
    private readonly ILogger<SettingsService> _logger;

    public SettingsService(AppPaths paths, ILogger<SettingsService> logger)
    {
        _paths = paths;
        _logger = logger;
    }

    private string SettingsPath => Path.Combine(_paths.ConfigDirectory, "app.json");

    public AppSettings Load()
    {
        try
        {
            if (!File.Exists(SettingsPath))
            {
                return new AppSettings();
            }

            // A literal "null" document gives the defaults too.
            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsPath), Options) ?? new AppSettings();
        }
        catch (JsonException exception)
        {
            // Moved aside so the next save does not destroy it and it can still be inspected.
            _logger.LogWarning(exception, "Settings file is corrupt; quarantining it");
            Quarantine();
            return new AppSettings();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(exception, "Could not read settings");
            return new AppSettings();
        }
    }

    public async Task<Result<AppSettings>> SaveAsync(AppSettings settings, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // Written to a sibling temp file and moved over app.json, so a crash never truncates it.
        var tempPath = SettingsPath + ".tmp";
        try
        {
            Directory.CreateDirectory(_paths.ConfigDirectory);
            await using (var stream = File.Create(tempPath))
            {
                await JsonSerializer.SerializeAsync(stream, settings, Options, cancellationToken).ConfigureAwait(false);
            }

            File.Move(tempPath, SettingsPath, overwrite: true);
            return Result<AppSettings>.Ok(settings);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(exception, "Could not save settings");
            return Result<AppSettings>.Fail(new AppError(
                exception is UnauthorizedAccessException ? ErrorCode.AccessDenied : ErrorCode.FileLocked, exception.Message));
        }
        finally
        {
            try
            {
                File.Delete(tempPath);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // a stray temp file is harmless
            }
        }
    }

    private void Quarantine()
    {
        try
        {
            File.Move(SettingsPath, SettingsPath + ".bad", overwrite: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(exception, "Could not quarantine corrupt settings");
        }
    }
}
