namespace FrameGenManagerNext.Domain.Packs;

/// <summary>
/// How a pack file was authenticated.
/// </summary>
public enum AssetPackTrust
{
    /// <summary>
    /// Bundled is the first member, so default(AssetPackTrust) is Bundled.
    /// </summary>
    Bundled,
    Verified
}
