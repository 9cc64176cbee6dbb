using FrameGenManagerNext.Domain.Settings;
using FrameGenManagerNext.Infrastructure.Paths;
using FrameGenManagerNext.Infrastructure.Settings;
using Microsoft.Extensions.Logging.Abstractions;

namespace FrameGenManagerNext.Tests.Settings;

public class SettingsServiceTests
{
    private static (SettingsService Service, string File) Create()
    {
        // A fresh temp data folder per test, so no settings file exists yet.
        var paths = new AppPaths(Directory.CreateTempSubdirectory("fgm-settings").FullName);
        return (new SettingsService(paths, NullLogger<SettingsService>.Instance), Path.Combine(paths.ConfigDirectory, "app.json"));
    }

    [Fact]
    public async Task Saved_settings_load_back_and_a_missing_file_gives_defaults()
    {
        var (service, file) = Create();
        // A missing file loads as defaults.
        Assert.Equal(new AppSettings(), service.Load());

        var settings = new AppSettings { Language = AppLanguage.EnglishUs, Theme = AppTheme.Light, ShowCovers = false, ReShadeOverlayKey = 0x24 };
        var saved = await service.SaveAsync(settings, CancellationToken.None);

        Assert.True(saved.IsSuccess);
        Assert.Equal(settings, service.Load());
        // Enums are written as camel-case strings.
        Assert.Contains("\"englishUs\"", File.ReadAllText(file));
        // Only app.json remains, with no temporary or backup file left beside it.
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(file)!));
    }

    /// <summary>
    /// Truncated JSON, and an unknown enum value.
    /// </summary>
    [Theory]
    [InlineData("{ \"language\": ")]
    [InlineData("{ \"theme\": \"purple\" }")]
    public void A_corrupt_file_reads_as_defaults_and_is_set_aside(string content)
    {
        var (service, file) = Create();
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, content);

        Assert.Equal(new AppSettings(), service.Load());
        // The bad file is moved aside to ".bad" with its content unchanged, so the next load
        // starts from defaults.
        Assert.False(File.Exists(file));
        Assert.Equal(content, File.ReadAllText(file + ".bad"));
    }
}
