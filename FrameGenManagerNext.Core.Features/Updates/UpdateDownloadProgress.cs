namespace FrameGenManagerNext.Core.Features.Updates;

/// <summary>
/// Received and Total are byte counts. Source names where the download comes from.
/// </summary>
public sealed record UpdateDownloadProgress(long Received, long Total, double BytesPerSecond, string Source);
