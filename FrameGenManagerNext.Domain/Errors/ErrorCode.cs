/*
 * Enumerates failure kinds for paths, file access, GPU and driver checks, packs, manifests,
 * downloads, installers, elevation and cancellation.
 */
namespace FrameGenManagerNext.Domain.Errors;

/// <summary>
/// Cross-project error codes.
/// </summary>
public enum ErrorCode
{
    /// <summary>
    /// Being 0, Unknown is what default(ErrorCode) and unset fields read as.
    /// </summary>
    Unknown = 0,
    /// <summary>
    /// Later members number on from 1 in declaration order, so inserting or reordering shifts
    /// stored integer values.
    /// </summary>
    InvalidArgument,
    InvalidPath,
    UnsafePath,
    ProtectedPath,
    FileNotFound,
    FileLocked,
    AccessDenied,
    GpuUnsupported,
    GpuNotNeeded,
    DriverTooOld,
    NvApiUnavailable,
    NvApiCallFailed,
    GameRunning,
    AssetMissing,
    PackNotFound,
    PackInvalid,
    PackHashMismatch,
    PackRequiresNewerApp,
    ManifestMissing,
    ManifestCorrupt,
    BackupCorrupt,
    Conflict,
    AlreadyExists,
    NetworkError,
    DownloadFailed,
    InstallerFailed,
    ConfigCorrupt,
    OperationCancelled,
    InternalError,
    LegacyInstallPresent,
    NothingToUninstall,
    ElevationRequired,
    ElevationCancelled,
    GpuSpoofFailed
}
