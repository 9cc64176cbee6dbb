using System.Diagnostics;
using System.IO.Compression;
using System.Reflection.PortableExecutable;
using FrameGenManagerNext.Core.Features.Dlss5;
using FrameGenManagerNext.Domain.Deployment;
using FrameGenManagerNext.Domain.Errors;
using FrameGenManagerNext.Domain.Results;
using Microsoft.Extensions.Logging;

namespace FrameGenManagerNext.Infrastructure.Dlss5;

/// <summary>
/// Installs ReShade without running its setup: the module for the game's bitness is taken from the
/// ZIP archive the setup carries and written under the proxy module's name. Every failure is
/// returned, never thrown, so the caller can fall back to running the setup.
/// </summary>
public sealed class ReShadeOfflineInstaller : IReShadeOfflineInstaller
{
    /// <summary>
    /// The archive is appended to the setup on a 512-byte boundary, with offsets not adjusted, so it
    /// is read from its own start.
    /// </summary>
    private const int ArchiveAlignment = 512;

    private readonly ILogger<ReShadeOfflineInstaller> _logger;

    public ReShadeOfflineInstaller(ILogger<ReShadeOfflineInstaller> logger)
    {
        _logger = logger;
    }

    public async Task<Result<string>> InstallAsync(string setupPath, string targetDirectory, string exePath, string proxyModule, IProgress<DeploymentProgress> progress, CancellationToken cancellationToken)
    {
        progress?.Report(new DeploymentProgress("installer", proxyModule, 0, 1));
        try
        {
            // A module of that name that is not ReShade belongs to the game or another mod.
            string modulePath = Path.Combine(targetDirectory, proxyModule);
            if (File.Exists(modulePath) && !IsReShade(modulePath))
            {
                return Result<string>.Fail(AppError.Create(ErrorCode.Conflict, ("file", proxyModule), ("reason", "the module is not ReShade")));
            }

            byte[] setup = await File.ReadAllBytesAsync(setupPath, cancellationToken).ConfigureAwait(false);
            int offset = FindArchive(setup);
            if (offset < 0)
            {
                return Result<string>.Fail(AppError.Create(ErrorCode.AssetMissing, ("file", setupPath), ("reason", "no embedded archive")));
            }

            string entryName = Is32Bit(exePath) ? "ReShade32.dll" : "ReShade64.dll";
            using var archive = new ZipArchive(new MemoryStream(setup, offset, setup.Length - offset, writable: false), ZipArchiveMode.Read);
            ZipArchiveEntry? entry = archive.GetEntry(entryName);
            if (entry is null)
            {
                return Result<string>.Fail(AppError.Create(ErrorCode.AssetMissing, ("file", setupPath), ("entry", entryName)));
            }

            await using (Stream source = entry.Open())
            await using (var destination = new FileStream(modulePath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                await source.CopyToAsync(destination, cancellationToken).ConfigureAwait(false);
            }

            progress?.Report(new DeploymentProgress("installer", proxyModule, 1, 1));
            return Result<string>.Ok(proxyModule);
        }
        catch (Exception error)
        {
            // Cancellation is returned as well, so the caller's rollback still runs.
            _logger.LogWarning(error, "Could not extract ReShade from {Setup}", setupPath);
            ErrorCode code = error switch
            {
                OperationCanceledException => ErrorCode.OperationCancelled,
                UnauthorizedAccessException => ErrorCode.AccessDenied,
                InvalidDataException => ErrorCode.PackInvalid,
                IOException => ErrorCode.FileLocked,
                _ => ErrorCode.InternalError,
            };
            return Result<string>.Fail(new AppError(code, error.Message));
        }
    }

    /// <summary>
    /// Returns the offset of the first 512-byte block that starts a ZIP local file header, or -1.
    /// </summary>
    private static int FindArchive(byte[] setup)
    {
        for (int offset = 0; offset + 4 <= setup.Length; offset += ArchiveAlignment)
        {
            if (setup[offset] == (byte)'P' && setup[offset + 1] == (byte)'K' && setup[offset + 2] == 3 && setup[offset + 3] == 4)
            {
                return offset;
            }
        }

        return -1;
    }

    /// <summary>
    /// Only an I386 executable counts as 32-bit; one whose PE header cannot be read takes the 64-bit
    /// module.
    /// </summary>
    private static bool Is32Bit(string exePath)
    {
        try
        {
            using var reader = new PEReader(File.OpenRead(exePath));
            return reader.PEHeaders.CoffHeader.Machine == Machine.I386;
        }
        catch (BadImageFormatException)
        {
            return false;
        }
    }

    private static bool IsReShade(string path)
    {
        FileVersionInfo info = FileVersionInfo.GetVersionInfo(path);
        return new[] { info.ProductName, info.FileDescription, info.CompanyName }
            .Any(static value => value?.Contains("ReShade", StringComparison.OrdinalIgnoreCase) == true);
    }
}
