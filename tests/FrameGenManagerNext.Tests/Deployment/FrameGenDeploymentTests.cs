using FrameGenManagerNext.Core.Features.Framegen;
using FrameGenManagerNext.Domain.Deployment;
using FrameGenManagerNext.Domain.Errors;
using FrameGenManagerNext.Infrastructure.Deployment;
using FrameGenManagerNext.Infrastructure.Legacy;
using FrameGenManagerNext.Infrastructure.Packs;
using FrameGenManagerNext.Infrastructure.Paths;
using Microsoft.Extensions.Logging.Abstractions;

namespace FrameGenManagerNext.Tests.Deployment;

/// <summary>The shipped framegen.proxy pack, found through the repository root, over the real engine.</summary>
public sealed class FrameGenDeploymentTests : IDisposable
{
    /// <summary>
    /// Non-empty content tells the game's file apart from the pack's zero-byte proxy.
    /// </summary>
    private static readonly byte[] Original = "the game's own version.dll"u8.ToArray();
    /// <summary>
    /// xUnit creates an instance per test, so each test gets its own root, deleted in Dispose.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "fgm-fg-" + Guid.NewGuid().ToString("N"));
    private readonly string _game;
    private readonly FrameGenDeploymentService _service;

    public FrameGenDeploymentTests()
    {
        _game = Directory.CreateDirectory(Path.Combine(_root, "game")).FullName;
        // The default service knows no legacy backup roots.
        _service = Service([]);
    }

    private FrameGenDeploymentService Service(IReadOnlyList<string> legacyBackupRoots)
    {
        var paths = new AppPaths(Path.Combine(_root, "data"));
        var engine = new DeploymentEngine(paths, new BackupStore(paths, NullLogger<BackupStore>.Instance), NullLogger<DeploymentEngine>.Instance);
        return new FrameGenDeploymentService(new PackRepository(paths, NullLogger<PackRepository>.Instance), engine,
            new LegacyDeploymentReader(NullLogger<LegacyDeploymentReader>.Instance, legacyBackupRoots), NullLogger<FrameGenDeploymentService>.Instance);
    }

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private string At(string name) => Path.Combine(_game, name);

    private async Task<DeploymentState> StateAsync() => (await _service.InspectAsync(_game, FrameGenOptions.Default, default)).Value!.State;

    [Fact]
    public async Task Deploy_over_a_game_file_then_redeploy_and_restore_gives_the_original_back()
    {
        File.WriteAllBytes(At("version.dll"), Original);
        Assert.Equal(DeploymentState.NotDeployed, await StateAsync());

        var report = await _service.DeployAsync(_game, FrameGenOptions.Default, null!, default);
        Assert.True(report.IsSuccess, report.Error?.Diagnostic);
        // Two files are written, the proxy version.dll and framegen.ini, and only the existing
        // version.dll is backed up.
        Assert.Equal((2, 1), (report.Value!.FilesWritten, report.Value.FilesBackedUp));
        Assert.Empty(File.ReadAllBytes(At("version.dll")));
        Assert.Contains("MaxGeneratedFrames=3", File.ReadAllText(At("framegen.ini")));
        Assert.Equal(DeploymentState.Installed, await StateAsync());

        // An update keeps the first backup: the deployed proxy must not become the "original".
        var again = await _service.DeployAsync(_game, FrameGenOptions.Default with { Engine = "XeSS" }, null!, default);
        Assert.Equal(0, again.Value!.FilesBackedUp);

        var restore = await _service.RestoreAsync(_game, null!, default);
        // version.dll comes back from backup and framegen.ini, which had no original, is removed.
        Assert.Equal((1, 1, 0), (restore.Value!.RestoredFiles, restore.Value.RemovedFiles, restore.Value.Conflicts));
        Assert.Equal(Original, File.ReadAllBytes(At("version.dll")));
        Assert.False(File.Exists(At("framegen.ini")));
        Assert.Equal(DeploymentState.NotDeployed, await StateAsync());
    }

    [Fact]
    public async Task Moving_the_proxy_to_another_slot_puts_the_first_slot_back()
    {
        File.WriteAllBytes(At("version.dll"), Original);
        await _service.DeployAsync(_game, FrameGenOptions.Default, null!, default);

        // Moving the slot restores version.dll from its backup and writes the empty proxy as
        // winmm.dll.
        Assert.True((await _service.DeployAsync(_game, FrameGenOptions.Default with { ProxySlot = "winmm.dll" }, null!, default)).IsSuccess);
        Assert.Equal(Original, File.ReadAllBytes(At("version.dll")));
        Assert.Empty(File.ReadAllBytes(At("winmm.dll")));

        var restore = await _service.RestoreAsync(_game, null!, default);
        // version.dll is already original, so restore only removes winmm.dll and framegen.ini.
        Assert.Equal((0, 2, 0), (restore.Value!.RestoredFiles, restore.Value.RemovedFiles, restore.Value.Conflicts));
        Assert.Equal(["version.dll"], Directory.GetFiles(_game).Select(Path.GetFileName));
    }

    [Fact]
    public async Task A_file_changed_after_deploy_is_a_conflict_until_a_forced_restore()
    {
        File.WriteAllBytes(At("version.dll"), Original);
        Assert.True((await _service.DeployAsync(_game, FrameGenOptions.Default, null!, default)).IsSuccess);
        File.WriteAllText(At("version.dll"), "changed by the user");
        // The content and the write time both differ from what was deployed.
        File.SetLastWriteTimeUtc(At("version.dll"), DateTime.UtcNow.AddMinutes(1));
        Assert.Equal(DeploymentState.Conflict, await StateAsync());

        // Without force, the conflicted file is reported and left as the user made it.
        var restore = await _service.RestoreAsync(_game, null!, default);
        Assert.Equal(1, restore.Value!.Conflicts);
        Assert.Equal(["version.dll"], restore.Value.ConflictedFiles!);
        Assert.Equal("changed by the user", File.ReadAllText(At("version.dll")));

        var forced = await _service.RestoreAsync(_game, null!, default, force: true);
        Assert.Equal((1, 0), (forced.Value!.RestoredFiles, forced.Value.Conflicts));
        Assert.Equal(Original, File.ReadAllBytes(At("version.dll")));
    }

    [Fact]
    public async Task Clean_removes_unrecorded_proxy_files_keeps_changed_ones_and_unlocks_deploy()
    {
        // An unrecorded install: empty proxies and an ini match the pack, but dxgi.dll holds
        // foreign content.
        File.WriteAllBytes(At("winmm.dll"), []);
        File.WriteAllBytes(At("dxgi.dll"), Original);
        File.WriteAllText(At("framegen.ini"), "[FrameGeneration]");
        File.WriteAllBytes(At("version.dll"), []);
        Assert.Equal(DeploymentState.InstalledWithoutManifest, await StateAsync());
        // Deploy is refused while such an unrecorded install is present.
        Assert.Equal(ErrorCode.LegacyInstallPresent, (await _service.DeployAsync(_game, FrameGenOptions.Default, null!, default)).Error!.Code);

        var clean = await _service.CleanAsync(_game, null!, default);
        Assert.True(clean.IsSuccess, clean.Error?.Diagnostic);
        // winmm.dll, framegen.ini and version.dll are removed; dxgi.dll is kept and counted as a
        // conflict.
        Assert.Equal((3, 1), (clean.Value!.RemovedFiles, clean.Value.Conflicts));
        // The app data folder is filtered out so only the game folder is compared.
        Assert.Equal(["dxgi.dll", "game"], Directory.GetFileSystemEntries(_root, "*", SearchOption.AllDirectories)
            .Where(path => !path.Contains("data")).Select(Path.GetFileName).Order());
        Assert.Equal(ErrorCode.NothingToUninstall, (await _service.CleanAsync(_game, null!, default)).Error!.Code);

        Assert.True((await _service.DeployAsync(_game, FrameGenOptions.Default, null!, default)).IsSuccess);
        // Once a recorded deployment exists, Clean refuses with Conflict.
        Assert.Equal(ErrorCode.Conflict, (await _service.CleanAsync(_game, null!, default)).Error!.Code);
    }

    /// <summary>
    /// An old tool's manifests that are not objects, or hold values of another kind, are passed
    /// over; they used to throw out of the whole scan.
    /// </summary>
    [Fact]
    public async Task Legacy_manifests_of_another_shape_are_passed_over_and_a_good_one_is_cleaned()
    {
        string backups = Path.Combine(_root, "legacy");
        // Lowercase hex, as these legacy manifests are written.
        string sha = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Original)).ToLowerInvariant();
        // The manifests are, in order, an array, an object with a numeric game_dir, and a good
        // manifest whose files list mixes a number, a numeric rel_path and one valid entry.
        string[] manifests =
        [
            "[]",
            """{ "game_dir": 5 }""",
            $$"""{ "game_dir": {{System.Text.Json.JsonSerializer.Serialize(_game)}}, "files": [1, { "rel_path": 2, "deployed_sha256": "{{sha}}" }, { "rel_path": "nvngx.dll", "deployed_sha256": "{{sha}}" }] }""",
        ];
        for (int index = 0; index < manifests.Length; index++)
        {
            // Each manifest gets its own numbered subfolder under the legacy root.
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(backups, index.ToString())).FullName, "manifest.json"), manifests[index]);
        }
        File.WriteAllBytes(At("nvngx.dll"), Original);
        var service = Service([backups]);

        Assert.Equal(DeploymentState.InstalledWithoutManifest, (await service.InspectAsync(_game, FrameGenOptions.Default, default)).Value!.State);
        // Only the single valid entry, nvngx.dll, is cleaned.
        Assert.Equal(1, (await service.CleanAsync(_game, null!, default)).Value!.RemovedFiles);
        Assert.False(File.Exists(At("nvngx.dll")));
    }

    /// <summary>
    /// evil.dll is not a catalogued slot, and 4 frames is refused while 3 and 5 are accepted.
    /// </summary>
    [Theory]
    [InlineData("evil.dll", 3)]
    [InlineData("version.dll", 4)]
    public async Task Options_outside_the_catalog_are_refused(string proxySlot, int maxGeneratedFrames)
    {
        var options = FrameGenOptions.Default with { ProxySlot = proxySlot, MaxGeneratedFrames = maxGeneratedFrames };

        Assert.Equal(ErrorCode.InvalidArgument, (await _service.DeployAsync(_game, options, null!, default)).Error!.Code);
        // A refused option writes nothing into the game folder.
        Assert.Empty(Directory.GetFiles(_game));
    }
}
