using FrameGenManagerNext.Core.Features.Framegen;
using FrameGenManagerNext.Domain.Deployment;
using FrameGenManagerNext.Infrastructure.Composition;
using FrameGenManagerNext.Infrastructure.Paths;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace FrameGenManagerNext.Tests.Composition;

/// <summary>
/// Shares a collection with other tests that set process environment variables, so they never run
/// in parallel.
/// </summary>
[Collection("Environment")]
public sealed class CompositionTests
{
    [Fact]
    public async Task The_host_as_App_builds_it_resolves_every_service_and_deploys_and_restores_frame_generation()
    {
        var root = Directory.CreateTempSubdirectory("fgm-host-").FullName;
        var game = Directory.CreateDirectory(Path.Combine(root, "game")).FullName;
        File.WriteAllText(Path.Combine(game, "version.dll"), "original");
        // Set before CreateDefault so the data directory lands under the temp root.
        Environment.SetEnvironmentVariable(AppPaths.DataDirectoryEnvironmentVariable, Path.Combine(root, "data"));
        try
        {
            var paths = AppPaths.CreateDefault();
            paths.EnsureCreated();
            // ValidateOnBuild constructs every registration once, so a constructor the container cannot fill fails here.
            using var host = Host.CreateDefaultBuilder()
                .UseDefaultServiceProvider(options => options.ValidateOnBuild = true)
                .ConfigureServices(services => services.AddFrameGenServices(paths))
                .Build();
            var frameGen = host.Services.GetRequiredService<IFrameGenDeploymentService>();

            // A null progress is passed on purpose; the services must accept it.
            Assert.True((await frameGen.DeployAsync(game, FrameGenOptions.Default, null!, default)).IsSuccess);
            Assert.Equal(DeploymentState.Installed, (await frameGen.InspectAsync(game, FrameGenOptions.Default, default)).Value!.State);
            Assert.True((await frameGen.RestoreAsync(game, null!, default)).IsSuccess);
            Assert.Equal("original", File.ReadAllText(Path.Combine(game, "version.dll")));
            // The backup folder under the overridden data directory shows the variable was
            // honoured.
            Assert.True(Directory.Exists(Path.Combine(root, "data", "backups", "framegen")));
        }
        finally
        {
            // Cleared in finally so later tests in the collection never inherit it.
            Environment.SetEnvironmentVariable(AppPaths.DataDirectoryEnvironmentVariable, null);
            Directory.Delete(root, recursive: true);
        }
    }
}
