using FrameGenManagerNext.Core.Features.Deployment;
using FrameGenManagerNext.Core.Features.Packs;
using FrameGenManagerNext.Domain;
using FrameGenManagerNext.Domain.Deployment;
using FrameGenManagerNext.Domain.Errors;
using FrameGenManagerNext.Domain.Packs;
using FrameGenManagerNext.Domain.Results;
using FrameGenManagerNext.Domain.Safety;

namespace FrameGenManagerNext.Core.Features.Reframework;

/// <summary>
/// Installs and removes REFramework for RE Engine games: its dinput8.dll proxy goes in through the
/// deployment engine, and the reframework folder it creates at run time is swept on uninstall.
/// </summary>
public sealed class ReframeworkDeploymentService(IPackRepository packs, IDeploymentEngine engine) : IReframeworkDeploymentService
{
    public const string FamilyId = "reframework";
    public const string PackId = "reframework";
    private const string ProxyName = "dinput8.dll";
    private const string RuntimeDirectory = "reframework";

    public async Task<Result<DeploymentInspection>> InspectAsync(string targetDirectory, CancellationToken cancellationToken)
    {
        Result<DeploymentPlan> plan = await BuildPlanAsync(targetDirectory, cancellationToken).ConfigureAwait(false);
        return plan.IsFailure
            ? Result<DeploymentInspection>.Fail(plan.Error!)
            : await engine.InspectAsync(plan.Value!, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Skips with AlreadyExists when REFramework is there (deployed by us, or a dinput8.dll beside its
    /// reframework folder) and with Conflict when dinput8.dll belongs to another mod; callers show
    /// these as notes and go on. A Partial deployment is deployed again.
    /// </summary>
    public async Task<Result<DeploymentReport>> InstallAsync(string targetDirectory, IProgress<DeploymentProgress> progress, CancellationToken cancellationToken)
    {
        Result<DeploymentPlan> plan = await BuildPlanAsync(targetDirectory, cancellationToken).ConfigureAwait(false);
        if (plan.IsFailure)
        {
            return Result<DeploymentReport>.Fail(plan.Error!);
        }

        Result<DeploymentInspection> inspection = await engine.InspectAsync(plan.Value!, cancellationToken).ConfigureAwait(false);
        if (inspection.IsFailure)
        {
            return Result<DeploymentReport>.Fail(inspection.Error!);
        }

        string target = plan.Value!.TargetDirectory;
        // Any recorded state except NotDeployed or Partial counts as installed. A dinput8.dll
        // beside a reframework folder also counts, even without a manifest. This check must come
        // before the Conflict check, or such an install would be reported as another mod.
        if (inspection.Value!.State is not (DeploymentState.NotDeployed or DeploymentState.Partial) ||
            File.Exists(Path.Combine(target, ProxyName)) && Directory.Exists(Path.Combine(target, RuntimeDirectory)))
        {
            return Result<DeploymentReport>.Fail(AppError.Create(ErrorCode.AlreadyExists, ("target", target), ("reason", "REFramework is already installed")));
        }

        // A dinput8.dll without the reframework folder is taken to be another mod's, and it is
        // never overwritten.
        if (File.Exists(Path.Combine(target, ProxyName)))
        {
            return Result<DeploymentReport>.Fail(AppError.Create(ErrorCode.Conflict, ("target", target), ("file", ProxyName), ("reason", "dinput8.dll belongs to another mod")));
        }

        return await engine.DeployAsync(plan.Value!, progress, cancellationToken).ConfigureAwait(false);
    }

    public async Task<Result<RestoreReport>> UninstallAsync(string targetDirectory, IProgress<DeploymentProgress> progress, CancellationToken cancellationToken)
    {
        PackLocation? location = await packs.FindAsync(PackId, cancellationToken).ConfigureAwait(false);
        // The owned directories come from the current pack. When the pack is not found, none are
        // passed.
        return await engine.RestoreAsync(FamilyId, targetDirectory, progress, cancellationToken, location?.Pack.OwnedDirectories).ConfigureAwait(false);
    }

    private async Task<Result<DeploymentPlan>> BuildPlanAsync(string targetDirectory, CancellationToken cancellationToken)
    {
        // Empty input is rejected before GetFullPath, which throws on it.
        if (string.IsNullOrWhiteSpace(targetDirectory))
        {
            return Result<DeploymentPlan>.Fail(new AppError(ErrorCode.InvalidPath, "target directory is empty"));
        }

        string target;
        try
        {
            // A relative input is resolved against the current directory. Only path-format
            // exceptions become InvalidPath; any other exception propagates.
            target = Path.GetFullPath(targetDirectory);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return Result<DeploymentPlan>.Fail(new AppError(ErrorCode.InvalidPath, ex.Message));
        }

        // The protected-directory check runs on the resolved path, so relative or oddly written
        // forms are judged by where they point.
        if (SafePath.IsProtectedSystemDirectory(target))
        {
            return Result<DeploymentPlan>.Fail(new AppError(ErrorCode.ProtectedPath, target));
        }

        PackLocation? location = await packs.FindAsync(PackId, cancellationToken).ConfigureAwait(false);
        if (location is null)
        {
            return Result<DeploymentPlan>.Fail(AppError.Create(ErrorCode.PackNotFound, ("pack", PackId)));
        }

        // The pack schema is checked against the running app version before any file is planned.
        if (!AssetPackValidator.ValidateSchema(location.Pack, AppInfo.Version).IsValid)
        {
            return Result<DeploymentPlan>.Fail(AppError.Create(ErrorCode.PackInvalid, ("pack", PackId)));
        }

        var files = new List<DeploymentFilePlan>();
        foreach (AssetPackFile file in location.Pack.Files)
        {
            // The source must stay under the payload folder, exist, and carry a size and hash. One
            // bad file fails the whole plan, so nothing is half-planned.
            Result<string> source = SafePath.CombineUnderRoot(location.PayloadDirectory, file.Source);
            if (source.IsFailure || !File.Exists(source.Value) || file.Size is null || string.IsNullOrWhiteSpace(file.Sha256))
            {
                return Result<DeploymentPlan>.Fail(AppError.Create(ErrorCode.PackInvalid, ("pack", PackId), ("file", file.Source)));
            }

            files.Add(new DeploymentFilePlan(file.Target, source.Value, null, file.Sha256, file.Size.Value, file.Role));
        }

        // REFramework takes no options, so the plan carries an empty ordinal dictionary.
        return Result<DeploymentPlan>.Ok(new DeploymentPlan(
            FamilyId, location.Pack.Id, location.Pack.Version, target, files, new Dictionary<string, string>(StringComparer.Ordinal)));
    }
}
