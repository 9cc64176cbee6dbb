namespace FrameGenManagerNext.Domain.Settings;

/// <summary>
/// The user's settings, stored as config/app.json under the data folder.
/// </summary>
public sealed record AppSettings
{
    public int SchemaVersion { get; init; } = 1;
    public AppLanguage Language { get; init; } = AppLanguage.System;
    public AppTheme Theme { get; init; } = AppTheme.Dark;
    public bool ShowCovers { get; init; } = true;
    public bool AutoScanOnStartup { get; init; } = true;
    public bool AutoInstallReframework { get; init; } = true;
    /// <summary>The ReShade overlay key (a Windows virtual-key code) last written to the games.</summary>
    public int? ReShadeOverlayKey { get; init; }
}
