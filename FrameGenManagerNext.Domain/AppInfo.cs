namespace FrameGenManagerNext.Domain;

/// <summary>
/// The one source of the program's version: pack minAppVersion checks, the About page and the
/// update check all read it.
/// </summary>
public static class AppInfo
{
    public static string Version => "1.0.0";
}
