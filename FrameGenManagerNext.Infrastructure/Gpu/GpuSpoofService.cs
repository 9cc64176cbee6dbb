using System.ComponentModel;
using System.Diagnostics;
using System.Security;
using System.Text.Json;
using FrameGenManagerNext.Core.Features.Gpu;
using FrameGenManagerNext.Domain.Errors;
using FrameGenManagerNext.Domain.Gpu;
using FrameGenManagerNext.Domain.Results;
using FrameGenManagerNext.Infrastructure.Paths;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace FrameGenManagerNext.Infrastructure.Gpu;

/// <summary>
/// Renames the GPU model Windows records for the first NVIDIA display adapter.
/// </summary>
/// <remarks>
/// What it touches:
/// <list type="bullet">
/// <item>Reads <c>HKLM\SYSTEM\CurrentControlSet\Enum\PCI\VEN_10DE*\*</c>: the first instance of the
/// display class. Its <c>DeviceDesc</c> (<c>@oemN.inf,%id%;Name</c>, set when the driver was
/// installed) gives the driver-recorded name; its <c>Driver</c> value names the software key.</item>
/// <item>Reads and writes one value: REG_SZ <c>DriverDesc</c> in that software key,
/// <c>HKLM\SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}\NNNN</c>,
/// the model name applications read for the adapter. Windows picks the new name up after a
/// restart.</item>
/// <item>Writes through <c>reg.exe add</c> started with the "runas" verb, so each Apply or Restore
/// shows one UAC prompt (none when the app is already elevated).</item>
/// <item>Keeps the <c>DriverDesc</c> from before the first change in
/// <c>StateDirectory/gpu-spoof/original.json</c>, written once and never overwritten.</item>
/// </list>
/// Off Windows there is no such registry: Inspect reports no adapter and Apply/Restore fail with
/// GpuSpoofFailed.
/// </remarks>
public sealed class GpuSpoofService : IGpuSpoofService
{
    private const string DisplayClassGuid = "{4d36e968-e325-11ce-bfc1-08002be10318}";
    private const string PciEnumPath = @"SYSTEM\CurrentControlSet\Enum\PCI";
    private const string ClassPath = @"SYSTEM\CurrentControlSet\Control\Class\";
    private const string NameValue = "DriverDesc";
    // ERROR_CANCELLED: the user answered No to the UAC prompt.
    private const int ErrorCancelled = 1223;

    // Models of the RTX 40 and 50 series, the cards the tree treats as not needing these add-ons.
    private static readonly string[] Presets =
    [
        "NVIDIA GeForce RTX 5090", "NVIDIA GeForce RTX 5080", "NVIDIA GeForce RTX 4090", "NVIDIA GeForce RTX 4080",
    ];

    private readonly AppPaths _paths;
    private readonly ILogger<GpuSpoofService> _logger;

    public GpuSpoofService(AppPaths paths, ILogger<GpuSpoofService> logger)
    {
        _paths = paths;
        _logger = logger;
    }

    private string BackupPath => Path.Combine(_paths.StateDirectory, "gpu-spoof", "original.json");

    public Task<GpuSpoofState> InspectAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var adapter = FindAdapter(out var diagnostic);
        var hasBackup = File.Exists(BackupPath);
        return Task.FromResult(adapter is null
            ? new GpuSpoofState(false, null, null, false, Environment.IsPrivilegedProcess, hasBackup, Presets, diagnostic)
            : new GpuSpoofState(true, adapter.CurrentName, adapter.DriverName,
                !string.Equals(adapter.CurrentName, adapter.DriverName, StringComparison.Ordinal),
                Environment.IsPrivilegedProcess, hasBackup, Presets));
    }

    public Task<Result<GpuSpoofOperationReport>> ApplyAsync(string presetName, CancellationToken cancellationToken)
    {
        // Only a name this service offers is written.
        var preset = Presets.FirstOrDefault(name => string.Equals(name, presetName, StringComparison.OrdinalIgnoreCase));
        return preset is null
            ? Task.FromResult(Fail(ErrorCode.InvalidArgument, $"preset={presetName}"))
            : ChangeAsync(_ => preset, keepOriginal: true, cancellationToken);
    }

    public Task<Result<GpuSpoofOperationReport>> RestoreAsync(GpuSpoofRestoreTarget target, CancellationToken cancellationToken) =>
        target == GpuSpoofRestoreTarget.DriverName
            ? ChangeAsync(adapter => adapter.DriverName, keepOriginal: false, cancellationToken)
            : ChangeAsync(_ => ReadOriginal(), keepOriginal: false, cancellationToken);

    private async Task<Result<GpuSpoofOperationReport>> ChangeAsync(Func<Adapter, string?> newName, bool keepOriginal, CancellationToken cancellationToken)
    {
        var adapter = FindAdapter(out var diagnostic);
        if (adapter is null)
        {
            return Fail(ErrorCode.GpuSpoofFailed, diagnostic);
        }

        try
        {
            var name = newName(adapter);
            if (string.IsNullOrWhiteSpace(name))
            {
                return Fail(ErrorCode.GpuSpoofFailed, "no value from before the first change is kept");
            }

            // Saved before the first write, so the value it holds is never one this app wrote.
            if (keepOriginal && !File.Exists(BackupPath))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(BackupPath)!);
                File.WriteAllText(BackupPath, JsonSerializer.Serialize(new OriginalValue(adapter.Key, adapter.CurrentName)));
            }

            var written = await WriteElevatedAsync(adapter.Key, name, cancellationToken).ConfigureAwait(false);
            if (written.IsFailure)
            {
                return Result<GpuSpoofOperationReport>.Fail(written.Error!);
            }

            _logger.LogInformation("GPU name in {Key} changed from {Previous} to {Name}", adapter.Key, adapter.CurrentName, name);
            return Result<GpuSpoofOperationReport>.Ok(new GpuSpoofOperationReport(adapter.CurrentName, name, RestartRequired: true, "Restart the computer for the new name to take effect."));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            _logger.LogWarning(exception, "GPU name change failed");
            return Fail(ErrorCode.GpuSpoofFailed, exception.Message);
        }
    }

    private string? ReadOriginal() =>
        File.Exists(BackupPath) ? JsonSerializer.Deserialize<OriginalValue>(File.ReadAllText(BackupPath))?.DriverDesc : null;

    /// <summary>
    /// One elevated reg.exe run: the only step that needs administrator rights.
    /// </summary>
    private static async Task<Result> WriteElevatedAsync(string key, string name, CancellationToken cancellationToken)
    {
        var startInfo = new ProcessStartInfo(
            Path.Combine(Environment.SystemDirectory, "reg.exe"),
            $"add \"HKLM\\{ClassPath}{key}\" /v {NameValue} /t REG_SZ /d \"{name.Replace("\"", "\\\"")}\" /f")
        {
            UseShellExecute = true,
            Verb = "runas",
            WindowStyle = ProcessWindowStyle.Hidden,
        };
        try
        {
            using var process = Process.Start(startInfo);
            if (process is null)
            {
                return Result.Fail(new AppError(ErrorCode.GpuSpoofFailed, "reg.exe did not start"));
            }

            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
            return process.ExitCode == 0
                ? Result.Ok()
                : Result.Fail(new AppError(ErrorCode.GpuSpoofFailed, $"reg.exe exit={process.ExitCode}"));
        }
        catch (Win32Exception exception) when (exception.NativeErrorCode == ErrorCancelled)
        {
            return Result.Fail(new AppError(ErrorCode.ElevationCancelled, exception.Message));
        }
        catch (Win32Exception exception)
        {
            // The elevated helper could not be started, so administrator rights were not obtained.
            return Result.Fail(new AppError(ErrorCode.ElevationRequired, exception.Message));
        }
    }

    private static Adapter? FindAdapter(out string? diagnostic)
    {
        if (!OperatingSystem.IsWindows())
        {
            diagnostic = "No NVIDIA display adapter found: the GPU name is kept in the Windows registry.";
            return null;
        }

        try
        {
            using var pci = Registry.LocalMachine.OpenSubKey(PciEnumPath);
            foreach (var deviceId in pci?.GetSubKeyNames() ?? [])
            {
                // 10DE is NVIDIA's PCI vendor id.
                if (!deviceId.StartsWith("VEN_10DE", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                using var device = pci!.OpenSubKey(deviceId);
                foreach (var instanceId in device?.GetSubKeyNames() ?? [])
                {
                    using var instance = device!.OpenSubKey(instanceId);
                    if (!string.Equals(instance?.GetValue("ClassGUID") as string, DisplayClassGuid, StringComparison.OrdinalIgnoreCase)
                        || instance!.GetValue("Driver") is not string key)
                    {
                        continue;
                    }

                    using var software = Registry.LocalMachine.OpenSubKey(ClassPath + key);
                    if (software?.GetValue(NameValue) is not string current)
                    {
                        continue;
                    }

                    var record = instance.GetValue("DeviceDesc") as string ?? current;
                    diagnostic = null;
                    return new Adapter(key, current, record[(record.LastIndexOf(';') + 1)..]);
                }
            }

            diagnostic = "No NVIDIA display adapter found";
            return null;
        }
        catch (Exception exception) when (exception is SecurityException or IOException or UnauthorizedAccessException)
        {
            diagnostic = exception.Message;
            return null;
        }
    }

    private static Result<GpuSpoofOperationReport> Fail(ErrorCode code, string? diagnostic) =>
        Result<GpuSpoofOperationReport>.Fail(new AppError(code, diagnostic));

    /// <summary>Key is the adapter's software key below Control\Class.</summary>
    private sealed record Adapter(string Key, string CurrentName, string DriverName);

    private sealed record OriginalValue(string AdapterKey, string DriverDesc);
}
