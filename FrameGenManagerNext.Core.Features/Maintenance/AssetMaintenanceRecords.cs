using FrameGenManagerNext.Domain.Errors;

namespace FrameGenManagerNext.Core.Features.Maintenance;

/// <summary>
/// Deployments whose recorded pack version differs from the bundled pack found now.
/// </summary>
public sealed record AssetUpdateReport(IReadOnlyList<AssetUpdateItem> Items)
{
    public bool HasUpdates => Items.Count > 0;

    /// <summary>Distinct game folders, for Assets.Banner.</summary>
    public int GameCount => Items.Select(item => item.TargetDirectory).Distinct(StringComparer.OrdinalIgnoreCase).Count();

    public int CountFor(AssetFamily family) => Items.Count(item => item.Family == family);
}

public sealed record AssetUpdateItem(AssetFamily Family, string GameName, string TargetDirectory, string? ExePath);

/// <summary>
/// Assets.Clearing: "{0}: {1} ({2}/{3})".
/// </summary>
public sealed record AssetMaintenanceProgress(AssetFamily Family, string GameName, int Current, int Total);

public sealed record AssetClearResult(int Processed, int Cleared, IReadOnlyList<AssetClearFailure> Failures, bool Cancelled);

public sealed record AssetClearFailure(AssetFamily Family, string GameName, string TargetDirectory, ErrorCode Code, string? Detail);
