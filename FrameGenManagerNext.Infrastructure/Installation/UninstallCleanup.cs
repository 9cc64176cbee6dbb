/*
 * Removes the app's per-user leftovers after uninstall: data folders under Local AppData (current
 * and legacy names), a temp folder, the desktop and Start Menu shortcuts, and a Start tile key
 * under the current user's registry hive. Run calls each step in turn. Each step swallows I/O and
 * access errors, so one failure does not stop the rest.
 */
using System.Security;
using Microsoft.Win32;

namespace FrameGenManagerNext.Infrastructure.Installation;

public static class UninstallCleanup
{
    private const string PackId = "FrameGenManagerNext";
    private static readonly string[] LegacyDataDirectoryNames = ["FrameGenNext"];
    private const string TilePropertiesPath =
        @"Software\Microsoft\Windows\CurrentVersion\Start\TileProperties\W~velopack.FrameGenManagerNext";

    public static void Run()
    {
        string? localApplicationData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // A blank Local AppData path skips both data folders, but the temp, shortcut and registry
        // steps still run.
        if (!string.IsNullOrWhiteSpace(localApplicationData))
        {
            DeleteDirectory(Path.Combine(localApplicationData, "FrameGen-Manager-Next"));
            foreach (string legacyName in LegacyDataDirectoryNames)
                DeleteDirectory(Path.Combine(localApplicationData, legacyName));
        }
        DeleteDirectory(Path.Combine(Path.GetTempPath(), "FrameGen-Manager-Next"));

        DeleteShortcut(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
        // Path.Combine takes this array as its params argument and yields the Start Menu Programs
        // folder under roaming AppData.
        string[] startMenu =
        [
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Microsoft", "Windows", "Start Menu", "Programs"
        ];
        DeleteShortcut(Path.Combine(startMenu));
        DeleteStartTileMetadata();
    }

    private static void DeleteShortcut(string directory)
    {
        try
        {
            string shortcut = Path.Combine(directory, "FrameGen Manager-Next.lnk");
            // A missing shortcut is not an error, and a locked or protected one is left in place
            // silently.
            if (File.Exists(shortcut)) File.Delete(shortcut);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private static void DeleteStartTileMetadata()
    {
        // With throwOnMissingSubKey false, a key that was never written is a no-op rather than an
        // error.
        try { Registry.CurrentUser.DeleteSubKeyTree(TilePropertiesPath, throwOnMissingSubKey: false); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException) { }
    }

    private static void DeleteDirectory(string directory)
    {
        // Up to four attempts: after each of the first three failures the thread sleeps 150 ms, so
        // waiting totals at most 450 ms. The fourth failure gives up quietly and leaves the
        // folder.
        for (int attempt = 0; attempt < 4; attempt++)
        {
            try
            {
                if (Directory.Exists(directory)) Directory.Delete(directory, true);
                return;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                if (attempt == 3) return;
                // Recursive delete can fail on read-only files, so the flags are reset before the
                // next try.
                ClearReadOnlyAttributes(directory);
                Thread.Sleep(150);
            }
        }
    }

    private static void ClearReadOnlyAttributes(string directory)
    {
        try
        {
            if (!Directory.Exists(directory)) return;
            foreach (string file in Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories))
            {
                // Per-file failures are skipped so the rest still get reset; an error from the
                // enumeration itself ends the pass.
                try { File.SetAttributes(file, FileAttributes.Normal); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
