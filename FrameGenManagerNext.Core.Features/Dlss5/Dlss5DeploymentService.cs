/*
 * Installs, inspects, restores and uninstalls one ReShade-based asset pack (PackId) in a game
 * folder. InstallAsync settles on a graphics API, builds a DeploymentPlan from the pack manifest
 * through BuildPlanAsync and hands it to IDeploymentEngine. It then installs ReShade by extracting
 * a module through IReShadeOfflineInstaller or by running the pack's verified setup executable,
 * and rolls the pack files back if that step fails. InspectAsync and UninstallAsync share
 * ScanTarget, a filesystem inventory that does not depend on the manifest. UninstallAsync restores
 * engine-tracked files, tries the official uninstaller, deletes recognised files group by group,
 * and drops deployment metadata only when nothing is left. Expected I/O and process errors mostly
 * become Result failures or notes rather than exceptions.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using FrameGenManagerNext.Core.Features.Deployment;
using FrameGenManagerNext.Core.Features.Packs;
using FrameGenManagerNext.Domain;
using FrameGenManagerNext.Domain.Deployment;
using FrameGenManagerNext.Domain.Errors;
using FrameGenManagerNext.Domain.Library;
using FrameGenManagerNext.Domain.Packs;
using FrameGenManagerNext.Domain.Results;
using FrameGenManagerNext.Domain.Safety;
using Microsoft.Extensions.Logging;

namespace FrameGenManagerNext.Core.Features.Dlss5;

/// <summary>
/// Holds no mutable instance state: fields are constants or static arrays, and every public method
/// looks the pack up again and rescans the folder, so calls can arrive in any order.
/// </summary>
public sealed class Dlss5DeploymentService(
    IPackRepository packs,
    IDeploymentEngine engine,
    IGraphicsApiProbe apiProbe,
    IReShadeOfflineInstaller reShadeInstaller,
    IProcessRunner processRunner,
    IReShadeConfigService reShadeConfig,
    ILogger<Dlss5DeploymentService> logger) : IDlss5DeploymentService
{
    /// <summary>
    /// Every engine call here passes this value (deploy through the plan, restore, rollback,
    /// manifest load, discard), so all of them address the same deployment record for a target.
    /// </summary>
    public const string FamilyId = "dlss5";
    /// <summary>
    /// The only pack this service works with; every path that needs pack files or the installer
    /// looks it up again through IPackRepository.FindAsync.
    /// </summary>
    public const string PackId = "dlss5.reshade-gitc";
    /// <summary>
    /// Used when the runInstaller step has no non-blank 'arguments' entry; '{api}' is later
    /// replaced case-insensitively with a setup argument such as 'd3d12', and the quoted exe path
    /// is appended after it.
    /// </summary>
    private const string DefaultInstallerArguments = "--headless --api {api}";

    /// <summary>
    /// Checks that the exe exists before probing it. With requireKnown false, an Unknown result is
    /// returned as success so inspection can still report; install passes true and fails instead.
    /// </summary>
    private async Task<Result<GraphicsApi>> DetectApiAsync(string exePath, bool requireKnown, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(exePath) || !File.Exists(exePath))
        {
            return Result<GraphicsApi>.Fail(new AppError(ErrorCode.InvalidArgument, $"executable not found: {exePath}"));
        }

        // The probe result is used as-is; this method adds only the Unknown check.
        GraphicsApi api = await apiProbe.DetectAsync(exePath, cancellationToken);
        if (requireKnown && api == GraphicsApi.Unknown)
        {
            return Result<GraphicsApi>.Fail(new AppError(
                ErrorCode.InvalidArgument,
                "The graphics API could not be detected; pass a game EXE with a recognizable API."));
        }

        return Result<GraphicsApi>.Ok(api);
    }

    /// <summary>
    /// Turns the pack manifest into a DeploymentPlan for one target. It normalises the folder to a
    /// full path, refuses protected system folders, and requires each manifest file to exist under
    /// the payload folder with a declared size equal to its on-disk length and a non-blank hash.
    /// The first bad file fails the whole plan, so no partial plan is returned.
    /// </summary>
    private async Task<Result<DeploymentPlan>> BuildPlanAsync(string targetDirectory, GraphicsApi api, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(targetDirectory))
        {
            return Result<DeploymentPlan>.Fail(new AppError(ErrorCode.InvalidArgument, "target directory is empty"));
        }

        string target;
        try
        {
            // GetFullPath resolves relative input against the process's current directory, so the
            // plan and everything keyed by it carry an absolute target.
            target = Path.GetFullPath(targetDirectory);
        }
        catch (Exception error) when (error is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return Result<DeploymentPlan>.Fail(new AppError(ErrorCode.InvalidArgument, error.Message));
        }

        // The protected-folder check runs on the normalised path, so relative input cannot slip
        // past it.
        if (SafePath.IsProtectedSystemDirectory(target))
        {
            return Result<DeploymentPlan>.Fail(new AppError(ErrorCode.ProtectedPath, target));
        }

        PackLocation? location = await packs.FindAsync(PackId, cancellationToken);
        if (location is null)
        {
            return Result<DeploymentPlan>.Fail(AppError.Create(ErrorCode.PackNotFound, ("pack", PackId)));
        }

        var files = new List<DeploymentFilePlan>();
        foreach (AssetPackFile file in location.Pack.Files)
        {
            // A failed CombineUnderRoot result is reported the same way as a missing source file:
            // PackInvalid naming the file.
            Result<string> source = SafePath.CombineUnderRoot(location.PayloadDirectory, file.Source);
            if (source.IsFailure || !File.Exists(source.Value))
            {
                return Result<DeploymentPlan>.Fail(AppError.Create(
                    ErrorCode.PackInvalid,
                    ("pack", PackId),
                    ("file", file.Source),
                    ("reason", "source file is missing")));
            }

            var info = new FileInfo(source.Value);
            // Only the length is compared against the file on disk; Sha256 is checked for presence
            // here and passed into the plan as the expected hash. Example: a manifest Size of 1024
            // with a 1000-byte payload file fails with PackInvalid.
            if (file.Size is null || info.Length != file.Size.Value || string.IsNullOrWhiteSpace(file.Sha256))
            {
                return Result<DeploymentPlan>.Fail(AppError.Create(
                    ErrorCode.PackInvalid,
                    ("pack", PackId),
                    ("file", file.Source),
                    ("reason", "source metadata does not match the manifest")));
            }

            // The target comes from the manifest as written, while the source is the resolved
            // absolute payload path.
            files.Add(new DeploymentFilePlan(
                file.Target,
                source.Value,
                null,
                file.Sha256,
                file.Size.Value,
                file.Role));
        }

        // The 'api' entry stores GraphicsApi.ToString, for example 'Direct3D12', alongside the
        // plan; its keys compare ordinally.
        return Result<DeploymentPlan>.Ok(new DeploymentPlan(
            FamilyId,
            location.Pack.Id,
            location.Pack.Version,
            target,
            files,
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["api"] = api.ToString(),
            }));
    }

    /// <summary>
    /// Picks the first step whose Type is 'runInstaller' in any case, requires 'source' and
    /// 'sha256' arguments, resolves the installer under the payload folder and compares its SHA-256
    /// with the manifest before returning it. The whole file is read into memory to hash it. Both
    /// install and the official-uninstaller path rely on this check before they launch anything.
    /// </summary>
    private static Result<InstallerInfo> ResolveInstaller(PackLocation location)
    {
        AssetPackStep? step = location.Pack.Steps.FirstOrDefault(
            static candidate => string.Equals(candidate.Type, "runInstaller", StringComparison.OrdinalIgnoreCase));
        if (step?.Arguments is null)
        {
            return Result<InstallerInfo>.Fail(new AppError(
                ErrorCode.PackInvalid,
                "pack has no runInstaller step"));
        }

        // Copying into an OrdinalIgnoreCase dictionary lets the manifest spell keys as 'Source',
        // 'SHA256' or 'Arguments'.
        var arguments = new Dictionary<string, string>(step.Arguments, StringComparer.OrdinalIgnoreCase);
        if (!arguments.TryGetValue("source", out string? source) || string.IsNullOrWhiteSpace(source) ||
            !arguments.TryGetValue("sha256", out string? expectedHash) || string.IsNullOrWhiteSpace(expectedHash))
        {
            return Result<InstallerInfo>.Fail(new AppError(ErrorCode.PackInvalid, "installer step is incomplete"));
        }

        Result<string> path = SafePath.CombineUnderRoot(location.PayloadDirectory, source);
        if (path.IsFailure || !File.Exists(path.Value))
        {
            return Result<InstallerInfo>.Fail(new AppError(ErrorCode.PackInvalid, "installer file is missing"));
        }

        // The hash is produced as lowercase hex, but the comparison ignores case, so an uppercase
        // hash in the manifest also matches.
        string hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(path.Value))).ToLowerInvariant();
        if (!string.Equals(hash, expectedHash, StringComparison.OrdinalIgnoreCase))
        {
            return Result<InstallerInfo>.Fail(new AppError(ErrorCode.PackHashMismatch, "installer hash mismatch"));
        }

        // A blank or absent 'arguments' value falls back to DefaultInstallerArguments.
        string argumentsTemplate = arguments.TryGetValue("arguments", out string? value) && !string.IsNullOrWhiteSpace(value)
            ? value
            : DefaultInstallerArguments;
        return Result<InstallerInfo>.Ok(new InstallerInfo(path.Value, argumentsTemplate));
    }

    /// <summary>
    /// Order matters. API choice, proxy choice, pack lookup, schema validation, planning, the
    /// legacy check and installer verification only read the disk and all run before
    /// engine.DeployAsync, so their failures leave the folder unchanged. Only a ReShade failure
    /// after deployment triggers the rollback below.
    /// </summary>
    public async Task<Result<Dlss5Report>> InstallAsync(
        string targetDirectory,
        string exePath,
        IProgress<DeploymentProgress>? progress,
        CancellationToken cancellationToken,
        Dlss5InstallOptions? options = null)
    {
        if (!File.Exists(exePath))
        {
            return Result<Dlss5Report>.Fail(new AppError(ErrorCode.InvalidArgument, $"executable not found: {exePath}"));
        }

        // A caller-supplied API other than Unknown skips detection. Null or Unknown falls through
        // to DetectApiAsync with requireKnown, so install never proceeds with an Unknown API.
        bool explicitApi = options?.KnownApi is { } known && known != GraphicsApi.Unknown;
        Result<GraphicsApi> api = explicitApi
            ? Result<GraphicsApi>.Ok(options!.KnownApi!.Value)
            : await DetectApiAsync(exePath, requireKnown: true, cancellationToken);
        if (api.IsFailure)
        {
            return Result<Dlss5Report>.Fail(api.Error);
        }

        string reShadeArgument;
        string reShadeModule;
        // An explicit proxy module must be listed in Dlss5ProxyCatalog, be compatible with the API
        // and have a setup argument; any miss fails with InvalidArgument naming both the proxy and
        // the API.
        if (!string.IsNullOrWhiteSpace(options?.ProxyModule))
        {
            string requested = options!.ProxyModule!;
            if (!Dlss5ProxyCatalog.Modules.Contains(requested, StringComparer.OrdinalIgnoreCase) ||
                !Dlss5ProxyCatalog.IsCompatible(api.Value, requested) ||
                Dlss5ProxyCatalog.ArgumentFor(requested) is not { } proxyArgument)
            {
                return Result<Dlss5Report>.Fail(AppError.Create(
                    ErrorCode.InvalidArgument,
                    ("proxy", requested),
                    ("api", api.Value.ToString())));
            }

            reShadeArgument = proxyArgument;
            reShadeModule = requested;
        }
        else
        {
            // Without a proxy, an explicit API maps to its own argument (Direct3D11 gives 'd3d11'
            // and d3d11.dll). A detected API uses AutoApiArgument, which sends Direct3D10 to 12
            // through 'dxgi' and dxgi.dll. Vulkan gives 'vulkan' with a null module, and the
            // module is only read on the non-Vulkan branch.
            reShadeArgument = explicitApi ? ApiArgument(api.Value) : AutoApiArgument(api.Value);
            reShadeModule = ModuleForArgument(reShadeArgument);
        }

        // This location supplies the schema check and the installer step; BuildPlanAsync looks the
        // pack up again for itself.
        PackLocation? location = await packs.FindAsync(PackId, cancellationToken);
        if (location is null)
        {
            return Result<Dlss5Report>.Fail(AppError.Create(ErrorCode.PackNotFound, ("pack", PackId)));
        }

        // Validates against the running app's version; all errors are joined into one reason
        // string of the form 'Code Path: Message; Code Path: Message'.
        PackValidationResult validation = AssetPackValidator.ValidateSchema(location.Pack, AppInfo.Version);
        if (!validation.IsValid)
        {
            string reason = string.Join("; ", validation.Errors.Select(
                static error => $"{error.Code} {error.Path}: {error.Message}"));
            return Result<Dlss5Report>.Fail(AppError.Create(
                ErrorCode.PackInvalid,
                ("pack", PackId),
                ("reason", reason)));
        }

        Result<DeploymentPlan> plan = await BuildPlanAsync(targetDirectory, api.Value, cancellationToken);
        if (plan.IsFailure)
        {
            return Result<Dlss5Report>.Fail(plan.Error);
        }

        // Legacy loader or addon files block installation outright; UninstallAsync deletes them
        // through DeleteLegacyFiles, after which install can be retried.
        if (ScanTarget(plan.Value.TargetDirectory).LegacyRenoDx)
        {
            return Result<Dlss5Report>.Fail(AppError.Create(
                ErrorCode.LegacyInstallPresent,
                ("target", plan.Value.TargetDirectory),
                ("reason", "legacy RenoDX files must be removed before installing the GITC pack")));
        }

        // The installer hash is checked before anything is deployed, so a mismatch fails without
        // changing the folder.
        Result<InstallerInfo> installer = ResolveInstaller(location);
        if (installer.IsFailure)
        {
            return Result<Dlss5Report>.Fail(installer.Error);
        }

        // From here on pack files have been deployed, so a ReShade failure below rolls them back
        // through engine.RestoreAsync.
        Result<DeploymentReport> deployment = await engine.DeployAsync(plan.Value, progress, cancellationToken);
        if (deployment.IsFailure)
        {
            return Result<Dlss5Report>.Fail(deployment.Error);
        }

        Result<string> reShade;
        // Vulkan always uses the setup executable. Other APIs try offline extraction of
        // reShadeModule first and fall back to the setup with reShadeArgument, so a failed
        // extraction only costs a logged warning.
        if (api.Value == GraphicsApi.Vulkan)
        {
            logger.LogInformation("Running ReShade setup {Installer} for Vulkan", installer.Value.InstallerPath);
            reShade = await RunOnlineInstallerAsync(
                installer.Value,
                plan.Value.TargetDirectory,
                exePath,
                reShadeArgument,
                progress,
                cancellationToken);
        }
        else
        {
            logger.LogInformation("Extracting ReShade module {Module} from {Installer} for {Api}",
                reShadeModule,
                installer.Value.InstallerPath,
                api.Value);
            reShade = await reShadeInstaller.InstallAsync(
                installer.Value.InstallerPath,
                plan.Value.TargetDirectory,
                exePath,
                reShadeModule,
                progress,
                cancellationToken);
            if (reShade.IsFailure)
            {
                logger.LogWarning("Embedded ReShade extraction failed; falling back to the official setup: {Reason}",
                    reShade.Error.Diagnostic);
                reShade = await RunOnlineInstallerAsync(
                    installer.Value,
                    plan.Value.TargetDirectory,
                    exePath,
                    reShadeArgument,
                    progress,
                    cancellationToken);
            }
        }

        if (reShade.IsFailure)
        {
            logger.LogWarning("ReShade install failed: {Code} {Reason}", reShade.Error.Code, reShade.Error.Diagnostic);
            // Reports a 'failed' stage with zero counts; the rollback that follows reports no
            // progress of its own.
            progress?.Report(new DeploymentProgress("failed", "ReShade", 0, 0));

            // A failed ReShade step rolls back the pack files already deployed;
            // CancellationToken.None keeps the rollback running even when the caller's token has
            // fired. A failed rollback is added to the error, since the pack files then remain.
            Result<RestoreReport> rollback = await engine.RestoreAsync(FamilyId, plan.Value.TargetDirectory, progress: null, CancellationToken.None);
            return Result<Dlss5Report>.Fail(rollback.IsFailure
                ? reShade.Error with { Diagnostic = $"{reShade.Error.Diagnostic}; rollback failed: {rollback.Error!.Code} {rollback.Error.Diagnostic}" }
                : reShade.Error);
        }

        // Engine warnings are copied so the config steps below can append notes without changing
        // the engine's report.
        var postNotes = new List<string>(deployment.Value.Warnings);

        // Config merging is best-effort: I/O or access errors become a note and a logged warning,
        // and install still succeeds because the pack and ReShade are already in place.
        try
        {
            await reShadeConfig.MergeSearchPathsAsync(plan.Value.TargetDirectory, cancellationToken);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            postNotes.Add("ReShade.ini search paths could not be merged: " + error.Message);
            logger.LogWarning(error, "Could not merge ReShade.ini search paths");
        }

        // The overlay key is written only when the caller passed one; an
        // ArgumentOutOfRangeException from EnsureOverlayKeyAsync is turned into a note as well.
        int? overlayKey = options?.OverlayKey;
        if (overlayKey is { } key)
        {
            try
            {
                await reShadeConfig.EnsureOverlayKeyAsync(plan.Value.TargetDirectory, key, cancellationToken);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentOutOfRangeException)
            {
                postNotes.Add("ReShade overlay key could not be written: " + error.Message);
                logger.LogWarning(error, "Could not write ReShade overlay key");
            }
        }

        // Rebuilds the DeploymentReport with the merged notes. The message embeds the string
        // returned by the ReShade step, for example 'ReShade (d3d12)' from the setup path.
        return Result<Dlss5Report>.Ok(new Dlss5Report(
            new DeploymentReport(
                deployment.Value.State,
                deployment.Value.FilesWritten,
                deployment.Value.FilesBackedUp,
                postNotes),
            api.Value,
            $"ReShade module '{reShade.Value}' was installed."));
    }

    /// <summary>Launches the official per-game ReShade setup in headless mode.</summary>
    private async Task<Result<string>> RunOnlineInstallerAsync(
        InstallerInfo installer,
        string targetDirectory,
        string exePath,
        string apiArgument,
        IProgress<DeploymentProgress>? progress,
        CancellationToken cancellationToken)
    {
        // Example: template '--headless --api {api}' with 'dxgi' and exe C:\G\game.exe becomes
        // '--headless --api dxgi "C:\G\game.exe"'. The exe path is quoted so spaces survive, and
        // it is always the last argument.
        string arguments = installer.ArgumentsTemplate.Replace("{api}", apiArgument, StringComparison.OrdinalIgnoreCase);
        arguments = $"{arguments} \"{exePath}\"";
        logger.LogInformation(
            "Running ReShade setup for {Api} {Installer} with arguments {Arguments}",
            apiArgument,
            installer.InstallerPath,
            arguments);
        progress?.Report(new DeploymentProgress("installer", "ReShade", 0, 0));

        // The setup gets 240 seconds; a timeout is treated like a non-zero exit code. A setup that
        // cannot start, or a cancel, is a failure too, so InstallAsync still rolls back.
        ProcessResult run;
        try
        {
            // The setup runs with the target folder as its working directory.
            run = await processRunner.RunAsync(
                installer.InstallerPath,
                arguments,
                targetDirectory,
                TimeSpan.FromSeconds(240),
                cancellationToken);
        }
        catch (Exception error) when (error is IOException or Win32Exception or OperationCanceledException)
        {
            // Cancellation gets its own OperationCancelled code instead of InstallerFailed, so a
            // cancelled setup can be told apart from a broken one.
            return Result<string>.Fail(new AppError(
                error is OperationCanceledException ? ErrorCode.OperationCancelled : ErrorCode.InstallerFailed,
                error.Message));
        }

        // Full stdout and stderr go to the log, while the error data carries them cut to 2000
        // characters by Trim; timedOut comes from bool.ToString, which gives 'True' or 'False'.
        if (run.TimedOut || run.ExitCode != 0)
        {
            logger.LogWarning(
                "ReShade setup failed. api={Api} exit={Exit} timedOut={TimedOut} stdout={StdOut} stderr={StdErr}",
                apiArgument,
                run.ExitCode,
                run.TimedOut,
                run.StandardOutput,
                run.StandardError);
            return Result<string>.Fail(AppError.Create(
                ErrorCode.InstallerFailed,
                ("api", apiArgument),
                ("exitCode", run.ExitCode.ToString(CultureInfo.InvariantCulture)),
                ("timedOut", run.TimedOut.ToString()),
                ("stdout", Trim(run.StandardOutput)),
                ("stderr", Trim(run.StandardError))));
        }

        // The success value only names the setup argument; nothing is read back from the folder to
        // show which module was written.
        return Result<string>.Ok("ReShade (" + apiArgument + ")");
    }

    /// <summary>
    /// Writes the overlay key for an existing target without touching the pack. Out-of-range keys
    /// map to InvalidArgument, access errors to AccessDenied and other I/O errors to FileLocked.
    /// </summary>
    public async Task<Result> SetOverlayKeyAsync(string targetDirectory, int virtualKey, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(targetDirectory))
        {
            return Result.Fail(new AppError(ErrorCode.InvalidArgument, "target directory is empty"));
        }

        try
        {
            await reShadeConfig.EnsureOverlayKeyAsync(targetDirectory, virtualKey, cancellationToken);
            return Result.Ok();
        }
        catch (ArgumentOutOfRangeException error)
        {
            return Result.Fail(new AppError(ErrorCode.InvalidArgument, error.Message));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return Result.Fail(new AppError(
                error is UnauthorizedAccessException ? ErrorCode.AccessDenied : ErrorCode.FileLocked,
                error.Message));
        }
    }

    /// <summary>
    /// Groups Direct3D 10, 11 and 12 under 'dxgi', and sends Unknown or any other value to 'dxgi'
    /// as well.
    /// </summary>
    private static string AutoApiArgument(GraphicsApi api) => api switch
    {
        GraphicsApi.Direct3D9 => "d3d9",
        GraphicsApi.Direct3D10 or GraphicsApi.Direct3D11 or GraphicsApi.Direct3D12 => "dxgi",
        GraphicsApi.OpenGL => "opengl",
        GraphicsApi.Vulkan => "vulkan",
        _ => "dxgi",
    };

    /// <summary>
    /// Maps a setup argument to the DLL name used for offline extraction; 'vulkan' and unrecognised
    /// arguments give null.
    /// </summary>
    private static string? ModuleForArgument(string apiArgument) => apiArgument switch
    {
        "d3d9" => "d3d9.dll",
        "d3d10" => "d3d10.dll",
        "d3d11" => "d3d11.dll",
        "d3d12" => "d3d12.dll",
        "dxgi" => "dxgi.dll",
        "opengl" => "opengl32.dll",
        _ => null,
    };

    /// <summary>
    /// Keeps each Direct3D version distinct, unlike AutoApiArgument; any unmatched value falls back
    /// to 'd3d12'.
    /// </summary>
    private static string ApiArgument(GraphicsApi api) => api switch
    {
        GraphicsApi.Direct3D9 => "d3d9",
        GraphicsApi.Direct3D10 => "d3d10",
        GraphicsApi.Direct3D11 => "d3d11",
        GraphicsApi.Direct3D12 => "d3d12",
        GraphicsApi.OpenGL => "opengl",
        GraphicsApi.Vulkan => "vulkan",
        _ => "d3d12",
    };

    /// <summary>
    /// Limits installer output in error data: whitespace is trimmed first, then anything past 2000
    /// characters is cut, so a 5000-character stderr keeps its first 2000.
    /// </summary>
    private static string Trim(string value)
    {
        string trimmed = value.Trim();
        return trimmed.Length <= 2000 ? trimmed : trimmed[..2000];
    }

    #region Inspection and uninstall

    // ReShade's runtime modules. Uninstall trusts none of their names alone — ReShadeInstaller takes
    // opengl32.dll for OpenGL and can take d3d12.dll as well — so each is verified by its version
    // resource before it is deleted.
    private static readonly string[] ReShadeModules =
    {
        "d3d9.dll", "d3d10.dll", "d3d11.dll", "d3d12.dll", "dxgi.dll", "opengl32.dll",
    };

    /// <summary>
    /// Case-insensitive name prefixes matched against top-level files by EnumerateLeftoverNames. A
    /// file that matches several prefixes is still listed once, and addon extensions are excluded
    /// there so those files stay in LegacyAddons.
    /// </summary>
    private static readonly string[] AddonLeftoverPrefixes =
    {
        "reshade.ini.renodx-dlss", "reshade.ini.renodx-dlss5",
        "renodx-dlss5-report", "renodx-dlss5-crash", "renodx-dlss5-normtrace", "renodx-dlss5-edittrace",
        "renodx-dlss-", "renodx-dlss5-",
    };

    // Artifacts that have only ever belonged to this pack.
    private static readonly string[] KnownExtras =
    {
        "gitc-uplift.addon32", "gitc-uplift.addon64", "gitc-uplift-helper64.exe",
    };

    /// <summary>
    /// A manifest target after normalisation plus its expected hash; uninstall deletes the file
    /// only while its current hash still matches.
    /// </summary>
    private sealed record PackFileEntry(string RelativePath, string Sha256);

    /// <summary>
    /// The verified installer path plus an argument template that may contain '{api}'.
    /// </summary>
    private sealed record InstallerInfo(string InstallerPath, string ArgumentsTemplate);

    /// <summary>
    /// Collects manifest targets for uninstall, silently skipping entries without a target or hash
    /// and any that NormalizeRelativePath rejects. A missing pack yields an empty list, so
    /// uninstall then removes only what it recognises by name. Entries differing only in case keep
    /// the first one seen.
    /// </summary>
    private async Task<IReadOnlyList<PackFileEntry>> LoadPackFileEntriesAsync(CancellationToken cancellationToken)
    {
        PackLocation? location = await packs.FindAsync(PackId, cancellationToken);
        if (location is null)
        {
            return Array.Empty<PackFileEntry>();
        }

        var entries = new List<PackFileEntry>();
        foreach (AssetPackFile file in location.Pack.Files)
        {
            if (string.IsNullOrWhiteSpace(file.Target) || string.IsNullOrWhiteSpace(file.Sha256))
            {
                continue;
            }

            Result<string> normalized = SafePath.NormalizeRelativePath(file.Target);
            if (normalized.IsSuccess)
            {
                entries.Add(new PackFileEntry(normalized.Value, file.Sha256));
            }
        }

        return entries.DistinctBy(
            static file => file.RelativePath,
            StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// Deletes each pack target that exists, is not protected and still hashes to the manifest
    /// value. A file the user changed, or one that cannot be read, is kept and noted. Cancellation
    /// is checked per file and propagates out of UninstallAsync.
    /// </summary>
    private static async Task DeletePackFilesAsync(
        string target,
        IReadOnlyList<PackFileEntry> files,
        HashSet<string> protectedPaths,
        List<string> removed,
        List<string> notes,
        CancellationToken cancellationToken)
    {
        foreach (PackFileEntry file in files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (protectedPaths.Contains(file.RelativePath))
            {
                continue;
            }

            Result<string> path = SafePath.CombineUnderRoot(target, file.RelativePath);
            if (path.IsFailure || !File.Exists(path.Value))
            {
                continue;
            }

            string? actualHash = await TryHashAsync(path.Value, cancellationToken);
            if (actualHash is null)
            {
                notes.Add("Could not verify " + file.RelativePath + "; it was left in place.");
                continue;
            }

            if (!string.Equals(actualHash, file.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                notes.Add("Modified file left in place: " + file.RelativePath);
                continue;
            }

            TryDeleteFile(path.Value, removed, notes);
        }
    }

    /// <summary>
    /// Builds the set of paths the manifest marks ExistedBefore. A null manifest gives an empty
    /// set, so every existing pack file becomes a deletion candidate, still subject to the hash
    /// check.
    /// </summary>
    private static HashSet<string> GetProtectedPaths(DeploymentManifest? manifest)
    {
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (manifest is null)
        {
            return paths;
        }

        foreach (DeployedFileRecord record in manifest.Files.Where(static record => record.ExistedBefore))
        {
            Result<string> normalized = SafePath.NormalizeRelativePath(record.RelativePath);
            if (normalized.IsSuccess)
            {
                paths.Add(normalized.Value);
            }
        }

        return paths;
    }

    /// <summary>
    /// Opens with shared read, write and delete access so a file held open elsewhere can still be
    /// hashed. An I/O or access error yields null, which callers treat as unverifiable and keep the
    /// file.
    /// </summary>
    private static async Task<string?> TryHashAsync(string path, CancellationToken cancellationToken)
    {
        try
        {
            await using var stream = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete,
                bufferSize: 81_920,
                useAsync: true);
            byte[] hash = await System.Security.Cryptography.SHA256.HashDataAsync(stream, cancellationToken);
            return Convert.ToHexString(hash).ToLowerInvariant();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>Structural facts about a target folder, independent of the pack manifest.</summary>
    private sealed record TargetInventory(
        string? ReShadeModule,
        bool ReShadeIni,
        bool ReShadeLog,
        bool ReShadePreset,
        bool LegacyRenoDx,
        IReadOnlyList<string> LegacyAddons,
        IReadOnlyList<string> LegacyFiles,
        IReadOnlyList<string> Leftovers,
        bool Extras)
    {
        /// <summary>
        /// ReShadePresent ignores the preset file while HasNothing counts it, so a folder holding
        /// only ReShadePreset.ini is neither ReShade-present nor empty.
        /// </summary>
        public bool ReShadePresent => ReShadeModule is not null || ReShadeIni || ReShadeLog;

        /// <summary>
        /// Counts anything besides ReShade itself that uninstall clears: legacy files, prefixed
        /// leftovers or pack extras.
        /// </summary>
        public bool HasLeftovers => LegacyRenoDx || Leftovers.Count > 0 || Extras;

        public bool HasNothing => ReShadeModule is null && !ReShadeIni && !ReShadeLog && !ReShadePreset && !HasLeftovers;
    }

    /// <summary>
    /// Unlike install, an Unknown detected API is not an error here. A missing exe still fails
    /// unless a known API is passed, because only DetectApiAsync checks the exe.
    /// </summary>
    public async Task<Result<Dlss5Inspection>> InspectAsync(
        string targetDirectory,
        string exePath,
        CancellationToken cancellationToken,
        GraphicsApi? knownApi = null)
    {
        Result<GraphicsApi> api = knownApi is { } known && known != GraphicsApi.Unknown
            ? Result<GraphicsApi>.Ok(known)
            : await DetectApiAsync(exePath, requireKnown: false, cancellationToken);
        if (api.IsFailure)
        {
            return Result<Dlss5Inspection>.Fail(api.Error);
        }

        // A folder with no trace of the pack reports NotDeployed before plan building, so a
        // missing or corrupt pack does not turn a clean folder into an error.
        if (await IsEmptyDlss5TargetAsync(targetDirectory, cancellationToken))
        {
            return Result<Dlss5Inspection>.Ok(new Dlss5Inspection(
                DeploymentState.NotDeployed,
                api.Value,
                false,
                null,
                false,
                false,
                Array.Empty<string>()));
        }

        Result<DeploymentPlan> plan = await BuildPlanAsync(targetDirectory, api.Value, cancellationToken);
        if (plan.IsFailure)
        {
            return Result<Dlss5Inspection>.Fail(plan.Error);
        }

        // The engine derives the deployment state from the plan; the inventory adds facts the
        // manifest cannot show, such as ReShade and legacy files.
        Result<DeploymentInspection> inspection = await engine.InspectAsync(plan.Value, cancellationToken);
        if (inspection.IsFailure)
        {
            return Result<Dlss5Inspection>.Fail(inspection.Error);
        }

        TargetInventory inventory = ScanTarget(plan.Value.TargetDirectory);
        // Legacy files are logged but do not change the reported state; the caller receives them
        // in LegacyFiles.
        if (inventory.LegacyRenoDx)
        {
            logger.LogInformation(
                "dlss5.legacy target={Target} files={Files}",
                plan.Value.TargetDirectory,
                string.Join(", ", inventory.LegacyFiles));
        }

        return Result<Dlss5Inspection>.Ok(new Dlss5Inspection(
            inspection.Value.State,
            api.Value,
            inventory.ReShadePresent,
            inventory.ReShadeModule,
            inventory.LegacyRenoDx,
            inventory.HasLeftovers,
            inventory.LegacyFiles));
    }

    /// <summary>
    /// Returns true only for an existing, non-protected folder with no engine manifest, no pack
    /// marker files, no reshade-shaders folder and nothing ScanTarget recognises. A bad path or
    /// missing folder returns false, which sends InspectAsync on to BuildPlanAsync, where the path
    /// problem is reported as an error.
    /// </summary>
    private async Task<bool> IsEmptyDlss5TargetAsync(string targetDirectory, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(targetDirectory))
        {
            return false;
        }

        string target;
        try
        {
            target = Path.GetFullPath(targetDirectory);
        }
        catch (Exception error) when (error is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }

        if (!Directory.Exists(target) || SafePath.IsProtectedSystemDirectory(target))
        {
            return false;
        }

        if (await engine.LoadManifestAsync(FamilyId, target, cancellationToken) is not null)
        {
            return false;
        }

        // One marker sits in a subfolder and is resolved through CombineUnderRoot; any marker
        // present means the pack has been deployed here.
        foreach (string marker in new[] { "gitc-uplift.addon64", "gitc-uplift.addon32", "GITC-Uplift/nvngx_dlssnr.dll" })
        {
            Result<string> path = SafePath.CombineUnderRoot(target, marker);
            if (path.IsSuccess && File.Exists(path.Value))
            {
                return false;
            }
        }

        if (Directory.Exists(Path.Combine(target, "reshade-shaders")))
        {
            return false;
        }

        return ScanTarget(target).HasNothing;
    }

    /// <summary>
    /// Wraps the engine restore, so only files tracked under FamilyId are touched; the message
    /// tells the user that ReShade files stay.
    /// </summary>
    public async Task<Result<Dlss5RestoreReport>> RestoreAsync(
        string targetDirectory,
        IProgress<DeploymentProgress>? progress,
        CancellationToken cancellationToken)
    {
        Result<RestoreReport> restore = await engine.RestoreAsync(FamilyId, targetDirectory, progress, cancellationToken);
        return restore.IsFailure
            ? Result<Dlss5RestoreReport>.Fail(restore.Error)
            : Result<Dlss5RestoreReport>.Ok(new Dlss5RestoreReport(
                restore.Value,
                "DLSS5 pack files were restored. ReShade module/INI/log files are left in place; use the official ReShade uninstaller if they are not needed."));
    }

    /// <summary>
    /// One pass over the top-level folder finds a ReShade-signed module, legacy addons and the
    /// loader, prefixed leftovers, pack extras and the three ReShade config or log files. The
    /// loader alone is enough to set LegacyRenoDx, and it is listed first in LegacyFiles.
    /// </summary>
    private static TargetInventory ScanTarget(string target)
    {
        string? module = FindReShadeModule(target);
        string[] legacyAddons = FindLegacyAddons(target);
        string[] leftovers = EnumerateLeftoverNames(target);
        bool legacyLoader = File.Exists(Path.Combine(target, "nvngx_dlssnr.dll"));
        // Both operands are already computed, so the non-short-circuit | only combines them;
        // either one sets the flag.
        bool legacyRenoDx = legacyAddons.Length != 0 | legacyLoader;

        var legacyFiles = new List<string>();
        if (legacyLoader)
        {
            legacyFiles.Add("nvngx_dlssnr.dll");
        }

        legacyFiles.AddRange(legacyAddons);

        // True if any KnownExtras file exists, or if the GITC-Uplift folder exists even when it is
        // empty.
        bool extras = KnownExtras.Any(name => File.Exists(Path.Combine(target, name))) ||
            Directory.Exists(Path.Combine(target, "GITC-Uplift"));
        // These three names are checked only at the top level of the target.
        bool ini = File.Exists(Path.Combine(target, "ReShade.ini"));
        bool log = File.Exists(Path.Combine(target, "ReShade.log"));
        bool preset = File.Exists(Path.Combine(target, "ReShadePreset.ini"));

        return new TargetInventory(
            module,
            ini,
            log,
            preset,
            legacyRenoDx,
            legacyAddons,
            legacyFiles,
            leftovers,
            extras);
    }

    /// <summary>
    /// Returns the first module in ReShadeModules order whose version text contains 'ReShade'. A
    /// game's own d3d11.dll without that text is skipped, and only one module is reported even if
    /// several match.
    /// </summary>
    private static string? FindReShadeModule(string target)
    {
        foreach (string module in ReShadeModules)
        {
            string path = Path.Combine(target, module);
            if (!File.Exists(path))
            {
                continue;
            }

            string? version = ReadVersionText(path);
            if (version is not null && version.Contains("ReShade", StringComparison.OrdinalIgnoreCase))
            {
                return module;
            }
        }

        return null;
    }

    /// <summary>
    /// Top-level files starting 'renodx-dlss' with an .addon, .addon32 or .addon64 extension. An
    /// enumeration error gives an empty array, so the folder then looks free of legacy addons.
    /// </summary>
    private static string[] FindLegacyAddons(string target)
    {
        try
        {
            return Directory.EnumerateFiles(target, "renodx-dlss*", SearchOption.TopDirectoryOnly)
                .Where(static path =>
                {
                    string extension = Path.GetExtension(path);
                    return extension.Equals(".addon", StringComparison.OrdinalIgnoreCase) ||
                        extension.Equals(".addon32", StringComparison.OrdinalIgnoreCase) ||
                        extension.Equals(".addon64", StringComparison.OrdinalIgnoreCase);
                })
                .Select(static path => Path.GetFileName(path))
                .Where(static name => name is not null)
                .Cast<string>()
                .ToArray();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Returns top-level non-addon files matching AddonLeftoverPrefixes. For example,
    /// 'reshade.ini.renodx-dlss5.bak' matches, while 'renodx-dlss5.addon64' is excluded here and
    /// counted as a legacy addon instead.
    /// </summary>
    private static string[] EnumerateLeftoverNames(string target)
    {
        string[] files;
        try
        {
            files = Directory.GetFiles(target, "*", SearchOption.TopDirectoryOnly);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return Array.Empty<string>();
        }

        return files
            .Select(static path => Path.GetFileName(path))
            .Where(static name => !string.IsNullOrWhiteSpace(name))
            .Select(static name => name!)
            .Where(static name =>
            {
                string extension = Path.GetExtension(name);
                return !extension.Equals(".addon", StringComparison.OrdinalIgnoreCase) &&
                    !extension.Equals(".addon32", StringComparison.OrdinalIgnoreCase) &&
                    !extension.Equals(".addon64", StringComparison.OrdinalIgnoreCase);
            })
            .Where(static name => AddonLeftoverPrefixes.Any(
                prefix => name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
            .ToArray();
    }

    /// <summary>
    /// Joins product name, description and company from the version resource with spaces, skipping
    /// blank fields. When all fields are blank the result is an empty string, so callers' Contains
    /// checks fail; an I/O or access error returns null.
    /// </summary>
    private static string? ReadVersionText(string path)
    {
        try
        {
            FileVersionInfo info = FileVersionInfo.GetVersionInfo(path);
            return string.Join(" ", new[] { info.ProductName, info.FileDescription, info.CompanyName }
                .Where(static value => !string.IsNullOrWhiteSpace(value)));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Maps a found module back to a setup argument for the uninstaller, with dxgi.dll mapping to
    /// 'd3d12'. Unknown names give null, and RunOfficialUninstallerAsync then leaves removal to
    /// direct deletion.
    /// </summary>
    private static string? ApiFromModule(string module) => module.ToLowerInvariant() switch
    {
        "d3d9.dll" => "d3d9",
        "d3d10.dll" => "d3d10",
        "d3d11.dll" => "d3d11",
        "d3d12.dll" => "d3d12",
        "dxgi.dll" => "d3d12",
        "opengl32.dll" => "opengl",
        _ => null,
    };

    /// <summary>
    /// Lists what still looks like part of this deployment after deletion, in a fixed order; the
    /// local Add drops repeats case-insensitively. Protected pack paths are not listed, so files
    /// that existed before deployment do not count as remaining.
    /// </summary>
    private static List<string> DescribeRemaining(
        string target,
        TargetInventory inventory,
        IReadOnlyList<PackFileEntry> packFiles,
        HashSet<string> protectedPaths)
    {
        var remaining = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        void Add(string value)
        {
            if (seen.Add(value))
            {
                remaining.Add(value);
            }
        }

        if (inventory.ReShadeModule is not null)
        {
            Add(inventory.ReShadeModule);
        }

        if (inventory.ReShadeIni)
        {
            Add("ReShade.ini");
        }

        if (inventory.ReShadeLog)
        {
            Add("ReShade.log");
        }

        if (inventory.ReShadePreset)
        {
            Add("ReShadePreset.ini");
        }

        foreach (string addon in inventory.LegacyAddons)
        {
            Add(addon);
        }

        if (inventory.LegacyRenoDx)
        {
            Add("nvngx_dlssnr.dll");
        }

        foreach (string leftover in inventory.Leftovers)
        {
            Add(leftover);
        }

        // All extras collapse into one 'GITC Uplift files' label rather than individual names.
        if (inventory.Extras)
        {
            Add("GITC Uplift files");
        }

        foreach (PackFileEntry file in packFiles)
        {
            if (protectedPaths.Contains(file.RelativePath))
            {
                continue;
            }

            Result<string> path = SafePath.CombineUnderRoot(target, file.RelativePath);
            if (path.IsSuccess && File.Exists(path.Value))
            {
                Add(file.RelativePath);
            }
        }

        return remaining;
    }

    /// <summary>
    /// Tries the pack's verified setup with '--state uninstall' before direct deletion. Each
    /// obstacle it checks for (no API for the module, no pack, an unverified installer, a non-zero
    /// exit, a timeout, or a failed start) becomes a note instead of a failure, and the direct
    /// deletion that follows runs either way.
    /// </summary>
    private async Task RunOfficialUninstallerAsync(
        string target,
        string exePath,
        string module,
        List<string> notes,
        IProgress<DeploymentProgress>? progress,
        CancellationToken cancellationToken)
    {
        string? api = ApiFromModule(module);
        if (api is null)
        {
            notes.Add("No ReShade API matches the installed module; direct deletion is used.");
            return;
        }

        PackLocation? location = await packs.FindAsync(PackId, cancellationToken);
        if (location is null)
        {
            notes.Add("The DLSS5 pack is not available; direct deletion is used.");
            return;
        }

        Result<InstallerInfo> installer = ResolveInstaller(location);
        if (installer.IsFailure)
        {
            notes.Add("The ReShade installer could not be verified; direct deletion is used.");
            return;
        }

        string arguments = installer.Value.ArgumentsTemplate.Replace("{api}", api, StringComparison.OrdinalIgnoreCase);
        // Example: '--headless --api {api}' with module d3d11.dll becomes '--headless --api d3d11
        // --state uninstall' followed by the quoted exe path; the run gets 30 seconds.
        arguments = $"{arguments} --state uninstall \"{exePath}\"";
        progress?.Report(new DeploymentProgress("uninstaller", "ReShade", 0, 0));

        try
        {
            ProcessResult run = await processRunner.RunAsync(
                installer.Value.InstallerPath,
                arguments,
                target,
                TimeSpan.FromSeconds(30),
                cancellationToken);
            if (run.TimedOut || run.ExitCode != 0)
            {
                notes.Add("The official ReShade uninstaller did not finish; remaining files are deleted directly.");
                return;
            }

            notes.Add("The official ReShade uninstaller removed the ReShade module.");
        }
        catch (Exception error) when (error is IOException or Win32Exception)
        {
            logger.LogWarning(error, "Could not start the ReShade uninstaller");
            notes.Add("The official ReShade uninstaller could not be started; direct deletion is used.");
        }
    }

    /// <summary>
    /// Runs in a fixed order: validate the folder; capture the inventory, manifest and pack
    /// entries; restore engine-tracked files; try the official uninstaller; delete by group; prune
    /// empty shader folders. The inventory and protected paths are taken before restore so they
    /// describe the folder as it was found.
    /// </summary>
    public async Task<Result<Dlss5UninstallReport>> UninstallAsync(
        string targetDirectory,
        string exePath,
        IProgress<DeploymentProgress>? progress,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(targetDirectory))
        {
            return Result<Dlss5UninstallReport>.Fail(new AppError(ErrorCode.InvalidArgument, "target directory is empty"));
        }

        string target;
        try
        {
            target = Path.GetFullPath(targetDirectory);
        }
        catch (Exception error) when (error is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return Result<Dlss5UninstallReport>.Fail(new AppError(ErrorCode.InvalidArgument, error.Message));
        }

        if (!Directory.Exists(target))
        {
            return Result<Dlss5UninstallReport>.Fail(new AppError(ErrorCode.InvalidArgument, target));
        }

        if (SafePath.IsProtectedSystemDirectory(target))
        {
            return Result<Dlss5UninstallReport>.Fail(new AppError(ErrorCode.ProtectedPath, target));
        }

        TargetInventory inventory = ScanTarget(target);
        // A null manifest means nothing is protected, so pack files are removed whenever their
        // hash matches.
        DeploymentManifest? manifest = await engine.LoadManifestAsync(FamilyId, target, cancellationToken);
        HashSet<string> protectedPaths = GetProtectedPaths(manifest);
        IReadOnlyList<PackFileEntry> packFiles = await LoadPackFileEntriesAsync(cancellationToken);
        var removed = new List<string>();
        var notes = new List<string>();

        Result<RestoreReport> restore = await engine.RestoreAsync(FamilyId, target, progress, cancellationToken);
        // A missing manifest is accepted, for example for a folder never deployed by the engine,
        // and cleanup continues. Any other restore error returns before the direct deletion steps.
        if (restore.IsFailure && restore.Error.Code != ErrorCode.ManifestMissing)
        {
            return Result<Dlss5UninstallReport>.Fail(restore.Error);
        }

        if (restore.IsSuccess)
        {
            notes.Add($"Restored {restore.Value.RestoredFiles} file(s) and removed {restore.Value.RemovedFiles} deployed file(s).");
            if (restore.Value.Conflicts > 0)
            {
                notes.Add($"{restore.Value.Conflicts} modified file(s) were left in place.");
            }
        }

        // The official uninstaller needs both a detected ReShade module and an existing exe;
        // without the exe, the module is left to DeleteCoreFiles.
        if (inventory.ReShadeModule is not null && !string.IsNullOrWhiteSpace(exePath) && File.Exists(exePath))
        {
            await RunOfficialUninstallerAsync(target, exePath, inventory.ReShadeModule, notes, progress, cancellationToken);
        }
        else if (inventory.ReShadeModule is not null)
        {
            notes.Add("The game executable was not available; ReShade is removed by direct deletion.");
        }

        progress?.Report(new DeploymentProgress("uninstalling", "ReShade files", 0, 1));
        // Each group is best-effort and reports into removed and notes, so later groups still run
        // when earlier deletions fail. Pack files are matched by hash after the name-based groups.
        DeleteCoreFiles(target, removed, notes);
        DeleteLeftoverFiles(target, removed, notes);
        DeleteKnownExtras(target, removed, notes);
        DeleteLegacyFiles(target, inventory, removed, notes);
        DeleteKnownShaders(target, removed, notes);
        await DeletePackFilesAsync(target, packFiles, protectedPaths, removed, notes, cancellationToken);
        RemoveD3D12Agility(target, removed, notes);
        // Pruning runs last so shader folders emptied by the steps above can be removed.
        PruneEmptyDirectories(target, removed);

        // A fresh ScanTarget measures the result instead of relying on the inventory taken before
        // deletion.
        List<string> remaining = DescribeRemaining(target, ScanTarget(target), packFiles, protectedPaths);
        // Metadata is discarded only when nothing remains, so after a partial cleanup a retry
        // still sees the same manifest and protected paths.
        if (remaining.Count == 0)
        {
            Result discard = await engine.DiscardBackupAsync(FamilyId, target, cancellationToken);
            if (discard.IsSuccess)
            {
                notes.Add("Deployment manifest and backups were removed.");
            }
            else
            {
                notes.Add($"Could not remove deployment metadata: {discard.Error.Code}");
            }
        }
        else
        {
            notes.Add("Some files remain; deployment metadata was kept so the cleanup can be retried.");
        }

        progress?.Report(new DeploymentProgress("done", string.Empty, 1, 1));

        // Nothing removed, nothing left and nothing found beforehand means the folder held no
        // deployment; this result carries a plain message and drops any notes.
        if (removed.Count == 0 && remaining.Count == 0 && inventory.HasNothing)
        {
            return Result<Dlss5UninstallReport>.Ok(new Dlss5UninstallReport(
                Array.Empty<string>(),
                Array.Empty<string>(),
                "No ReShade or DLSS5 deployment was detected in this directory."));
        }

        string message = remaining.Count == 0
            ? "ReShade and DLSS5 files were removed from this directory. Deletions are permanent and do not use the Recycle Bin."
            : "Some files could not be removed. Close the game and try again.";
        // Notes are appended one per line under the headline, for example restore counts and each
        // file that could not be deleted.
        if (notes.Count > 0)
        {
            message = message + "\n" + string.Join("\n", notes);
        }

        return Result<Dlss5UninstallReport>.Ok(new Dlss5UninstallReport(removed, remaining, message));
    }

    /// <summary>
    /// Deletes only modules whose version text contains 'ReShade', but deletes ReShade.ini,
    /// ReShade.log and ReShadePreset.ini whenever they are present.
    /// </summary>
    private static void DeleteCoreFiles(string target, List<string> removed, List<string> notes)
    {
        foreach (string module in ReShadeModules)
        {
            string path = Path.Combine(target, module);
            if (!File.Exists(path))
            {
                continue;
            }

            string? version = ReadVersionText(path);
            if (version is not null && version.Contains("ReShade", StringComparison.OrdinalIgnoreCase))
            {
                TryDeleteFile(path, removed, notes);
            }
        }

        foreach (string name in new[] { "ReShade.ini", "ReShade.log", "ReShadePreset.ini" })
        {
            TryDeleteFile(Path.Combine(target, name), removed, notes);
        }
    }

    /// <summary>
    /// Re-enumerates instead of using the inventory, so leftovers are matched against the folder as
    /// it stands after restore and the official uninstaller.
    /// </summary>
    private static void DeleteLeftoverFiles(string target, List<string> removed, List<string> notes)
    {
        foreach (string name in EnumerateLeftoverNames(target))
        {
            TryDeleteFile(Path.Combine(target, name), removed, notes);
        }
    }

    /// <summary>
    /// Removes the fixed pack files, then the GITC-Uplift folder recursively with all its contents.
    /// </summary>
    private static void DeleteKnownExtras(string target, List<string> removed, List<string> notes)
    {
        foreach (string name in KnownExtras)
        {
            TryDeleteFile(Path.Combine(target, name), removed, notes);
        }

        string directory = Path.Combine(target, "GITC-Uplift");
        if (Directory.Exists(directory))
        {
            TryDeleteDirectory(directory, "GITC-Uplift", removed, notes);
        }
    }

    /// <summary>
    /// Works from the inventory taken before restore. The loader name is tried even when only
    /// addons were found, and a missing file is skipped by TryDeleteFile.
    /// </summary>
    private static void DeleteLegacyFiles(string target, TargetInventory inventory, List<string> removed, List<string> notes)
    {
        if (!inventory.LegacyRenoDx)
        {
            return;
        }

        TryDeleteFile(Path.Combine(target, "nvngx_dlssnr.dll"), removed, notes);
        foreach (string addon in inventory.LegacyAddons)
        {
            TryDeleteFile(Path.Combine(target, addon), removed, notes);
        }
    }

    /// <summary>
    /// Removes the two shader files from Shaders and from its GITC-Uplift subfolder, then removes
    /// that subfolder only if it is now empty, so other shaders placed there stay.
    /// </summary>
    private static void DeleteKnownShaders(string target, List<string> removed, List<string> notes)
    {
        string shaders = Path.Combine(target, "reshade-shaders", "Shaders");
        foreach (string name in new[] { "Uplift.fx", "UpliftMask.fx" })
        {
            TryDeleteFile(Path.Combine(shaders, name), removed, notes);
            TryDeleteFile(Path.Combine(shaders, "GITC-Uplift", name), removed, notes);
        }

        string packFolder = Path.Combine(shaders, "GITC-Uplift");
        if (Directory.Exists(packFolder) && !Directory.EnumerateFileSystemEntries(packFolder).Any())
        {
            TryDeleteDirectory(packFolder, "reshade-shaders\\Shaders\\GITC-Uplift", removed, notes);
        }
    }

    /// <summary>
    /// Removes the D3D12 folder only when it holds exactly one file, named D3D12Core.dll, whose
    /// version text contains the checked vendor name. Any extra file or a different name leaves the
    /// folder untouched.
    /// </summary>
    private static void RemoveD3D12Agility(string target, List<string> removed, List<string> notes)
    {
        string directory = Path.Combine(target, "D3D12");
        if (!Directory.Exists(directory))
        {
            return;
        }

        string[] files;
        try
        {
            files = Directory.GetFiles(directory);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            notes.Add("Could not inspect D3D12\\: " + error.Message);
            return;
        }

        if (files.Length != 1 || !string.Equals(Path.GetFileName(files[0]), "D3D12Core.dll", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        string? version = ReadVersionText(files[0]);
        if (version is null || !version.Contains("Microsoft", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        TryDeleteFile(files[0], removed, notes);
        TryDeleteDirectory(directory, "D3D12", removed, notes);
    }

    /// <summary>
    /// Deletes empty subfolders of reshade-shaders depth-first, then reshade-shaders itself if it
    /// is empty; failures are ignored without a note.
    /// </summary>
    private static void PruneEmptyDirectories(string target, List<string> removed)
    {
        string shaders = Path.Combine(target, "reshade-shaders");
        if (!Directory.Exists(shaders))
        {
            return;
        }

        DeleteEmptyChildren(shaders);
        if (!Directory.EnumerateFileSystemEntries(shaders).Any())
        {
            try
            {
                Directory.Delete(shaders);
                removed.Add("reshade-shaders\\");
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>
    /// Children are visited before their parent is checked, so a chain of empty folders a\b\c is
    /// removed bottom-up in one call.
    /// </summary>
    private static void DeleteEmptyChildren(string directory)
    {
        foreach (string child in Directory.EnumerateDirectories(directory))
        {
            DeleteEmptyChildren(child);
            try
            {
                if (!Directory.EnumerateFileSystemEntries(child).Any())
                {
                    Directory.Delete(child);
                }
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>
    /// Records only the file name in removed, so same-named files from different folders look alike
    /// in the report; a missing file is skipped without a note.
    /// </summary>
    private static void TryDeleteFile(string path, List<string> removed, List<string> notes)
    {
        if (!File.Exists(path))
        {
            return;
        }

        try
        {
            File.Delete(path);
            removed.Add(Path.GetFileName(path));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            notes.Add("Could not delete " + Path.GetFileName(path) + ": " + error.Message);
        }
    }

    /// <summary>
    /// Deletes recursively and records the label, not the full path, with a trailing backslash.
    /// </summary>
    private static void TryDeleteDirectory(string path, string label, List<string> removed, List<string> notes)
    {
        try
        {
            Directory.Delete(path, true);
            removed.Add(label + "\\");
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            notes.Add("Could not delete " + label + ": " + error.Message);
        }
    }

    #endregion
}
