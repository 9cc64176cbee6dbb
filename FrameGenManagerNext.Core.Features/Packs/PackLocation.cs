using FrameGenManagerNext.Domain.Packs;

namespace FrameGenManagerNext.Core.Features.Packs;

/// <summary>
/// A loaded pack, the pack.json it came from, and the folder its file sources are read from.
/// </summary>
public sealed record PackLocation(AssetPack Pack, string ManifestPath, string PayloadDirectory);
