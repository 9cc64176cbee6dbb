/*
 * Turns a launcher-reported install folder, or an exe the user picked, into a GameEntry. For
 * launcher games, ProbeCore walks the install tree with a bounded iterative search and collects
 * exe candidates. RenderExeLocator picks one of them, and the graphics API and engine are then
 * derived from that exe and its directory. DetectApi combines the exe's PE imports, graphics DLLs
 * beside it and whether a wrapper DLL imports `vulkan-1.dll`. It then falls back to a UnityPlayer
 * check and to engine DLLs. Ids are launcher-prefixed and come either from the app id or from a
 * short hash of the full path, so the same game keeps its id across scans.
 */
using System.Diagnostics;
using FrameGenManagerNext.Core.Features.Library;
using FrameGenManagerNext.Domain.Library;
using Microsoft.Extensions.Logging;

namespace FrameGenManagerNext.Infrastructure.Library;

public sealed class GameProbe(ILogger<GameProbe> logger) : IGameProbe
{
    /// <summary>
    /// DLLs found next to the exe are handed to the classifier as evidence, unless their version
    /// info marks them as an injected proxy.
    /// </summary>
    private static readonly string[] GraphicsApiSiblingFiles =
        ["d3d12.dll", "d3d11.dll", "d3d10.dll", "d3d10_1.dll", "d3d9.dll", "vulkan-1.dll", "opengl32.dll", "dxgi.dll"];

    // Names that can be an API wrapper (dxgi.dll/d3d12.dll) or an ordinary game DLL.
    private static readonly string[] WrapperDllNames = ["dxgi.dll", "d3d12.dll", "d3d11.dll", "d3d9.dll"];
    /// <summary>
    /// MaxEntries caps files plus folders seen across the whole walk. The root is depth 0, so
    /// folders down to depth 5 are listed but their subfolders are not queued. MaxCandidates stops
    /// the walk once that many exes are collected, checked before each folder is popped.
    /// </summary>
    private const int MaxEntries = 30_000;
    private const int MaxDepth = 5;
    private const int MaxCandidates = 3_000;

    /// <summary>
    /// Names are matched per folder name, ignoring case, at any depth; for example, `tools` three
    /// levels down is skipped as well.
    /// </summary>
    private static readonly HashSet<string> SkippedDirectories = new(StringComparer.OrdinalIgnoreCase)
    {
        "_CommonRedist",
        "_Redist",
        "DirectX",
        "vcredist",
        "Redist",
        "EasyAntiCheat",
        "BattlEye",
        // Engine/tooling directories under an Epic/Unreal install (UnrealCEFSubProcess.exe,
        // CrashReportClientSE.exe and other helpers could otherwise outrank the real game exe).
        "Engine",
        "Tools",
        "Support",
        "Docs",
        // UE tasks/cookers keep HUGE directory trees under Content; they are never the render exe.
        "Content",
        "Saved",
        "Config",
        "Logs",
        "CrashReport",
        "Installers",
    };

    public Task<GameEntry> ProbeAsync(GameCandidate candidate, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        // The null check runs before Task.Run, so a null candidate throws synchronously instead of
        // faulting the task.
        return Task.Run(() => this.ProbeCore(candidate), cancellationToken);
    }

    public Task<GameEntry?> ProbeManualAsync(string exePath, CancellationToken cancellationToken)
    {
        return Task.Run(() => ProbeManualCore(exePath), cancellationToken);
    }

    private GameEntry ProbeCore(GameCandidate candidate)
    {
        // Resolving to a full path makes relative paths and path-derived values consistent between
        // entries.
        var installDirectory = Path.GetFullPath(candidate.InstallDirectory);
        var renderExe = FindRenderExe(installDirectory, candidate.Name, candidate.Launcher);
        var graphicsApi = renderExe is null
            ? GraphicsApi.Unknown
            : DetectApi(renderExe);
        var gameDirectory = renderExe is not null
            ? Path.GetDirectoryName(renderExe) ?? installDirectory
            : installDirectory;

        // Evidence lives in the EXE directory, not the install root: launchers register the install
        // root while the real game files can sit in a subdirectory. Fall back to the root when the
        // exe is unknown so engine evidence in the root still counts.
        var engine = EngineDetector.Detect(installDirectory, gameDirectory, renderExe);
        if (renderExe is not null)
        {
            logger.LogDebug("Detected render exe {Exe} for {Game} ({Api})", renderExe, candidate.Name, graphicsApi);
        }

        return new GameEntry(
            BuildId(candidate),
            candidate.Name,
            candidate.Launcher,
            installDirectory,
            renderExe,
            gameDirectory,
            graphicsApi,
            candidate.AppId,
            IsManual: false,
            Engine: engine);
    }

    /// <summary>
    /// Returns null for a blank path, a missing file, a non-`.exe` extension, or a path without a
    /// directory or file name. For example, `C:\Games\Foo\Foo.exe` yields name "Foo", with
    /// `C:\Games\Foo` as both the install and game directory.
    /// </summary>
    private static GameEntry? ProbeManualCore(string exePath)
    {
        if (string.IsNullOrWhiteSpace(exePath) || !File.Exists(exePath)
            || !string.Equals(Path.GetExtension(exePath), ".exe", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var fullPath = Path.GetFullPath(exePath);
        var gameDirectory = Path.GetDirectoryName(fullPath);
        if (string.IsNullOrWhiteSpace(gameDirectory))
        {
            return null;
        }

        var name = Path.GetFileNameWithoutExtension(fullPath);
        if (string.IsNullOrWhiteSpace(name))
        {
            return null;
        }

        return new GameEntry(
            "manual:" + ShortHash(fullPath),
            name,
            LauncherKind.Manual,
            gameDirectory,
            fullPath,
            gameDirectory,
            DetectApi(fullPath),
            AppId: null,
            IsManual: true,
            Engine: EngineDetector.Detect(gameDirectory, gameDirectory, fullPath));
    }

    private string? FindRenderExe(string installDirectory, string gameName, LauncherKind launcher)
    {
        var candidates = new List<GameExeCandidate>();
        // Explicit stack instead of recursion.
        var pending = new Stack<(string Directory, int Depth)>();
        pending.Push((installDirectory, 0));
        var entriesVisited = 0;
        while (pending.Count > 0 && entriesVisited < MaxEntries && candidates.Count < MaxCandidates)
        {
            var (directory, depth) = pending.Pop();
            IEnumerable<string> entries;
            try
            {
                // Sorting makes the traversal order deterministic. ToList forces enumeration
                // inside this try, so listing errors are caught here.
                entries = Directory.EnumerateFileSystemEntries(directory).OrderBy(static path => path, StringComparer.OrdinalIgnoreCase).ToList();
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                logger.LogDebug(exception, "Could not enumerate {Directory}", directory);
                continue;
            }

            foreach (var fullPath in entries)
            {
                entriesVisited++;
                // Both files and folders count. Breaking here also ends the outer loop, because
                // its condition fails once the count reaches the cap.
                if (entriesVisited >= MaxEntries)
                {
                    break;
                }

                if (Directory.Exists(fullPath))
                {
                    var directoryName = Path.GetFileName(fullPath);
                    // For this launcher the game itself lives under Content, so that directory
                    // must stay reachable despite the generic skip list.
                    var contentRoot = launcher == LauncherKind.Xbox
                        && string.Equals(directoryName, "Content", StringComparison.OrdinalIgnoreCase);
                    // Reparse points such as junctions and symlinks are not followed, which
                    // prevents cycles and keeps the walk inside the install tree.
                    if (depth < MaxDepth
                        && (contentRoot || !SkippedDirectories.Contains(directoryName))
                        && !IsReparsePoint(fullPath))
                    {
                        pending.Push((fullPath, depth + 1));
                    }

                    continue;
                }

                if (!string.Equals(Path.GetExtension(fullPath), ".exe", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                try
                {
                    var fileInfo = new FileInfo(fullPath);
                    // This is the exe's folder relative to the install root, with the root itself
                    // as empty. For example, an exe in `Root\Binaries\Win64` gets
                    // `Binaries\Win64`.
                    var relative = Path.GetRelativePath(installDirectory, directory);
                    candidates.Add(new GameExeCandidate(fileInfo.FullName, relative == "." ? string.Empty : relative, fileInfo.Length));
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    logger.LogDebug(exception, "Could not inspect {File}", fullPath);
                }
            }
        }

        // Trailing separators are trimmed so the folder name is not empty; `D:\Games\Foo\` gives
        // "Foo".
        var installName = Path.GetFileName(installDirectory.TrimEnd(Path.DirectorySeparatorChar));
        var chosen = RenderExeLocator.FindBest(candidates, installName);
        if (chosen is null)
        {
            logger.LogDebug("No render exe found for {Game}; inspected {Count} candidates", gameName, candidates.Count);
        }

        return chosen?.FullPath;
    }

    private static bool IsReparsePoint(string path)
    {
        try
        {
            return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // An unreadable entry is treated as a reparse point, so the walk does not descend into
            // it.
            return true;
        }
    }

    public static GraphicsApi DetectApi(string exePath)
    {
        var imports = PeImportReader.GetImportedDlls(exePath);
        var directory = Path.GetDirectoryName(exePath) ?? string.Empty;
        var siblings = GraphicsApiSiblingFiles
            .Where(name => File.Exists(Path.Combine(directory, name)))
            .Where(name => !IsInjectedProxy(Path.Combine(directory, name)))
            .ToList();
        // Checked once and reused by the classifier, the UnityPlayer check and each engine DLL
        // classification.
        var wrapperIsVulkan = WrapperImportsVulkan(directory);
        var api = GraphicsApiClassifier.Classify(new GraphicsApiFacts(
            imports,
            siblings,
            Path.GetFileName(exePath),
            wrapperIsVulkan,
            Path.GetFileName(Path.GetDirectoryName(exePath) ?? string.Empty)));
        if (api != GraphicsApi.Unknown)
        {
            return api;
        }

        // Fallbacks run in order: classifier, then the UnityPlayer heuristic, then the listed
        // engine DLLs. The first result that is not Unknown wins.
        var unity = DetectUnityApi(directory, imports, wrapperIsVulkan);
        if (unity != GraphicsApi.Unknown)
        {
            return unity;
        }

        // Some games keep their renderer inside an *engine* DLL rather than the launcher exe:
        // the render exe is a small launcher stub that links no graphics API. Probe the engine/platform DLLs.
        foreach (var dll in (string[])["engine2.dll", "engine.dll", "crysystem.dll"])
        {
            var path = Path.Combine(directory, dll);
            if (File.Exists(path))
            {
                // The engine DLL's own imports replace the exe's, while the sibling list, wrapper
                // flag and folder name are reused.
                var engineApi = GraphicsApiClassifier.Classify(new GraphicsApiFacts(
                    PeImportReader.GetImportedDlls(path),
                    siblings,
                    dll,
                    wrapperIsVulkan,
                    Path.GetFileName(Path.GetDirectoryName(exePath) ?? string.Empty)));
                if (engineApi != GraphicsApi.Unknown)
                {
                    return engineApi;
                }
            }
        }

        return GraphicsApi.Unknown;
    }

    private static GraphicsApi DetectUnityApi(
        string directory,
        IReadOnlyCollection<string> imports,
        bool wrapperIsVulkan)
    {
        var unity = File.Exists(Path.Combine(directory, "UnityPlayer.dll"))
            || imports.Any(name => string.Equals(name, "UnityPlayer.dll", StringComparison.OrdinalIgnoreCase));
        if (!unity)
        {
            return GraphicsApi.Unknown;
        }

        // The priority is a Vulkan-importing wrapper, then D3D12Core.dll, then a genuine
        // vulkan-1.dll. Otherwise Direct3D 11 is assumed, so a UnityPlayer game never returns
        // Unknown.
        if (wrapperIsVulkan)
        {
            return GraphicsApi.Vulkan;
        }

        if (File.Exists(Path.Combine(directory, "D3D12Core.dll")))
        {
            return GraphicsApi.Direct3D12;
        }

        if (File.Exists(Path.Combine(directory, "vulkan-1.dll")) && !IsInjectedProxy(Path.Combine(directory, "vulkan-1.dll")))
        {
            return GraphicsApi.Vulkan;
        }

        return GraphicsApi.Direct3D11;
    }

    /// <summary>
    /// Reads the version resource's product name and matches a fixed marker, ignoring case. A
    /// missing product name counts as not a proxy; only a missing file is caught.
    /// </summary>
    private static bool IsInjectedProxy(string path)
    {
        try
        {
            return FileVersionInfo.GetVersionInfo(path).ProductName
                ?.Contains("ReShade", StringComparison.OrdinalIgnoreCase) ?? false;
        }
        catch (FileNotFoundException)
        {
            return false;
        }
    }

    /// <summary>
    /// Stops at the first wrapper DLL, in list order, that imports `vulkan-1.dll`.
    /// </summary>
    private static bool WrapperImportsVulkan(string directory)
    {
        foreach (var name in WrapperDllNames)
        {
            var path = Path.Combine(directory, name);
            if (File.Exists(path) && PeImportReader.GetImportedDlls(path)
                .Any(dll => string.Equals(dll, "vulkan-1.dll", StringComparison.OrdinalIgnoreCase)))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// An app id of " Foo " under LauncherKind.Epic gives "epic:foo". Without an app id, the id is
    /// "epic:" followed by 16 hex characters hashed from the full install path.
    /// </summary>
    private static string BuildId(GameCandidate candidate)
    {
        var launcher = candidate.Launcher.ToString().ToLowerInvariant();
        if (!string.IsNullOrWhiteSpace(candidate.AppId))
        {
            return launcher + ":" + candidate.AppId.Trim().ToLowerInvariant();
        }

        return launcher + ":" + ShortHash(Path.GetFullPath(candidate.InstallDirectory));
    }

    private static string ShortHash(string value)
    {
        // The value is lowercased before hashing, so `C:\Games\X` and `c:\games\x` get the same
        // id. The result keeps 16 hex characters, which is the first 8 bytes of the SHA-256
        // digest.
        var hash = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value.ToLowerInvariant()));
        return Convert.ToHexString(hash)[..16].ToLowerInvariant();
    }
}
