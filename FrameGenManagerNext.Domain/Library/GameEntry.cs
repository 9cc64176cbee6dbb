namespace FrameGenManagerNext.Domain.Library;

/// <summary>
/// A single game the library treats as a deployment target for frame-gen mods.
/// Target directory is derived from the executable: the shipping build sits under
/// &lt;Game&gt;/Binaries/Win64 and that is the directory plugins are copied into.
/// </summary>
public sealed record GameEntry(
    string Id,
    string Name,
    LauncherKind Launcher,
    string InstallDirectory,
    string? RenderExePath,
    string TargetDirectory,
    GraphicsApi GraphicsApi,
    string? AppId,           // store AppID
    bool   IsManual,         // added by hand rather than discovered
    GameEngine Engine = GameEngine.Unknown);  // heuristic engine guess
