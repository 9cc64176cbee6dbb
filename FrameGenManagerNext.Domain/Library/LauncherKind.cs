namespace FrameGenManagerNext.Domain.Library;

public enum LauncherKind
{
    /// <summary>
    /// There is no Unknown member, so default(LauncherKind) is Steam.
    /// </summary>
    Steam,
    Epic,
    WeGame,
    /// <summary>Standalone exe on disk, no launcher manifest.</summary>
    Loose,
    /// <summary>User picked the exe manually.</summary>
    Manual,
    /// <summary>Microsoft Xbox / Microsoft Store</summary>
    Xbox,
    VKPlay,
    GOG,
    Ubisoft
}
