using FrameGenManagerNext.Domain.Errors;
using FrameGenManagerNext.Domain.Gpu;
using FrameGenManagerNext.Infrastructure.Gpu;
using FrameGenManagerNext.Infrastructure.Paths;
using Microsoft.Extensions.Logging.Abstractions;

namespace FrameGenManagerNext.Tests.Gpu;

public class GpuSpoofServiceTests
{
    [Fact]
    public async Task Without_the_Windows_registry_inspect_reports_no_adapter_and_every_change_fails()
    {
        var root = Directory.CreateTempSubdirectory("fgm-spoof").FullName;
        var service = new GpuSpoofService(new AppPaths(root), NullLogger<GpuSpoofService>.Instance);

        // An unknown name fails with InvalidArgument. The registry is never reached, so this is
        // checked on every OS.
        var unknown = await service.ApplyAsync("NVIDIA GeForce GTX 480", CancellationToken.None);
        Assert.Equal(ErrorCode.InvalidArgument, unknown.Error!.Code);
        // Everything below is checked only off Windows, where no adapter can be found.
        if (OperatingSystem.IsWindows())
        {
            return; // below would write the real registry
        }

        var state = await service.InspectAsync(CancellationToken.None);
        Assert.False(state.AdapterFound);
        Assert.NotNull(state.Diagnostic);
        Assert.NotEmpty(state.Presets);

        var results = new[]
        {
            await service.ApplyAsync(state.Presets[0], CancellationToken.None),
            await service.RestoreAsync(GpuSpoofRestoreTarget.DriverName, CancellationToken.None),
            await service.RestoreAsync(GpuSpoofRestoreTarget.OriginalValue, CancellationToken.None),
        };
        // With no adapter, apply and both restores all fail with GpuSpoofFailed.
        Assert.All(results, result => Assert.Equal(ErrorCode.GpuSpoofFailed, result.Error!.Code));
        // A failed change leaves no state folder under the data root.
        Assert.False(Directory.Exists(Path.Combine(root, "state")));
    }
}
