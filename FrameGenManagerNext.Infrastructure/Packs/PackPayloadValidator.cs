/*
 * Checks a pack's payload directory against the sizes and SHA-256 digests its manifest declares.
 * It covers the file list, the optional INI template and the source of each runInstaller step.
 * Every path is resolved through SafePath.CombineUnderRoot against the full payload root. Each
 * check appends to one shared error list rather than stopping, so a caller gets all problems in a
 * single PackValidationResult. With verifyHashes false, existence and declared sizes are still
 * checked but no digest is computed.
 */
using System.Security.Cryptography;
using FrameGenManagerNext.Domain.Packs;
using FrameGenManagerNext.Domain.Safety;

namespace FrameGenManagerNext.Infrastructure.Packs;

/// <summary>
/// Verifies that a pack payload is present and matches its declared size and SHA-256 values.
/// </summary>
public static class PackPayloadValidator
{
    public static async Task<PackValidationResult> ValidateAsync(
        AssetPack pack,
        string payloadDirectory,
        bool verifyHashes = true,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(pack);
        ArgumentException.ThrowIfNullOrWhiteSpace(payloadDirectory);

        // Normalized once so that every entry, the INI template and each installer are resolved
        // against the same absolute root.
        var root = Path.GetFullPath(payloadDirectory);
        var errors = new List<PackValidationError>();

        // An empty or missing file list ends validation at once with a single error, and the INI
        // template and installer steps are not checked in that case.
        if (pack.Files is null || pack.Files.Count == 0)
        {
            return new PackValidationResult([
                new PackValidationError("PACK-101", "files", "Pack has no files to validate."),
            ]);
        }

        for (var index = 0; index < pack.Files.Count; index++)
        {
            var file = pack.Files[index];
            // Error locations mirror the manifest shape: the third entry's digest, for example, is
            // reported as files[2].sha256.
            var path = $"files[{index}]";

            if (file is null)
            {
                errors.Add(new PackValidationError("PACK-022", path, "File entry must not be null."));
                continue;
            }

            // A source that cannot be placed under the root is reported and the entry skipped, so
            // this loop opens no file that does not resolve under the payload directory.
            var resolved = SafePath.CombineUnderRoot(root, file.Source);
            if (resolved.IsFailure)
            {
                errors.Add(new PackValidationError("PACK-101", path + ".source", resolved.Error?.Diagnostic ?? "Invalid source path."));
                continue;
            }

            var source = resolved.Value!;
            if (!File.Exists(source))
            {
                errors.Add(new PackValidationError("PACK-101", path + ".source", "File not found: " + source));
                continue;
            }

            try
            {
                var info = new FileInfo(source);
                // Size is optional and is compared only when declared. A mismatch is recorded
                // without stopping the hash check for the same entry.
                if (file.Size is { } declaredSize && declaredSize != info.Length)
                {
                    errors.Add(new PackValidationError(
                        "PACK-102",
                        path + ".size",
                        $"Expected {file.Size.Value} bytes but found {info.Length}."));
                }

                if (!verifyHashes)
                {
                    continue;
                }

                // With hashing on, a missing digest is itself an error, so every file needs a
                // declared SHA-256 to pass.
                if (string.IsNullOrWhiteSpace(file.Sha256))
                {
                    errors.Add(new PackValidationError("PACK-103", path + ".sha256", "SHA-256 is missing."));
                    continue;
                }

                await using var stream = File.OpenRead(source);
                // Convert.ToHexString yields uppercase hex, so the comparison below ignores case
                // in order to accept lowercase manifest digests.
                var hash = Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken));
                if (!string.Equals(hash, file.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    errors.Add(new PackValidationError(
                        "PACK-103",
                        path + ".sha256",
                        $"Expected {file.Sha256} but found {hash}."));
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or CryptographicException)
            {
                // A read or hash failure becomes an error for this entry, and the loop moves on to
                // the next file.
                errors.Add(new PackValidationError("PACK-105", path + ".source", exception.Message));
            }
        }

        if (pack.Ini is not null)
        {
            // The INI template is checked only when the manifest declares one.
            await ValidateIniTemplateAsync(pack.Ini, root, verifyHashes, errors, cancellationToken);
        }

        await ValidateInstallerStepsAsync(pack, root, verifyHashes, errors, cancellationToken);

        return new PackValidationResult(errors);
    }

    private static async Task ValidateIniTemplateAsync(
        AssetPackIni ini,
        string root,
        bool verifyHashes,
        List<PackValidationError> errors,
        CancellationToken cancellationToken)
    {
        // An unresolvable path and a missing file share code PACK-104, and the message tells them
        // apart.
        var resolved = SafePath.CombineUnderRoot(root, ini.Template);
        if (resolved.IsFailure || !File.Exists(resolved.Value!))
        {
            errors.Add(new PackValidationError(
                "PACK-104",
                "ini.template",
                resolved.IsFailure ? resolved.Error?.Diagnostic ?? "Invalid INI template path." : "INI template not found: " + resolved.Value));
            return;
        }

        try
        {
            var info = new FileInfo(resolved.Value!);
            // Mirrors the file-entry checks, all under code PACK-106: the optional size is checked
            // first, then a required digest when hashing is on.
            if (ini.TemplateSize is { } declaredSize && declaredSize != info.Length)
            {
                errors.Add(new PackValidationError(
                    "PACK-106",
                    "ini.templateSize",
                    $"Expected {ini.TemplateSize.Value} bytes but found {info.Length}."));
            }

            if (!verifyHashes)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(ini.TemplateSha256))
            {
                errors.Add(new PackValidationError("PACK-106", "ini.templateSha256", "SHA-256 is missing."));
                return;
            }

            var hash = await HashFileAsync(resolved.Value!, cancellationToken);
            if (!string.Equals(hash, ini.TemplateSha256, StringComparison.OrdinalIgnoreCase))
            {
                errors.Add(new PackValidationError(
                    "PACK-106",
                    "ini.templateSha256",
                    $"Expected {ini.TemplateSha256} but found {hash}."));
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or CryptographicException)
        {
            errors.Add(new PackValidationError("PACK-105", "ini.template", exception.Message));
        }
    }

    private static async Task ValidateInstallerStepsAsync(
        AssetPack pack,
        string root,
        bool verifyHashes,
        List<PackValidationError> errors,
        CancellationToken cancellationToken)
    {
        if (pack.Steps is null)
        {
            return;
        }

        for (var index = 0; index < pack.Steps.Count; index++)
        {
            var step = pack.Steps[index];
            // Only runInstaller steps, matched in any case, are checked here; null steps and other
            // step types are skipped.
            if (step is null || !string.Equals(step.Type, "runInstaller", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Copied into a case-insensitive dictionary so that Source and source name the same
            // argument. If both appear, the one enumerated later wins.
            var arguments = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
            if (step.Arguments is not null)
            {
                foreach (var argument in step.Arguments)
                {
                    arguments[argument.Key] = argument.Value;
                }
            }

            // A runInstaller step without a source argument is not treated as an error and is
            // simply skipped.
            if (!arguments.TryGetValue("source", out var source) || string.IsNullOrWhiteSpace(source))
            {
                continue;
            }

            var path = $"steps[{index}].source";
            var resolved = SafePath.CombineUnderRoot(root, source);
            if (resolved.IsFailure || !File.Exists(resolved.Value!))
            {
                errors.Add(new PackValidationError(
                    "PACK-107",
                    path,
                    resolved.IsFailure ? resolved.Error?.Diagnostic ?? "Invalid installer path." : "Installer not found: " + resolved.Value));
                continue;
            }

            if (!verifyHashes)
            {
                continue;
            }

            // The expected digest comes from the step's sha256 argument rather than from a typed
            // field.
            if (!arguments.TryGetValue("sha256", out var expected) || string.IsNullOrWhiteSpace(expected))
            {
                errors.Add(new PackValidationError("PACK-107", path + ".sha256", "Installer SHA-256 is missing."));
                continue;
            }

            try
            {
                var hash = await HashFileAsync(resolved.Value!, cancellationToken);
                if (!string.Equals(hash, expected, StringComparison.OrdinalIgnoreCase))
                {
                    errors.Add(new PackValidationError(
                        "PACK-107",
                        path + ".sha256",
                        $"Expected {expected} but found {hash}."));
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or CryptographicException)
            {
                // Installer read failures use PACK-107, unlike the PACK-105 code used for files
                // and the INI template.
                errors.Add(new PackValidationError("PACK-107", path, exception.Message));
            }
        }
    }

    /// <summary>
    /// Streams the file into SHA-256 and returns uppercase hex, the same form the file loop
    /// computes inline.
    /// </summary>
    private static async Task<string> HashFileAsync(string path, CancellationToken cancellationToken)
    {
        await using var stream = File.OpenRead(path);
        var bytes = await SHA256.HashDataAsync(stream, cancellationToken);
        return Convert.ToHexString(bytes);
    }
}
