using FrameGenManagerNext.Core.Features.App;
using FrameGenManagerNext.Infrastructure.Paths;

namespace FrameGenManagerNext.Infrastructure.Platform;

/// <summary>
/// The directories of the host's AppPaths, read through IAppEnvironment.
/// </summary>
public sealed class AppEnvironment : IAppEnvironment
{
    private readonly AppPaths _paths;

    public AppEnvironment(AppPaths paths)
    {
        _paths = paths;
    }

    /// <summary>
    /// DataRoot is the AppPaths root under another name. Every other property passes straight
    /// through.
    /// </summary>
    public string DataRoot => _paths.RootDirectory;
    public string LogsDirectory => _paths.LogsDirectory;
    public string PacksDirectory => _paths.PacksDirectory;
    public string BackupsDirectory => _paths.BackupsDirectory;
    public string ConfigDirectory => _paths.ConfigDirectory;
    public bool IsPortable => _paths.IsPortable;
}
