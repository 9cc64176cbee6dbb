/*
 * Detection produces an AssetUpdateReport, and clearing then takes such a report along with a
 * progress sink. AssetFamily names the frame gen, smooth motion and DLSS5 asset groups.
 */
namespace FrameGenManagerNext.Core.Features.Maintenance;

public enum AssetFamily
{
    FrameGen,
    SmoothMotion,
    Dlss5,
}

public interface IAssetMaintenanceService
{
    Task<AssetUpdateReport> DetectAsync(CancellationToken cancellationToken);

    Task<AssetClearResult> ClearAsync(AssetUpdateReport report, IProgress<AssetMaintenanceProgress> progress, CancellationToken cancellationToken);
}
