using FrameGenManagerNext.Core.Features.Library;
using FrameGenManagerNext.Domain.Library;
using FrameGenManagerNext.Infrastructure.Library;
using FrameGenManagerNext.Infrastructure.Paths;
using Microsoft.Extensions.Logging.Abstractions;

namespace FrameGenManagerNext.Tests.Library;

public sealed class GameLibraryTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("fgm-lib-").FullName;
    private readonly AppPaths _paths;

    /// <summary>
    /// Data lives in a subfolder, so the fake game folders sit beside it under the same temp root.
    /// </summary>
    public GameLibraryTests() => _paths = new AppPaths(Path.Combine(_root, "data"));

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// Creates an empty file, along with any folders it needs, under the temp root.
    /// </summary>
    private string Touch(params string[] parts)
    {
        var path = Path.Combine([_root, .. parts]);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, []);
        return path;
    }

    /// <summary>
    /// A Steam library entry: the install folder plus an appmanifest giving appid, name and
    /// installdir.
    /// </summary>
    private void SteamApp(string library, string id, string name)
    {
        Directory.CreateDirectory(Path.Combine(_root, library, "steamapps", "common", name));
        File.WriteAllText(Path.Combine(_root, library, "steamapps", $"appmanifest_{id}.acf"),
            $"\"AppState\" {{ \"appid\" \"{id}\" \"name\" \"{name}\" \"installdir\" \"{name}\" }}");
    }

    private GameLibraryStore Store() => new(_paths, NullLogger<GameLibraryStore>.Instance);

    private GameLibraryService Service(IGameProbe probe, params GameCandidate[] found) =>
        new([new FoundScanner(found)], probe, Store(), NullLogger<GameLibraryService>.Instance);

    /// <summary>
    /// The newer layout lists each library under a "path" key. The older one maps numeric keys
    /// straight to paths, next to other keys. The root library is read in both.
    /// </summary>
    [Theory]
    [InlineData("\"libraryfolders\" { \"0\" { \"path\" \"{R}\" } \"1\" { \"path\" \"{L}\" } }")]
    [InlineData("\"LibraryFolders\" { \"TimeNextStatsReport\" \"1\" \"1\" \"{L}\" }")]
    public void Steam_ScanFromRoot_reads_the_root_and_the_libraries_of_both_vdf_layouts(string vdf)
    {
        SteamApp("Steam", "20", "Beta");
        SteamApp("Lib2", "10", "Alpha");
        File.WriteAllText(Path.Combine(_root, "Steam", "steamapps", "libraryfolders.vdf"),
            vdf.Replace("{R}", Path.Combine(_root, "Steam")).Replace("{L}", Path.Combine(_root, "Lib2")));

        var games = new SteamGameScanner(NullLogger<SteamGameScanner>.Instance).ScanFromRoot(Path.Combine(_root, "Steam"));

        // Games come back sorted by name across libraries. The root, though listed in the first
        // layout, yields Beta only once.
        Assert.Equal(["Alpha:10", "Beta:20"], games.Select(game => $"{game.Name}:{game.AppId}"));
        Assert.All(games, game => Assert.True(Directory.Exists(game.InstallDirectory)));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Scan_probes_the_found_folders_and_saves_them_skipping_a_null_probe_result(bool nullForBar)
    {
        // The shipping exe under Binaries/Win64, with d3d12.dll beside it, should be picked as the
        // render exe with Direct3D12.
        var exe = Touch("Foo", "Foo", "Binaries", "Win64", "Foo-Win64-Shipping.exe");
        Touch("Foo", "Foo", "Binaries", "Win64", "d3d12.dll");
        Touch("Bar", "Bar.exe");
        IGameProbe probe = new GameProbe(NullLogger<GameProbe>.Instance);
        if (nullForBar) probe = new NullProbeFor("Bar", probe);

        // The folder for "Gone" is never created, so it must be left out of the saved library.
        var result = await Service(probe,
            new GameCandidate("Foo", Path.Combine(_root, "Foo"), LauncherKind.Steam, "4242"),
            new GameCandidate("Bar", Path.Combine(_root, "Bar"), LauncherKind.Loose, null),
            new GameCandidate("Gone", Path.Combine(_root, "Gone"), LauncherKind.Loose, null))
            .ScanAsync(null, CancellationToken.None);

        var saved = await Store().LoadAsync(CancellationToken.None);
        // Saved in name order, not candidate order. A null probe result drops that game instead of
        // failing the scan.
        Assert.Equal(nullForBar ? new[] { "Foo" } : ["Bar", "Foo"], saved.Scanned.Select(game => game.Name));
        Assert.Equal(result.Library.Scanned.Count, saved.Scanned.Count);
        // Steam games get the id "steam:" plus the app id.
        var foo = saved.Scanned.Single(game => game.Id == "steam:4242");
        Assert.Equal((exe, GraphicsApi.Direct3D12), (foo.RenderExePath, foo.GraphicsApi));
    }

    [Fact]
    public async Task Add_remove_bring_back_and_set_target_round_trip_through_library_json()
    {
        var exe = Touch("Manual", "Game.exe");
        var other = Touch("Manual", "bin", "Game-DX12.exe");
        var service = Service(new GameProbe(NullLogger<GameProbe>.Instance));

        var id = (await service.AddManualAsync(exe, CancellationToken.None)).Manual.Single().Id;
        // Removal keeps the entry in the library as removed, hidden from the visible games.
        await service.RemoveAsync(id, CancellationToken.None);
        var removed = await Store().LoadAsync(CancellationToken.None);
        Assert.Empty(removed.EnumerateVisibleGames());
        Assert.Equal(exe, removed.EnumerateRemovedGames().Single().RenderExePath);

        // Un-ignoring brings the removed game back.
        await service.SetIgnoredAsync(id, false, CancellationToken.None);
        // Upper-cased on purpose: ids are matched regardless of case.
        await service.SetTargetAsync(id.ToUpperInvariant(), other, CancellationToken.None);

        var game = (await Store().LoadAsync(CancellationToken.None)).EnumerateVisibleGames().Single();
        // The target directory follows the new exe's folder.
        Assert.Equal((id, other, Path.GetDirectoryName(other)), (game.Id, game.RenderExePath, game.TargetDirectory));
        // A non-exe file is rejected with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => service.AddManualAsync(Touch("Manual", "x.txt"), CancellationToken.None));
    }

    [Fact]
    public async Task Scan_keeps_a_manual_add_saved_while_its_probing_was_held_back()
    {
        Touch("Bar", "Bar.exe");
        var exe = Touch("Manual", "Game.exe");
        var probe = new HeldProbe(new GameProbe(NullLogger<GameProbe>.Instance));
        var service = Service(probe, new GameCandidate("Bar", Path.Combine(_root, "Bar"), LauncherKind.Loose, null));

        // The scan is held inside probing while a manual add is saved. The scan's own save must
        // not overwrite that add.
        var scan = service.ScanAsync(null, CancellationToken.None);
        await probe.Started.Task;
        await service.AddManualAsync(exe, CancellationToken.None);
        probe.Release.SetResult();
        await scan;

        var saved = await Store().LoadAsync(CancellationToken.None);
        Assert.Equal(exe, saved.Manual.Single().RenderExePath);
        Assert.Equal(["Bar"], saved.Scanned.Select(game => game.Name));
    }

    [Fact]
    public async Task SteamCover_finds_the_local_librarycache_cover_without_downloading()
    {
        SteamApp("Steam", "4242", "Foo");
        var cover = Touch("Steam", "appcache", "librarycache", "4242_header.jpg");
        var covers = new SteamCoverService(_paths, NullLogger<SteamCoverService>.Instance);
        GameEntry Entry(string appId) => new("steam:" + appId, "Foo", LauncherKind.Steam,
            Path.Combine(_root, "Steam", "steamapps", "common", "Foo"), null, _root, GraphicsApi.Unknown, appId, false);

        // With downloads off, the cover is found by app id in appcache/librarycache under the
        // Steam root. An unknown id gives null.
        Assert.Equal(cover, await covers.GetCoverPathAsync(Entry("4242"), CancellationToken.None, allowDownload: false));
        Assert.Null(await covers.GetCoverPathAsync(Entry("4243"), CancellationToken.None, allowDownload: false));
    }

    private sealed class FoundScanner(GameCandidate[] found) : IGameScanner
    {
        public LauncherKind Launcher => LauncherKind.Loose;

        public Task<IReadOnlyList<GameCandidate>> ScanAsync(CancellationToken cancellationToken) =>
            Task.FromResult<IReadOnlyList<GameCandidate>>(found);
    }

    private sealed class NullProbeFor(string name, IGameProbe inner) : IGameProbe
    {
        public Task<GameEntry?> ProbeAsync(GameCandidate candidate, CancellationToken cancellationToken) =>
            candidate.Name == name ? Task.FromResult<GameEntry?>(null) : inner.ProbeAsync(candidate, cancellationToken);

        public Task<GameEntry?> ProbeManualAsync(string exePath, CancellationToken cancellationToken) =>
            inner.ProbeManualAsync(exePath, cancellationToken);
    }

    private sealed class HeldProbe(IGameProbe inner) : IGameProbe
    {
        /// <summary>
        /// Asynchronous continuations keep the test's code after "await Started.Task" from running
        /// inline inside the probe's TrySetResult.
        /// </summary>
        public TaskCompletionSource Started { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public TaskCompletionSource Release { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public async Task<GameEntry?> ProbeAsync(GameCandidate candidate, CancellationToken cancellationToken)
        {
            Started.TrySetResult();
            await Release.Task;
            return await inner.ProbeAsync(candidate, cancellationToken);
        }

        public Task<GameEntry?> ProbeManualAsync(string exePath, CancellationToken cancellationToken) =>
            inner.ProbeManualAsync(exePath, cancellationToken);
    }
}
