/*
 * Runs the Smooth Motion deployment service end to end against a driver profile database kept in a
 * plain text file under a fresh temporary root for each test. The constructor points the loaded
 * native library at that file, then wires the profile store, backup-backed deployment engine, pack
 * repository and NvApiSmoothMotion into the service. Each test seeds the driver file with Driver,
 * calls the service or NvApiSmoothMotion, and checks the outcome with Value and file existence.
 * The Environment collection serialises these tests, because every constructor repoints the single
 * static export at its own file.
 */
using System.Runtime.InteropServices;
using FrameGenManagerNext.Core.Features.SmoothMotion;
using FrameGenManagerNext.Domain.Deployment;
using FrameGenManagerNext.Domain.Errors;
using FrameGenManagerNext.Domain.Gpu;
using FrameGenManagerNext.Infrastructure.Deployment;
using FrameGenManagerNext.Infrastructure.Packs;
using FrameGenManagerNext.Infrastructure.Paths;
using FrameGenManagerNext.Infrastructure.SmoothMotion;
using FrameGenManagerNext.Tests.Gpu;
using Microsoft.Extensions.Logging.Abstractions;

namespace FrameGenManagerNext.Tests.SmoothMotion;

/// <summary>
/// The Smooth Motion page's service over the real engine, the shipped packs, NvApiSmoothMotion and
/// NvApiSession, with the nvapi64 stand-in keeping the driver profiles in a file and an RTX 3080 on
/// the nvidia-smi stand-in.
/// </summary>
[Collection("Environment")]
public sealed class SmoothMotionTests : IDisposable
{
    private const string Component = "SmoothMotionUnlock.dll";
    private const string Dedicated = "FrameGen Manager - Game";

    /// <summary>
    /// Marshals the path as UTF-8 for the native export.
    /// </summary>
    private delegate void SetDatabase([MarshalAs(UnmanagedType.LPUTF8Str)] string path);

    /// <summary>Loaded once and kept loaded: its soname makes NvApiSession's "nvapi64.dll" find it.</summary>
    private static readonly SetDatabase UseDatabase = Marshal.GetDelegateForFunctionPointer<SetDatabase>(
        NativeLibrary.GetExport(NativeLibrary.Load(Path.Combine(AppContext.BaseDirectory, "libnvapi64.so")), "nvapi_stub_db"));

    /// <summary>
    /// The random hex suffix gives each test instance its own root, so tests never share files and
    /// Dispose can delete the whole tree.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "fgm-sm-" + Guid.NewGuid().ToString("N"));
    private readonly string _game;
    private readonly string _exe;
    private readonly string _db;
    /// <summary>
    /// Held only so Dispose can release it; the service gets its GPU from FakeGpu.Service().
    /// </summary>
    private readonly FakeGpu _gpu = new("NVIDIA GeForce RTX 3080|616.64|8.6");
    private readonly NvApiSmoothMotion _nvapi;
    private readonly SmoothMotionDeploymentService _service;

    public SmoothMotionTests()
    {
        _game = Directory.CreateDirectory(Path.Combine(_root, "game")).FullName;
        _exe = Path.Combine(_game, "Game.exe");
        _db = Path.Combine(_root, "drs.txt");
        // Has to run before any driver call, so that every read and write in this test goes to
        // this test's file.
        UseDatabase(_db);
        var paths = new AppPaths(Path.Combine(_root, "data"));
        _nvapi = new NvApiSmoothMotion(new SmProfileStore(paths, NullLogger<SmProfileStore>.Instance), NullLogger<NvApiSmoothMotion>.Instance);
        var engine = new DeploymentEngine(paths, new BackupStore(paths, NullLogger<BackupStore>.Instance), NullLogger<DeploymentEngine>.Instance);
        _service = new SmoothMotionDeploymentService(FakeGpu.Service(), new PackRepository(paths, NullLogger<PackRepository>.Instance), engine, _nvapi, NullLogger<SmoothMotionDeploymentService>.Instance);
    }

    public void Dispose()
    {
        _gpu.Dispose();
        Directory.Delete(_root, recursive: true);
    }

    /// <summary>
    /// Every file starts with the base profile; each later line belongs to the nearest "profile"
    /// line above it, which is how Value assigns settings to profiles.
    /// </summary>
    private void Driver(params string[] lines) => File.WriteAllLines(_db, ["profile Base Profile", .. lines]);

    /// <summary>The Smooth Motion value the driver file holds for a profile; null when unset.</summary>
    private uint? Value(string profile)
    {
        string? current = null;
        foreach (var line in File.ReadAllLines(_db))
        {
            // "profile " is 8 characters and "setting b0d384c0 " is 17, so the slices give the
            // name and the number; "setting b0d384c0 1" yields 1. Only the first matching setting
            // in the profile counts.
            if (line.StartsWith("profile ")) current = line[8..];
            else if (current == profile && line.StartsWith("setting b0d384c0 ")) return uint.Parse(line[17..]);
        }
        return null;
    }

    [Fact]
    public async Task Enable_then_restore_puts_back_the_users_setting_and_removes_the_component()
    {
        // A user profile already binds game.exe by bare name and holds 0, so enable should write 1
        // into that profile rather than the dedicated one, and restore should put the 0 back.
        Driver("profile User Game", "app game.exe", "setting b0d384c0 0");

        var enable = await _service.EnableAsync("Game", _game, _exe, null, default);
        Assert.True(enable.IsSuccess, enable.Error?.Diagnostic);
        Assert.Equal(1u, Value("User Game"));
        var inspection = (await _service.InspectAsync("Game", _game, _exe, default)).Value!;
        Assert.Equal((DeploymentState.Installed, GpuRoute.Sm86, "smooth-motion.rtx30", true, "User Game"),
            (inspection.Component, inspection.Route, inspection.PackId, inspection.Setting.Enabled, inspection.Setting.Profile));

        var restore = await _service.RestoreAsync("Game", _game, _exe, null, default);
        Assert.True(restore.IsSuccess, restore.Error?.Diagnostic);
        Assert.Equal(0u, Value("User Game"));
        Assert.False(File.Exists(Path.Combine(_game, Component)));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Disable_keeps_the_record_so_restore_still_gives_the_original(bool anotherProfileBindsTheExeMeanwhile)
    {
        // No profile binds the executable, so enable falls back to the dedicated profile.
        Driver();
        Assert.True((await _service.EnableAsync("Game", _game, _exe, null, default)).IsSuccess);
        Assert.Equal(1u, Value(Dedicated));
        if (anotherProfileBindsTheExeMeanwhile)
        {
            // Adds a second profile bound to the full executable path after enable, to show that
            // restore still acts on the recorded profile.
            File.AppendAllLines(_db, ["profile Driver Game", "app " + _exe, "setting b0d384c0 0"]);
        }

        var disable = await _service.DisableAsync("Game", _game, _exe, default);
        Assert.True(disable.IsSuccess, disable.Error?.Diagnostic);
        Assert.Equal(0u, Value(Dedicated));
        Assert.False(File.Exists(Path.Combine(_game, Component)));

        var restore = await _service.RestoreAsync("Game", _game, _exe, null, default);
        Assert.True(restore.IsSuccess, restore.Error?.Diagnostic);
        // The dedicated profile had no value before the first enable, not the 1 the tool wrote.
        Assert.Null(Value(Dedicated));
        // Restore leaves the other profile's 0 alone; without that profile Value finds nothing and
        // returns null.
        Assert.Equal(anotherProfileBindsTheExeMeanwhile ? 0u : null, Value("Driver Game"));
    }

    [Theory]
    [InlineData(false, "")]
    [InlineData(true, "fail ea99498d -1")] // DRS_GetSetting fails, so the read-back after the write mismatches.
    public async Task A_failed_driver_write_rolls_back_the_component_and_the_setting(bool exeKnown, string driverFault)
    {
        // Both cases must end with NvApiCallFailed, no component and no setting in either profile,
        // so any partial write has been undone.
        Driver("profile User Game", "app game.exe", driverFault);

        var enable = await _service.EnableAsync("Game", _game, exeKnown ? _exe : null!, null, default);

        Assert.Equal(ErrorCode.NvApiCallFailed, enable.Error?.Code);
        Assert.False(File.Exists(Path.Combine(_game, Component)));
        Assert.Null(Value("User Game"));
        Assert.Null(Value(Dedicated));
    }

    [Fact]
    public async Task GetStates_reads_several_executables_in_one_session()
    {
        Driver("profile On Game", "app on.exe", "setting b0d384c0 1", "profile Off Game", "app /games/off/off.exe", "setting b0d384c0 0",
            "profile Unset Game", "app unset.exe", "profile " + Dedicated, "app managed.exe", "setting b0d384c0 1");

        // Both none.exe and the null entry match no profile and come back with an empty profile
        // name and an unknown state.
        var states = await _nvapi.GetStatesAsync(["/games/on/on.exe", "/games/off/off.exe", "/games/unset.exe", "/games/managed.exe", "/games/none.exe", null!], default);

        // on.exe matches by bare name and off.exe by full path; only the entry whose profile is
        // named Dedicated is flagged as managed.
        Assert.Equal(new (bool?, string, bool)[] { (true, "On Game", false), (false, "Off Game", false), (null, "Unset Game", false), (true, Dedicated, true), (null, "", false), (null, "", false) },
            states.Select(state => (state.Enabled, state.Profile, state.IsManagedProfile)));
    }
}
