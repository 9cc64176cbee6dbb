using FrameGenManagerNext.Domain.Gpu;
using FrameGenManagerNext.Infrastructure.Gpu;
using FrameGenManagerNext.Infrastructure.Processes;
using Microsoft.Extensions.Logging.Abstractions;

namespace FrameGenManagerNext.Tests.Gpu;

/// <summary>The GPU page's lookup over the real probe and process runner, with stubs/nvidia-smi on PATH.</summary>
[Collection("Environment")]
public sealed class GpuServiceTests
{
    [Fact]
    public async Task A_supported_adapter_gives_its_name_driver_route_and_gates()
    {
        // Two adapters, each as name|driver|capability. Only the first is reported, and its
        // capability 8.6 gives the Sm86 route.
        using var gpu = new FakeGpu("NVIDIA GeForce RTX 3080|616.64|8.6;NVIDIA GeForce RTX 2060|616.64|7.5");

        var info = await FakeGpu.Service().GetAsync(default);

        // A supported adapter has no diagnostic, and both gates are Supported.
        Assert.Equal(new GpuInfo("NVIDIA GeForce RTX 3080", "616.64", GpuRoute.Sm86, null, GpuFeatureGate.Supported, GpuFeatureGate.Supported), info);
    }

    /// <summary>
    /// A GTX 16 card still gets a route. An empty list and a missing nvidia-smi both give the same
    /// diagnostic. A failing driver gives Unknown, with the stub's exit code 9 and message.
    /// </summary>
    [Theory]
    [InlineData("NVIDIA GeForce GTX 1660 SUPER|616.64|7.5", false, true, GpuRoute.Gtx16, null)]
    [InlineData("", false, true, GpuRoute.Unsupported, "No NVIDIA display adapter found")]
    [InlineData("NVIDIA GeForce RTX 3080|616.64|8.6", false, false, GpuRoute.Unsupported, "No NVIDIA display adapter found")]
    [InlineData("NVIDIA GeForce RTX 3080|616.64|8.6", true, true, GpuRoute.Unknown, "nvidia-smi failed (9): NVIDIA-SMI has failed")]
    public async Task Other_adapters_and_failures_give_a_route_and_a_diagnostic_not_an_exception(string gpus, bool driverDown, bool installed, GpuRoute route, string? diagnostic)
    {
        using var gpu = new FakeGpu(gpus, driverDown, installed);

        var info = await FakeGpu.Service().GetAsync(default);

        Assert.Equal(route, info.Route);
        // Smooth Motion is never Supported in any of these cases.
        Assert.NotEqual(GpuFeatureGate.Supported, info.SmoothMotion);
        // StartsWith, because the diagnostic may carry more text after the expected opening.
        if (diagnostic is null) Assert.Null(info.Diagnostic); else Assert.StartsWith(diagnostic, info.Diagnostic);
    }
}

/// <summary>Puts stubs/nvidia-smi first on PATH, answering for the given adapters; Dispose puts PATH back.</summary>
internal sealed class FakeGpu : IDisposable
{
    /// <summary>
    /// Read once at construction, so Dispose puts back PATH as it was before the stub was put in
    /// front.
    /// </summary>
    private readonly string? _path = Environment.GetEnvironmentVariable("PATH");

    /// <summary>
    /// PATH and the FGM_FAKE_* variables are process-wide, so tests using this stay in the
    /// "Environment" collection and do not run in parallel.
    /// </summary>
    public FakeGpu(string gpus, bool driverDown = false, bool installed = true)
    {
        // Walks up from the test output folder to the folder holding the solution file. If none is
        // found, Parent goes null and the loop throws.
        var stub = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(stub.FullName, "FrameGenManagerNext.slnx"))) stub = stub.Parent!;
        // When not installed, PATH is replaced entirely, so no nvidia-smi can be found anywhere.
        Environment.SetEnvironmentVariable("PATH", installed ? Path.Combine(stub.FullName, "stubs", "nvidia-smi") + Path.PathSeparator + _path : "/nonexistent");
        Environment.SetEnvironmentVariable("FGM_FAKE_GPUS", gpus);
        // Setting null removes the variable rather than leaving it empty.
        Environment.SetEnvironmentVariable("FGM_FAKE_DRIVER_DOWN", driverDown ? "1" : null);
    }

    /// <summary>
    /// A fresh service each time, over the real process runner, so nothing is cached between cases.
    /// </summary>
    public static GpuService Service() => new(new NvidiaSmiGpuProbe(new ProcessRunner(NullLogger<ProcessRunner>.Instance), NullLogger<NvidiaSmiGpuProbe>.Instance), NullLogger<GpuService>.Instance);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("PATH", _path);
        Environment.SetEnvironmentVariable("FGM_FAKE_GPUS", null);
        Environment.SetEnvironmentVariable("FGM_FAKE_DRIVER_DOWN", null);
    }
}
