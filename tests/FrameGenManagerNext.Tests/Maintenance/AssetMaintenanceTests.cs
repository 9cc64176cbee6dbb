using FrameGenManagerNext.Core.Features.Framegen;
using FrameGenManagerNext.Core.Features.Maintenance;
using FrameGenManagerNext.Domain.Errors;
using FrameGenManagerNext.Domain.Library;
using FrameGenManagerNext.Infrastructure.Deployment;
using FrameGenManagerNext.Infrastructure.Legacy;
using FrameGenManagerNext.Infrastructure.Library;
using FrameGenManagerNext.Infrastructure.Packs;
using FrameGenManagerNext.Infrastructure.Paths;
using Microsoft.Extensions.Logging.Abstractions;

namespace FrameGenManagerNext.Tests.Maintenance;

/// <summary>Frame generation deployed from the shipped pack, then a newer version of it in the data folder's packs.</summary>
public sealed class AssetMaintenanceTests : IDisposable
{
    /// <summary>
    /// A unique folder per test instance, deleted in Dispose.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "fgm-assets-" + Guid.NewGuid().ToString("N"));
    private readonly AppPaths _paths;
    private FrameGenDeploymentService _frameGen = null!;
    private AssetMaintenanceService _service = null!;

    public AssetMaintenanceTests()
    {
        _paths = new AppPaths(Path.Combine(_root, "data"));
        Build();
    }

    /// <summary>PackRepository caches what it found, so a newly published pack needs new services, as a restart would.</summary>
    private void Build()
    {
        // The services are rebuilt together in Build, so the engine, the repository and both
        // services see the same packs.
        var engine = new DeploymentEngine(_paths, new BackupStore(_paths, NullLogger<BackupStore>.Instance), NullLogger<DeploymentEngine>.Instance);
        var packs = new PackRepository(_paths, NullLogger<PackRepository>.Instance);
        _frameGen = new FrameGenDeploymentService(packs, engine, new LegacyDeploymentReader(NullLogger<LegacyDeploymentReader>.Instance, []), NullLogger<FrameGenDeploymentService>.Instance);
        // Smooth Motion and DLSS5 are not deployed here, so their services are never called.
        _service = new AssetMaintenanceService(new GameLibraryStore(_paths, NullLogger<GameLibraryStore>.Instance), engine, packs,
            _frameGen, null!, null!, NullLogger<AssetMaintenanceService>.Instance);
    }

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private async Task<string> DeployedGameAsync(string name)
    {
        var target = Directory.CreateDirectory(Path.Combine(_root, name)).FullName;
        Assert.True((await _frameGen.DeployAsync(target, FrameGenOptions.Default, null!, default)).IsSuccess);
        return target;
    }

    private void PublishNewerPack()
    {
        // The shipped pack, found relative to the test output folder.
        var shipped = Path.Combine(AppContext.BaseDirectory, "../../../../../packs/framegen.proxy");
        var newer = Directory.CreateDirectory(Path.Combine(_paths.PacksDirectory, "framegen.proxy")).FullName;
        foreach (var file in Directory.GetFiles(shipped))
        {
            File.Copy(file, Path.Combine(newer, Path.GetFileName(file)));
        }

        var manifest = Path.Combine(newer, "pack.json");
        // Bumps the copy to 1.0.1 so the data folder's pack is newer. This relies on the
        // manifest's exact spacing; otherwise Replace changes nothing.
        File.WriteAllText(manifest, File.ReadAllText(manifest).Replace("\"version\": \"1.0.0\"", "\"version\": \"1.0.1\""));
        Build();
    }

    [Fact]
    public async Task Detect_lists_only_older_pack_deployments_and_clear_restores_them_or_names_the_reason()
    {
        var old = await DeployedGameAsync("Old");
        var changed = await DeployedGameAsync("Changed");
        PublishNewerPack();
        // Deployed after the publish, so it uses the newer pack and must not be listed.
        var current = await DeployedGameAsync("Current");
        File.WriteAllText(Path.Combine(changed, "version.dll"), "changed by the user");
        // The later write time together with changed content marks the file as the user's, so
        // clearing must refuse it.
        File.SetLastWriteTimeUtc(Path.Combine(changed, "version.dll"), DateTime.UtcNow.AddMinutes(1));
        GameEntry Game(string target) => new(target, Path.GetFileName(target), LauncherKind.Manual, target, null, target, GraphicsApi.Unknown, null, true);
        await new GameLibraryStore(_paths, NullLogger<GameLibraryStore>.Instance).SaveAsync(new GameLibrary { Manual = [Game(old), Game(changed), Game(current)] }, default);

        var report = await _service.DetectAsync(default);
        // Only the two games deployed from the older pack are listed, in library order.
        Assert.Equal([old, changed], report.Items.Select(item => item.TargetDirectory));
        Assert.Equal((2, 2), (report.GameCount, report.CountFor(AssetFamily.FrameGen)));

        var steps = new List<AssetMaintenanceProgress>();
        var result = await _service.ClearAsync(report, new SyncProgress(steps), default);

        // Both are processed, but only one is cleared. The changed game fails with Conflict and is
        // not cancelled.
        Assert.Equal((2, 1, false), (result.Processed, result.Cleared, result.Cancelled));
        // Progress is reported once per item, counting from 1.
        Assert.Equal([1, 2], steps.Select(step => step.Current));
        var failure = Assert.Single(result.Failures);
        Assert.Equal((changed, ErrorCode.Conflict), (failure.TargetDirectory, failure.Code));
        Assert.False(File.Exists(Path.Combine(old, "framegen.ini")));
        // A failed clear leaves the game still listed as outdated.
        Assert.Equal([changed], (await _service.DetectAsync(default)).Items.Select(item => item.TargetDirectory));
    }

    [Fact]
    public async Task Clear_stops_at_a_cancel_with_the_count_processed()
    {
        var report = new AssetUpdateReport([new AssetUpdateItem(AssetFamily.FrameGen, "Old", await DeployedGameAsync("Old"), null)]);

        // With an already-cancelled token nothing is processed, and the result says cancelled.
        var result = await _service.ClearAsync(report, new SyncProgress([]), new CancellationToken(canceled: true));

        Assert.Equal((0, true), (result.Processed, result.Cancelled));
    }

    /// <summary>
    /// Records synchronously. Progress&lt;T&gt; would post to a context, leaving steps possibly
    /// incomplete when ClearAsync returns.
    /// </summary>
    private sealed class SyncProgress(List<AssetMaintenanceProgress> steps) : IProgress<AssetMaintenanceProgress>
    {
        public void Report(AssetMaintenanceProgress value) => steps.Add(value);
    }
}
