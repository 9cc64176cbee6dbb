using FrameGenManagerNext.Core.Features.Reframework;
using FrameGenManagerNext.Domain.Deployment;
using FrameGenManagerNext.Domain.Errors;
using FrameGenManagerNext.Infrastructure.Deployment;
using FrameGenManagerNext.Infrastructure.Packs;
using FrameGenManagerNext.Infrastructure.Paths;
using Microsoft.Extensions.Logging.Abstractions;

namespace FrameGenManagerNext.Tests.Reframework;

/// <summary>The shipped reframework pack, found through the repository root, over the real engine.</summary>
public sealed class ReframeworkDeploymentTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "fgm-ref-" + Guid.NewGuid().ToString("N"));
    private readonly string _game;
    private readonly ReframeworkDeploymentService _service;

    public ReframeworkDeploymentTests()
    {
        _game = Directory.CreateDirectory(Path.Combine(_root, "game")).FullName;
        // Game data that must survive uninstall untouched.
        File.WriteAllText(At("re_chunk_000.pak"), "game data");
        var paths = new AppPaths(Path.Combine(_root, "data"));
        _service = new ReframeworkDeploymentService(new PackRepository(paths, NullLogger<PackRepository>.Instance),
            new DeploymentEngine(paths, new BackupStore(paths, NullLogger<BackupStore>.Instance), NullLogger<DeploymentEngine>.Instance));
    }

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private string At(string name) => Path.Combine(_game, name);

    [Fact]
    public async Task Install_then_uninstall_removes_the_proxy_and_the_runtime_folder()
    {
        var install = await _service.InstallAsync(_game, null!, default);
        Assert.True(install.IsSuccess, install.Error?.Diagnostic);
        Assert.Equal(DeploymentState.Installed, (await _service.InspectAsync(_game, default)).Value!.State);
        // A second install over an existing one fails with AlreadyExists.
        Assert.Equal(ErrorCode.AlreadyExists, (await _service.InstallAsync(_game, null!, default)).Error!.Code);

        // REFramework writes its folder at run time.
        Directory.CreateDirectory(At("reframework/plugins"));
        File.WriteAllText(At("reframework/plugins/log.txt"), "run");

        Assert.True((await _service.UninstallAsync(_game, null!, default)).IsSuccess);
        // Only the game file is left. The folder REFramework made at run time goes too.
        Assert.Equal([At("re_chunk_000.pak")], Directory.GetFileSystemEntries(_game));
    }

    /// <summary>
    /// Another mod's dinput8.dll gives Conflict. With a reframework folder beside it, it reads as
    /// already installed. In both cases the file is left as it was.
    /// </summary>
    [Theory]
    [InlineData(false, ErrorCode.Conflict)]
    [InlineData(true, ErrorCode.AlreadyExists)]
    public async Task Install_skips_when_dinput8_is_taken(bool reframeworkFolder, ErrorCode expected)
    {
        File.WriteAllText(At("dinput8.dll"), "another mod");
        if (reframeworkFolder)
        {
            Directory.CreateDirectory(At("reframework"));
        }

        Assert.Equal(expected, (await _service.InstallAsync(_game, null!, default)).Error!.Code);
        Assert.Equal("another mod", File.ReadAllText(At("dinput8.dll")));
    }
}
