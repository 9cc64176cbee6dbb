/*
 * Checks an asset pack manifest against schema version 1 and gathers every problem it finds
 * instead of stopping at the first. ValidateSchema runs the checks in a fixed order: header
 * fields, the app-version requirement, GPU routes, then files, whose normalized targets feed the
 * owned-directory and INI conflict checks, and finally steps, where the pack's trust level gates
 * runInstaller. Each failure becomes a PackValidationError with a PACK code, an indexed field path
 * such as files[2].sha256, and a message. Paths pass through SafePath, and name lookups are
 * case-insensitive.
 */
using System.Text.RegularExpressions;
using FrameGenManagerNext.Domain.Ini;
using FrameGenManagerNext.Domain.Safety;

namespace FrameGenManagerNext.Domain.Packs;

public static class AssetPackValidator
{
    public const int SupportedSchemaVersion = 1;

    /// <summary>
    /// Role, route, INI mode and step-type names are matched case-insensitively, so "Proxy" and
    /// "proxy" are both accepted.
    /// </summary>
    private static readonly HashSet<string> AllowedRoles = new(StringComparer.OrdinalIgnoreCase)
    {
        "proxy", "runtime", "sr", "addon", "model", "shader", "effect", "texture", "preset", "installer", "config", "other",
    };

    private static readonly HashSet<string> AllowedGpuRoutes = new(StringComparer.OrdinalIgnoreCase)
    {
        "Any", "Sm86", "Sm75", "Gtx16", "Pascal", "NotNeeded", "Unsupported", "Unknown",
    };

    private static readonly HashSet<string> AllowedIniModes = new(StringComparer.OrdinalIgnoreCase)
    {
        "merge", "replace",
    };

    private static readonly HashSet<string> AllowedStepTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "copyFiles", "writeIni", "runInstaller", "removeStaleFiles",
    };

    /// <summary>
    /// An id starts with a lowercase letter or digit and is followed by 1 to 63 more of
    /// [a-z0-9._-], so lengths run from 2 to 64. "a" fails, "fg.pack-2" passes, and any uppercase
    /// letter is rejected.
    /// </summary>
    private static readonly Regex IdPattern = new("^[a-z0-9][a-z0-9._-]{1,63}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Accepts MAJOR.MINOR.PATCH with optional pre-release and build suffixes, for example
    /// "1.2.3-rc.1+b.5"; "1.2" fails.
    /// </summary>
    private static readonly Regex SemVerPattern = new(@"^\d+\.\d+\.\d+(-[0-9A-Za-z.-]+)?(\+[0-9A-Za-z.-]+)?$", RegexOptions.CultureInvariant);
    private static readonly Regex Sha256Pattern = new("^[0-9a-fA-F]{64}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Throws on a null pack; bad content never throws and only adds errors, so the result is valid
    /// only when every check passed. Without currentAppVersion the minimum-version comparison is
    /// skipped.
    /// </summary>
    public static PackValidationResult ValidateSchema(AssetPack pack, string? currentAppVersion = null)
    {
        ArgumentNullException.ThrowIfNull(pack);

        var errors = new List<PackValidationError>();

        if (pack.SchemaVersion != SupportedSchemaVersion)
        {
            Add(errors, "PACK-001", "schemaVersion", $"Only schema version {SupportedSchemaVersion} is supported.");
        }

        if (string.IsNullOrWhiteSpace(pack.Id) || !IdPattern.IsMatch(pack.Id))
        {
            Add(errors, "PACK-002", "id", "Pack id must match ^[a-z0-9][a-z0-9._-]{1,63}$.");
        }

        if (string.IsNullOrWhiteSpace(pack.Version) || !SemVerPattern.IsMatch(pack.Version))
        {
            Add(errors, "PACK-003", "version", "Pack version must be a semantic version.");
        }

        // Exactly 120 characters is allowed; 121 is rejected.
        if (string.IsNullOrWhiteSpace(pack.DisplayName) || pack.DisplayName.Length > 120)
        {
            Add(errors, "PACK-004", "displayName", "Display name is required and must not exceed 120 characters.");
        }

        ValidateVersionRequirement(pack.MinAppVersion, currentAppVersion, errors);
        ValidateGpuRoutes(pack.GpuRoutes, errors);

        // Files must be validated first: the set of normalized targets it returns is what owned
        // directories and the INI target are checked against.
        var fileTargets = ValidateFiles(pack.Files, errors);
        ValidateOwnedDirectories(pack.OwnedDirectories, fileTargets, errors);
        ValidateIni(pack.Ini, fileTargets, errors);
        ValidateSteps(pack.Steps, pack.Trust, errors);

        return new PackValidationResult(errors);
    }

    /// <summary>
    /// An absent or empty list is allowed. Each entry is normalized; invalid entries are reported
    /// by NormalizePath and skipped. Duplicates are compared case-insensitively after
    /// normalization. An entry equal to a file target is a conflict, and only exact matches are
    /// checked, not nesting.
    /// </summary>
    private static void ValidateOwnedDirectories(
        List<string> directories, HashSet<string> fileTargets, List<PackValidationError> errors)
    {
        if (directories is null || directories.Count == 0)
        {
            return;
        }

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        for (var index = 0; index < directories.Count; index++)
        {
            var path = $"ownedDirectories[{index}]";
            var normalized = NormalizePath(directories[index], path, errors);

            if (normalized is null)
            {
                continue;
            }

            if (!seen.Add(normalized))
            {
                Add(errors, "PACK-026", path, $"Duplicate owned directory '{normalized}'.");
            }

            if (fileTargets.Contains(normalized))
            {
                Add(errors, "PACK-027", path, $"Owned directory '{normalized}' conflicts with a file target.");
            }
        }
    }

    /// <summary>
    /// A blank minimum means no requirement, and a malformed one stops here with PACK-005. The
    /// comparison runs only when the current version is given and both versions parse. For example,
    /// minimum "2.1.0" against current "2.0.5" gives required &gt; current and PACK-020.
    /// Pre-release and build suffixes are stripped first, so "2.1.0-beta" compares as 2.1.0.
    /// </summary>
    private static void ValidateVersionRequirement(string minAppVersion, string? currentAppVersion, List<PackValidationError> errors)
    {
        if (string.IsNullOrWhiteSpace(minAppVersion))
        {
            return;
        }

        if (!SemVerPattern.IsMatch(minAppVersion))
        {
            Add(errors, "PACK-005", "minAppVersion", "minAppVersion must be a semantic version.");
            return;
        }

        if (!string.IsNullOrWhiteSpace(currentAppVersion) &&
            TryParseSemVer(currentAppVersion, out var current) &&
            TryParseSemVer(minAppVersion, out var required) &&
            required.CompareTo(current) > 0)
        {
            Add(
                errors,
                "PACK-020",
                "minAppVersion",
                $"Pack requires app version {minAppVersion} but the current version is {currentAppVersion}.");
        }
    }

    /// <summary>
    /// A null or empty list reports PACK-006 once at gpuRoutes. Unknown entries also use PACK-006,
    /// but at their indexed path, and they never enter the duplicate set, so two identical unknown
    /// routes give two PACK-006 errors rather than a PACK-023.
    /// </summary>
    private static void ValidateGpuRoutes(List<string> routes, List<PackValidationError> errors)
    {
        if (routes is not { Count: > 0 })
        {
            Add(errors, "PACK-006", "gpuRoutes", "At least one GPU route is required.");
            return;
        }

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        for (var index = 0; index < routes.Count; index++)
        {
            var route = routes[index];
            var path = $"gpuRoutes[{index}]";

            if (string.IsNullOrWhiteSpace(route) || !AllowedGpuRoutes.Contains(route))
            {
                Add(errors, "PACK-006", path, $"Unknown GPU route '{route}'.");
                continue;
            }

            if (!seen.Add(route))
            {
                Add(errors, "PACK-023", path, $"Duplicate GPU route '{route}'.");
            }
        }
    }

    /// <summary>
    /// Returns the case-insensitive set of normalized targets even when the list is missing or has
    /// errors, so the later conflict checks still run. Null entries give PACK-022 and are skipped.
    /// </summary>
    private static HashSet<string> ValidateFiles(List<AssetPackFile> files, List<PackValidationError> errors)
    {
        var targets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        if (files is not { Count: > 0 })
        {
            Add(errors, "PACK-007", "files", "At least one file is required.");

            return targets;
        }

        for (var index = 0; index < files.Count; index++)
        {
            var file = files[index];
            var path = $"files[{index}]";

            if (file is null)
            {
                Add(errors, "PACK-022", path, "File entry must not be null.");

                continue;
            }

            var normalizedTarget = NormalizePath(file.Target, $"{path}.target", errors);
            // The source is checked only for PACK-008; duplicate sources are allowed.
            NormalizePath(file.Source, $"{path}.source", errors);

            if (normalizedTarget is not null && !targets.Add(normalizedTarget))
            {
                Add(errors, "PACK-009", $"{path}.target", $"Duplicate target '{normalizedTarget}'.");
            }

            if (string.IsNullOrWhiteSpace(file.Role) || !AllowedRoles.Contains(file.Role))
            {
                Add(errors, "PACK-010", $"{path}.role", $"Unknown file role '{file.Role}'.");
            }

            // A proxySlot flag on any role other than proxy is an error; role proxy without
            // proxySlot is fine.
            if (file.ProxySlot && !string.Equals(file.Role, "proxy", StringComparison.OrdinalIgnoreCase))
            {
                Add(errors, "PACK-011", $"{path}.proxySlot", "proxySlot is only valid for role 'proxy'.");
            }

            if (string.IsNullOrWhiteSpace(file.Sha256) || !Sha256Pattern.IsMatch(file.Sha256))
            {
                Add(errors, "PACK-012", $"{path}.sha256", "SHA-256 must be 64 hexadecimal characters.");
            }

            // Zero is a valid size; only a missing or negative size fails.
            if (file.Size is null or < 0)
            {
                Add(errors, "PACK-013", $"{path}.size", "File size must be a non-negative number.");
            }
        }

        return targets;
    }

    /// <summary>
    /// A missing INI section is valid. Otherwise the target and template are both path-checked, the
    /// target must not coincide with a file target, and the template needs a valid hash and size.
    /// </summary>
    private static void ValidateIni(AssetPackIni? ini, HashSet<string> fileTargets, List<PackValidationError> errors)
    {
        if (ini is null)
        {
            return;
        }

        var targetFilePath = NormalizePath(ini.Target, "ini.target", errors);

        NormalizePath(ini.Template, "ini.template", errors);

        if (targetFilePath is not null && fileTargets.Contains(targetFilePath))
        {
            Add(errors, "PACK-019", "ini.target", $"INI target '{targetFilePath}' conflicts with a file target.");
        }

        if (string.IsNullOrWhiteSpace(ini.Mode) || !AllowedIniModes.Contains(ini.Mode))
        {
            Add(errors, "PACK-014", "ini.mode", $"Unknown INI mode '{ini.Mode}'.");
        }

        if (string.IsNullOrWhiteSpace(ini.TemplateSha256) || !Sha256Pattern.IsMatch(ini.TemplateSha256))
        {
            Add(errors, "PACK-024", "ini.templateSha256", "INI template SHA-256 must be 64 hexadecimal characters.");
        }

        if (ini.TemplateSize is null or < 0)
        {
            Add(errors, "PACK-025", "ini.templateSize", "INI template size must be a non-negative number.");
        }

        // Null stock values end validation here; an empty list passes.
        if (ini.StockValues is null)
        {
            return;
        }

        var stockKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        for (var index = 0; index < ini.StockValues.Count; index++)
        {
            var setting = ini.StockValues[index];
            var path = $"ini.stockValues[{index}]";

            // The section may be empty but not null, the key must contain non-blank text, and the
            // value may be empty but not null.
            if (setting?.Section is null || string.IsNullOrWhiteSpace(setting.Key) || setting.Value is null)
            {
                Add(errors, "PACK-015", path, "Stock value requires a section, key and value.");

                continue;
            }

            // Joining with the U+001F separator keeps pairs such as a/bc and ab/c distinct, and
            // the set's comparer makes the duplicate check case-insensitive for both section and
            // key.
            var identity = setting.Section + "\u001F" + setting.Key;

            if (!stockKeys.Add(identity))
            {
                Add(errors, "PACK-021", path, $"Duplicate stock value '{setting.Section}/{setting.Key}'.");
            }
        }
    }

    /// <summary>
    /// Having no steps is valid. Entries that are null or have an unknown type are reported and get
    /// no argument checks.
    /// </summary>
    private static void ValidateSteps(List<AssetPackStep> steps, AssetPackTrust trust, List<PackValidationError> errors)
    {
        if (steps is not { Count: > 0 })
        {
            return;
        }

        for (var index = 0; index < steps.Count; index++)
        {
            var step = steps[index];
            var path = $"steps[{index}]";

            if (step is null)
            {
                Add(errors, "PACK-022", path, "Step entry must not be null.");

                continue;
            }

            if (string.IsNullOrWhiteSpace(step.Type) || !AllowedStepTypes.Contains(step.Type))
            {
                Add(errors, "PACK-016", $"{path}.type", $"Unknown step type '{step.Type}'.");

                continue;
            }

            // Arguments are copied into a case-insensitive dictionary so that Target and target
            // count as the same key; if a manifest has both, the later one wins.
            var arguments = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);

            if (step.Arguments is not null)
            {
                foreach (var argument in step.Arguments)
                {
                    arguments[argument.Key] = argument.Value;
                }
            }

            // Lowercasing matches the case-insensitive type check above, so "CopyFiles" reaches
            // the copyfiles branch.
            switch (step.Type.ToLowerInvariant())
            {
                case "copyfiles":
                case "writeini":
                    ValidateNoArguments(arguments, path, errors);

                    break;

                case "removestalefiles":
                    ValidateArguments(arguments, path, errors, "target");
                    ValidateRequiredPath(arguments, "target", path, errors);

                    break;

                case "runinstaller":
                    // Non-bundled packs still get their arguments checked, so every problem is
                    // listed together.
                    if (trust is not AssetPackTrust.Bundled)
                    {
                        Add(errors, "PACK-018", path, "runInstaller is only allowed for bundled packs.");
                    }

                    ValidateArguments(arguments, path, errors, "source", "sha256", "arguments");
                    ValidateRequiredPath(arguments, "source", path, errors);

                    // A missing, blank or malformed hash is reported once, at steps[i].sha256.
                    if (!arguments.TryGetValue("sha256", out var hash) ||
                        string.IsNullOrWhiteSpace(hash) ||
                        !Sha256Pattern.IsMatch(hash))
                    {
                        Add(errors, "PACK-017", $"{path}.sha256", "runInstaller requires a 64-character SHA-256.");
                    }

                    break;
            }
        }
    }

    /// <summary>
    /// Reports a single PACK-017 at the step path, however many arguments were given.
    /// </summary>
    private static void ValidateNoArguments(
        Dictionary<string, string?> arguments, string path, List<PackValidationError> errors)
    {
        if (arguments.Count > 0)
        {
            Add(errors, "PACK-017", path, "This step does not accept arguments.");
        }
    }

    /// <summary>
    /// Reports each key that is not in the allowed list separately; presence of required keys is
    /// checked by ValidateRequiredPath instead.
    /// </summary>
    private static void ValidateArguments(
        Dictionary<string, string?> arguments, string path, List<PackValidationError> errors, params string[] allowed)
    {
        var allowedSet = new HashSet<string>(allowed, StringComparer.OrdinalIgnoreCase);

        foreach (var key in arguments.Keys)
        {
            if (!allowedSet.Contains(key))
            {
                Add(errors, "PACK-017", $"{path}.{key}", $"Unknown argument '{key}'.");
            }
        }
    }

    /// <summary>
    /// A missing or blank value gives PACK-017. Otherwise the value must pass the same
    /// relative-path normalization as file targets, and a failure there gives PACK-008.
    /// </summary>
    private static void ValidateRequiredPath(
        Dictionary<string, string?> arguments, string key, string path, List<PackValidationError> errors)
    {
        if (!arguments.TryGetValue(key, out var value) || string.IsNullOrWhiteSpace(value))
        {
            Add(errors, "PACK-017", $"{path}.{key}", $"Argument '{key}' is required.");

            return;
        }

        NormalizePath(value, $"{path}.{key}", errors);
    }

    /// <summary>
    /// Wraps SafePath normalization. On failure it records PACK-008, using the diagnostic text when
    /// present, and returns null so callers skip follow-up checks. On success it returns the
    /// normalized path used for duplicate and conflict comparisons.
    /// </summary>
    private static string? NormalizePath(string value, string field, List<PackValidationError> errors)
    {
        var result = SafePath.NormalizeRelativePath(value);

        if (result.IsFailure)
        {
            Add(errors, "PACK-008", field, result.Error?.Diagnostic ?? "Invalid path.");

            return null;
        }

        return result.Value;
    }

    /// <summary>
    /// Drops everything after the first '-' and then after the first '+', and parses the rest with
    /// Version, so "1.2.3-rc+b" becomes 1.2.3. On failure the out value is 0.0.0 and the method
    /// returns false.
    /// </summary>
    private static bool TryParseSemVer(string value, out Version version)
    {
        if (Version.TryParse(value.Split('-', 2)[0].Split('+', 2)[0], out var parsed))
        {
            version = parsed;

            return true;
        }

        version = new Version(0, 0, 0);

        return false;
    }

    private static void Add(List<PackValidationError> errors, string code, string path, string message) =>
        errors.Add(new PackValidationError(code, path, message));
}
