/*
 * Ensure looks for an RTSS install under either Program Files folder, then tries to place the
 * profile in both Profiles and ProfileTemplates. IO and access errors are caught per folder, so
 * one failing folder does not stop the other. A missing install counts as success with nothing
 * changed.
 */
namespace FrameGenManagerNext.App.Platform;

/// <summary>
/// Changed is true if any file was written, even when Success is false because the other folder
/// failed.
/// </summary>
internal readonly record struct RtssExclusionResult(
    bool Success,
    bool Changed,
    string Detail);

/// <summary>
/// Permanent RTSS exclusion for the WebView2 process: writes a profile config that turns RTSS hooking
/// off for msedgewebview2.exe. Idempotent; never disables RTSS itself.
/// </summary>
internal static class RtssExclusion
{
    private const string ProfileFileName = "msedgewebview2.exe.cfg";
    /// <summary>
    /// CRLF line endings and tab-aligned key.
    /// </summary>
    private const string ProfileContent = "[Hooking]\r\nEnableHooking\t\t= 0\r\n";

    public static RtssExclusionResult Ensure()
    {
        var root = FindRtssRoot();
        if (root == null)
            return new RtssExclusionResult(true, false, "RTSS is not installed.");

        var written = false;
        var failures = new List<string>();
        foreach (var subdir in new[] { "Profiles", "ProfileTemplates" })
        {
            var dir = Path.Combine(root, subdir);
            var path = Path.Combine(dir, ProfileFileName);
            // An existing file is kept whatever its content, which makes repeat calls no-ops.
            if (File.Exists(path))
                continue;
            try
            {
                Directory.CreateDirectory(dir);
                File.WriteAllText(path, ProfileContent);
                written = true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                failures.Add(subdir + ": " + ex.Message);
            }
        }

        // Detail joins each failure, e.g. "Profiles: <message>; ProfileTemplates: <message>".
        if (failures.Count > 0)
            return new RtssExclusionResult(false, written, string.Join("; ", failures));

        return new RtssExclusionResult(true, written,
            written ? "RTSS exclusion written." : "RTSS exclusion already present.");
    }

    private static string? FindRtssRoot()
    {
        // The x86 folder is checked first and the first match wins.
        foreach (var programFiles in new[]
                 {
                     Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                     Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)
                 })
        {
            // GetFolderPath returns an empty string when the folder does not exist.
            if (string.IsNullOrWhiteSpace(programFiles))
                continue;
            var root = Path.Combine(programFiles, "RivaTuner Statistics Server");
            if (File.Exists(Path.Combine(root, "RTSS.exe")))
                return root;
        }

        return null;
    }
}
