using FrameGenManagerNext.Domain.Errors;
using FrameGenManagerNext.Domain.Results;

namespace FrameGenManagerNext.Domain.Safety;

/// <summary>
/// Path rules for pack and manifest paths. Relative paths use '/' on every platform; drive
/// letters, backslashes and rooted forms are recognised here so Windows and Linux agree.
/// </summary>
public static class SafePath
{
    private static readonly char[] InvalidChars = [.. Path.GetInvalidFileNameChars().Where(c => c is not '/' and not '\\'), '<', '>', '"', '|', '?', '*'];

    public static Result<string> NormalizeRelativePath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return Result<string>.Fail(new AppError(ErrorCode.InvalidPath, "Path is empty."));
        }

        var unified = path.Trim().Replace('\\', '/');

        // Rooted, UNC, drive-letter and stream forms all carry a leading '/' or a ':'.
        if (unified.StartsWith('/') || unified.Contains(':'))
        {
            return Result<string>.Fail(new AppError(ErrorCode.UnsafePath, $"Path must be relative: {path}"));
        }

        if (unified.IndexOfAny(InvalidChars) >= 0)
        {
            return Result<string>.Fail(new AppError(ErrorCode.InvalidPath, $"Path has invalid characters: {path}"));
        }

        var parts = new List<string>();

        foreach (var part in unified.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            if (part == "..")
            {
                return Result<string>.Fail(new AppError(ErrorCode.UnsafePath, $"Path leaves its root: {path}"));
            }

            if (part != ".")
            {
                parts.Add(part);
            }
        }

        return parts.Count == 0
            ? Result<string>.Fail(new AppError(ErrorCode.InvalidPath, $"Path names nothing: {path}"))
            : Result<string>.Ok(string.Join('/', parts));
    }

    /// <summary>
    /// Returns the full OS path of a safe relative path below root.
    /// </summary>
    public static Result<string> CombineUnderRoot(string root, string relativePath)
    {
        var normalized = NormalizeRelativePath(relativePath);

        if (normalized.IsFailure)
        {
            return normalized;
        }

        var full = Path.GetFullPath(Path.Combine(root, normalized.Value!.Replace('/', Path.DirectorySeparatorChar)));

        return IsUnderRoot(root, full)
            ? Result<string>.Ok(full)
            : Result<string>.Fail(new AppError(ErrorCode.UnsafePath, $"Path leaves its root: {relativePath}"));
    }

    /// <summary>
    /// True for the root itself and anything below it; "Mods2" is not under "Mods".
    /// </summary>
    public static bool IsUnderRoot(string root, string path)
    {
        var fullRoot = Trim(Path.GetFullPath(root));
        var fullPath = Trim(Path.GetFullPath(path));

        var prefix = fullRoot.EndsWith(Path.DirectorySeparatorChar) ? fullRoot : fullRoot + Path.DirectorySeparatorChar;

        return fullPath.Equals(fullRoot, StringComparison.OrdinalIgnoreCase) ||
            fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A drive root, the Windows folder and below, and the Program Files roots themselves. Special
    /// folders that do not exist on this platform are skipped.
    /// </summary>
    public static bool IsProtectedSystemDirectory(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return true;
        }

        var full = Path.GetFullPath(path);

        if (Path.GetPathRoot(full) is { } driveRoot && Trim(driveRoot).Equals(Trim(full), StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        foreach (var folder in new[] { Environment.SpecialFolder.Windows, Environment.SpecialFolder.System })
        {
            var system = Environment.GetFolderPath(folder);

            if (system.Length > 0 && IsUnderRoot(system, full))
            {
                return true;
            }
        }

        return new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 }
            .Select(Environment.GetFolderPath)
            .Any(programFiles => programFiles.Length > 0 && Trim(programFiles).Equals(Trim(full), StringComparison.OrdinalIgnoreCase));
    }

    private static string Trim(string path) =>
        path.Length > 1 ? path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) : path;
}
