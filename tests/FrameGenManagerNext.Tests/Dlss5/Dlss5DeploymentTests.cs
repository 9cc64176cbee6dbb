using System.Security.Cryptography;
using System.Text;
using FrameGenManagerNext.Core.Features.Dlss5;
using FrameGenManagerNext.Domain.Deployment;
using FrameGenManagerNext.Domain.Errors;
using FrameGenManagerNext.Domain.Ini;
using FrameGenManagerNext.Domain.Library;
using FrameGenManagerNext.Infrastructure.Deployment;
using FrameGenManagerNext.Infrastructure.Dlss5;
using FrameGenManagerNext.Infrastructure.Library;
using FrameGenManagerNext.Infrastructure.Packs;
using FrameGenManagerNext.Infrastructure.Paths;
using FrameGenManagerNext.Infrastructure.Processes;
using Microsoft.Extensions.Logging.Abstractions;

namespace FrameGenManagerNext.Tests.Dlss5;

/// <summary>
/// A test pack root (FGM_PACKS_DIR) holding the DLSS5 pack with the stand-in ReShade setup, over
/// the real engine, offline installer, process runner and ReShade.ini editing.
/// </summary>
[Collection("Environment")]
public sealed class Dlss5DeploymentTests : IDisposable
{
    /// <summary>
    /// Two of the files sit in nested folders, so deploy must create directories.
    /// </summary>
    private static readonly string[] PackFiles = ["gitc-uplift.addon64", "GITC-Uplift/nvngx_dlssnr.dll", "reshade-shaders/Shaders/GITC-Uplift/Uplift.fx"];
    private readonly string _root = Path.Combine(Path.GetTempPath(), "fgm-d5-" + Guid.NewGuid().ToString("N"));
    private readonly string _game;
    private readonly string _exe;
    private readonly string _setup;
    private readonly Dlss5DeploymentService _service;

    public Dlss5DeploymentTests()
    {
        string pack = Path.Combine(_root, "packs", Dlss5DeploymentService.PackId);
        var files = new List<string>();
        foreach (string file in PackFiles)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(pack, file))!);
            File.WriteAllText(Path.Combine(pack, file), "payload of " + file);
            // The size is the character count, which equals the UTF-8 byte count because the names
            // are ASCII.
            files.Add($$"""{ "source": "{{file}}", "target": "{{file}}", "role": "other", "sha256": "{{Sha(Encoding.UTF8.GetBytes("payload of " + file))}}", "size": {{("payload of " + file).Length}} }""");
        }

        _setup = Path.Combine(Directory.CreateDirectory(Path.Combine(pack, "installer")).FullName, "ReShade_Setup.exe");
        // A stub setup from the test output stands in for the ReShade installer.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "stubs", "ReShade_Setup.exe"), _setup);
        // The runInstaller step pins the hash of this copy of the setup.
        File.WriteAllText(Path.Combine(pack, "pack.json"), $$"""
            { "schemaVersion": 1, "id": "{{Dlss5DeploymentService.PackId}}", "version": "1.0.0", "displayName": "DLSS5", "gpuRoutes": ["Sm86"],
              "files": [{{string.Join(",", files)}}],
              "steps": [{ "type": "runInstaller", "arguments": { "source": "installer/ReShade_Setup.exe", "sha256": "{{Sha(File.ReadAllBytes(_setup))}}" } }] }
            """);
        // PackRepository reads this variable on each use, so the test pack root applies to the
        // service built below.
        Environment.SetEnvironmentVariable(PackRepository.PackRootEnvironmentVariable, Path.Combine(_root, "packs"));

        // A space in the folder name exercises quoting of paths passed to the setup.
        _game = Directory.CreateDirectory(Path.Combine(_root, "My Game")).FullName;
        _exe = Path.Combine(_game, "Game.exe");
        // The executable is plain text, so every call passes the graphics API explicitly.
        File.WriteAllText(_exe, "not a PE image");
        var paths = new AppPaths(Path.Combine(_root, "data"));
        _service = new Dlss5DeploymentService(
            new PackRepository(paths, NullLogger<PackRepository>.Instance),
            new DeploymentEngine(paths, new BackupStore(paths, NullLogger<BackupStore>.Instance), NullLogger<DeploymentEngine>.Instance),
            new GraphicsApiProbeService(),
            new ReShadeOfflineInstaller(NullLogger<ReShadeOfflineInstaller>.Instance),
            new ProcessRunner(NullLogger<ProcessRunner>.Instance),
            new ReShadeConfigService(),
            NullLogger<Dlss5DeploymentService>.Instance);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(PackRepository.PackRootEnvironmentVariable, null);
        Directory.Delete(_root, recursive: true);
    }

    private static string Sha(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    private string At(string name) => Path.Combine(_game, name);

    private IniDocument Ini() => IniDocument.Parse(File.ReadAllText(At("ReShade.ini")));

    [Fact]
    public async Task D3D11_install_is_inspected_takes_overlay_keys_and_uninstalls_to_a_clean_folder()
    {
        // A user comment and search path that the install must keep.
        File.WriteAllText(At("ReShade.ini"), "; mine\r\n[GENERAL]\r\nEffectSearchPaths=D:\\MyShaders\\**\r\n");

        // 0x2D is 45, written below as "45,0,0,0"; 0x24 is 36, and 0x100 is 256, which is refused.
        var install = await _service.InstallAsync(_game, _exe, null!, default, new Dlss5InstallOptions(GraphicsApi.Direct3D11, OverlayKey: 0x2D));
        Assert.True(install.IsSuccess, install.Error?.Diagnostic);
        Assert.Equal("ReShade module 'd3d11.dll' was installed.", install.Value!.InstallerOutput);
        Assert.All(PackFiles, file => Assert.True(File.Exists(At(file))));

        var inspection = (await _service.InspectAsync(_game, _exe, default, GraphicsApi.Direct3D11)).Value!;
        Assert.Equal((DeploymentState.Installed, true, "d3d11.dll"), (inspection.FileState, inspection.ReShadePresent, inspection.ReShadeModule));

        Assert.StartsWith("; mine", File.ReadAllText(At("ReShade.ini")));
        // The user's path stays first and the pack's shader path is appended after a comma.
        Assert.Equal(@"D:\MyShaders\**,.\reshade-shaders\Shaders\**", Ini().GetValue("GENERAL", "EffectSearchPaths"));
        Assert.Equal("45,0,0,0", Ini().GetValue("INPUT", "KeyOverlay"));
        Assert.True((await _service.SetOverlayKeyAsync(_game, 0x24, default)).IsSuccess);
        Assert.Equal("36,0,0,0", Ini().GetValue("INPUT", "KeyOverlay"));
        Assert.Equal(ErrorCode.InvalidArgument, (await _service.SetOverlayKeyAsync(_game, 0x100, default)).Error!.Code);

        var uninstall = await _service.UninstallAsync(_game, _exe, null!, default);
        Assert.True(uninstall.Value!.IsClean, uninstall.Value.Message);
        Assert.Contains("The official ReShade uninstaller removed the ReShade module.", uninstall.Value.Message);
        // Uninstall leaves only the executable; ReShade.ini and the log are gone too.
        Assert.Equal([_exe], Directory.GetFileSystemEntries(_game));
    }

    /// <summary>
    /// Shaders the folder held before the install are the user's, not leftovers; they used to keep
    /// the restore from ever completing.
    /// </summary>
    [Fact]
    public async Task Restore_keeps_the_users_own_shaders_and_completes()
    {
        // A shader the user had before the install.
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(At("reshade-shaders/Shaders")).FullName, "Mine.fx"), "the user's shader");
        Assert.True((await _service.InstallAsync(_game, _exe, null!, default, new Dlss5InstallOptions(GraphicsApi.Direct3D11))).IsSuccess);

        var restore = await _service.RestoreAsync(_game, null!, default);
        Assert.Empty(restore.Value!.FileRestore.Leftovers);
        Assert.True(File.Exists(At("reshade-shaders/Shaders/Mine.fx")));
        Assert.Equal(DeploymentState.NotDeployed, (await _service.InspectAsync(_game, _exe, default, GraphicsApi.Direct3D11)).Value!.FileState);
    }

    [Fact]
    public async Task Vulkan_installs_through_the_setup()
    {
        var install = await _service.InstallAsync(_game, _exe, null!, default, new Dlss5InstallOptions(GraphicsApi.Vulkan));

        Assert.True(install.IsSuccess, install.Error?.Diagnostic);
        Assert.Equal("ReShade module 'ReShade (vulkan)' was installed.", install.Value!.InstallerOutput);
        // The Vulkan route registers a layer instead of placing a DLL, so the folder holds no
        // .dll; the overlay key defaults to 36.
        Assert.Contains("Vulkan layer", File.ReadAllText(At("ReShade.log")));
        Assert.Equal("36,0,0,0", Ini().GetValue("INPUT", "KeyOverlay"));
        Assert.Empty(Directory.GetFiles(_game, "*.dll"));
    }

    /// <summary>
    /// A foreign d3d11.dll makes the offline install refuse and the setup fail; a setup that cannot
    /// start used to escape InstallAsync with the pack left deployed.
    /// </summary>
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task A_failing_setup_rolls_the_pack_files_back(bool setupCannotStart)
    {
        // A foreign d3d11.dll that the offline install must refuse to overwrite.
        File.WriteAllText(At("d3d11.dll"), "the game's own d3d11.dll");
        if (setupCannotStart)
        {
            // Without the execute bit the setup cannot start; this uses a Unix file mode.
            File.SetUnixFileMode(_setup, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }

        var install = await _service.InstallAsync(_game, _exe, null!, default,
            new Dlss5InstallOptions(setupCannotStart ? GraphicsApi.Vulkan : GraphicsApi.Direct3D11));

        Assert.Equal(ErrorCode.InstallerFailed, install.Error!.Code);
        // Ordinal order puts "Game.exe" before "d3d11.dll"; only the folder's original files
        // remain.
        Assert.Equal(["Game.exe", "d3d11.dll"], Directory.GetFileSystemEntries(_game).Select(Path.GetFileName).Order(StringComparer.Ordinal));
        Assert.Equal("the game's own d3d11.dll", File.ReadAllText(At("d3d11.dll")));
    }
}
