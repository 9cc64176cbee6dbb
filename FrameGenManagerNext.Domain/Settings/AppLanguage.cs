namespace FrameGenManagerNext.Domain.Settings;

public enum AppLanguage
{
    /// <summary>
    /// ChineseSimplified is the first member, so it is the default, not System.
    /// </summary>
    ChineseSimplified,
    EnglishUs,
    /// <summary>Follow the OS UI culture.</summary>
    System
}
