namespace FrameGenManagerNext.Domain.Settings;

/// <summary>
/// System is the first member, so default(AppTheme) follows the OS theme.
/// </summary>
public enum AppTheme
{
    /// <summary>Follow OS / system theme.</summary>
    System,
    Dark,
    Light
}
