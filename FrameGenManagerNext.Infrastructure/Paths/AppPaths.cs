namespace FrameGenManagerNext.Infrastructure.Paths;

/// <summary>
/// Centralized application filesystem layout.
/// </summary>
/// <remarks>
/// Core and UI code should prefer these paths instead of constructing storage locations ad hoc.
/// </remarks>
public sealed class AppPaths
{
    ///<summary>Environment variable that overrides the default data directory.</summary>
    public const string DataDirectoryEnvironmentVariable = "FGM_DATA_DIR";

    ///<summary>Marker file that switches the application to portable mode.</summary>
    public const string PortableMarkerFileName = "portable.flag";

    ///<summary>Data directory created beside the executable in portable mode.</summary>
    public const string PortableDataDirectoryName = "data";

    /// <summary>Creates an application path layout rooted at a specific directory.</summary>
    public AppPaths(string rootDirectory)
        : this(rootDirectory, isPortable: false) { }

    /// <summary>
    /// Shared by the public constructor and the portable branch of CreateDefault, so only
    /// CreateDefault can produce a layout with IsPortable set to true.
    /// </summary>
    private AppPaths(string rootDirectory, bool isPortable)
    {
        // Rejects null, empty and whitespace roots before any path is derived, so every directory
        // property below always has a real base.
        ArgumentException.ThrowIfNullOrWhiteSpace(rootDirectory);

        // Normalizes relative roots against the current working directory once, so every derived
        // directory stays fixed even if the working directory changes later.
        RootDirectory = Path.GetFullPath(rootDirectory);
        IsPortable = isPortable;
    }

    /// <summary>Gets the root data directory for the application.</summary>
    public string RootDirectory { get; }

    /// <summary>Gets a value indicating whether data is stored beside the executable (portable mode).</summary>
    public bool IsPortable { get; }

    /// <summary>Gets the log directory.</summary>
    public string LogsDirectory => Path.Combine(RootDirectory, "logs");

    /// <summary>Gets the configuration directory.</summary>
    public string ConfigDirectory => Path.Combine(RootDirectory, "config");

    /// <summary>Gets the library cache directory.</summary>
    public string LibraryDirectory => Path.Combine(RootDirectory, "library");

    /// <summary>Gets the locally materialized packs directory.</summary>
    public string PacksDirectory => Path.Combine(RootDirectory, "packs");

    /// <summary>Gets the configuration backup directory.</summary>
    public string BackupsDirectory => Path.Combine(RootDirectory, "backups");

    /// <summary>Gets the cache directory for downloads and temporary artifacts.</summary>
    public string CacheDirectory => Path.Combine(RootDirectory, "cache");

    /// <summary>Gets the persisted state directory.</summary>
    public string StateDirectory => Path.Combine(RootDirectory, "state");

    /// <summary>
    /// Gets the directory used to stage downloaded installer assets before the updater swap.
    /// </summary>
    /// <remarks>
    /// A fixed <b>temporary</b> directory, never the data directory.
    /// </remarks>
    public static string UpdateStagingDirectory => Path.Combine(Path.GetTempPath(), "FrameGen-Manager-Next", "updates");

    /// <summary>
    /// Creates a host path layout from the current process.
    /// </summary>
    /// <param name="applicationDirectory">Directory containing the executable. Defaults to the runtime base directory.</param>
    /// <remarks>
    /// Resolution order: the environment variable, otherwise a portable marker beside the
    /// executable selects the portable profile, otherwise LocalAppData.
    /// </remarks>
    public static AppPaths CreateDefault(string? applicationDirectory = null)
    {
        // The environment variable wins over everything, including a portable marker, and a layout
        // built from it is never reported as portable.
        var environmentRoot = Environment.GetEnvironmentVariable(DataDirectoryEnvironmentVariable);

        // A variable that is set but blank is treated as unset and falls through to the marker
        // check.
        if (!string.IsNullOrWhiteSpace(environmentRoot))
        {
            return new AppPaths(environmentRoot);
        }

        // A blank argument is treated like null and falls back to the runtime base directory.
        var baseDirectory = string.IsNullOrWhiteSpace(applicationDirectory)
            ? AppContext.BaseDirectory
            : applicationDirectory;

        // Only the marker's presence counts; its contents are never read.
        if (File.Exists(Path.Combine(baseDirectory, PortableMarkerFileName)))
        {
            // Data goes into a "data" subfolder beside the executable, not into the executable
            // folder itself.
            return new AppPaths(Path.Combine(baseDirectory, PortableDataDirectoryName), isPortable: true);
        }

        return new AppPaths(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "FrameGen-Manager-Next"));
    }

    /// <summary>
    /// Creates all expected directories.
    /// </summary>
    public void EnsureCreated()
    {
        // CreateDirectory does nothing for directories that already exist, so this is safe to call
        // on every start; creating the root first keeps the order readable even though each call
        // would also create missing parents.
        Directory.CreateDirectory(RootDirectory);
        Directory.CreateDirectory(LogsDirectory);
        Directory.CreateDirectory(ConfigDirectory);
        Directory.CreateDirectory(LibraryDirectory);
        Directory.CreateDirectory(PacksDirectory);
        Directory.CreateDirectory(BackupsDirectory);
        Directory.CreateDirectory(CacheDirectory);
        Directory.CreateDirectory(StateDirectory);
    }
}
