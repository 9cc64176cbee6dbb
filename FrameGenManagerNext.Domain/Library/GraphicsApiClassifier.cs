namespace FrameGenManagerNext.Domain.Library;

/// <summary>Classification inputs gathered for one executable.</summary>
/// <param name="ImportedModules">DLL names in the PE import table.</param>
/// <param name="SiblingFiles">File names in the exe's directory.</param>
/// <param name="ExeName">The executable's file name (without directory).</param>
/// <param name="WrapperIsVulkan">The Wrapper Finder matched a Vulkan signature.</param>
/// <param name="DirectoryName">The executable's parent directory name.</param>
public sealed record GraphicsApiFacts(
    IReadOnlyCollection<string> ImportedModules,
    IReadOnlyCollection<string> SiblingFiles,
    string? ExeName = null,
    bool WrapperIsVulkan = false,
    string? DirectoryName = null);

/// <summary>
/// Classifies the graphics API an (already scored) render executable is compiled
/// against. Deterministic and offline. Vulkan detection is the wrapper finder's
/// job, so the wrapper finder's answer is passed in rather than duplicated here.
/// </summary>
public static class GraphicsApiClassifier
{
    public static GraphicsApi Classify(GraphicsApiFacts facts)
    {
        ArgumentNullException.ThrowIfNull(facts);

        // A wrapper match overrides every later signal, including an exe name that names another
        // API.
        if (facts.WrapperIsVulkan)
            return GraphicsApi.Vulkan;

        // Some titles ship sibling builds whose file names differ only by graphics
        // API token. Honor that naming convention before falling back.
        var fromExe = FromName(facts.ExeName);
        if (fromExe != GraphicsApi.Unknown)
            return fromExe;

        // Entries are trimmed and blanks dropped, so " D3D12.DLL " still matches.
        var modules = Normalize(facts.ImportedModules);
        var fromImports = FromNames(modules);
        if (fromImports != GraphicsApi.Unknown)
            return fromImports;

        // A parent folder named after the graphics API is the next signal.
        var fromDir = FromName(facts.DirectoryName);
        if (fromDir != GraphicsApi.Unknown)
            return fromDir;

        // Loader DLLs sitting next to the exe are a tell on titles that load the
        // API dynamically and never list it in the import table.
        var siblings = Normalize(facts.SiblingFiles);
        // Vulkan is checked before d3d12 here, the reverse of the import-table order, so a folder
        // holding both loaders reads as Vulkan.
        if (siblings.Contains("vulkan-1.dll"))
            return GraphicsApi.Vulkan;
        if (siblings.Contains("d3d12.dll"))
            return GraphicsApi.Direct3D12;

        // Reached only when none of the five signals matched.
        return GraphicsApi.Unknown;
    }

    /// <summary>
    /// Matches whole tokens only: "Game-DX12.exe" splits into game, dx12, exe and gives Direct3D12,
    /// while "dx12fix" matches nothing. Also used for the directory name. When several tokens are
    /// present the earlier check wins, so "vk_dx12" gives Direct3D12.
    /// </summary>
    private static GraphicsApi FromName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return GraphicsApi.Unknown;

        var tokens = name.ToLowerInvariant()
            .Split(['.', '-', '_', ' '], StringSplitOptions.RemoveEmptyEntries);
        var set = new HashSet<string>(tokens, StringComparer.Ordinal);

        if (set.Contains("d3d12") || set.Contains("dx12"))
            return GraphicsApi.Direct3D12;
        if (set.Contains("vulkan") || set.Contains("vk"))
            return GraphicsApi.Vulkan;
        if (set.Contains("d3d11") || set.Contains("dx11"))
            return GraphicsApi.Direct3D11;
        if (set.Contains("d3d10") || set.Contains("dx10"))
            return GraphicsApi.Direct3D10;
        if (set.Contains("d3d9") || set.Contains("dx9"))
            return GraphicsApi.Direct3D9;
        if (set.Contains("opengl") || set.Contains("gl"))
            return GraphicsApi.OpenGL;
        return GraphicsApi.Unknown;
    }

    // DX12-family first: a title linking both d3d11.dll and d3d12.dll is treated
    // as a DX12 game.
    private static GraphicsApi FromNames(HashSet<string> names)
    {
        if (names.Contains("d3d12.dll") || names.Contains("d3d12core.dll"))
            return GraphicsApi.Direct3D12;
        if (names.Contains("vulkan-1.dll"))
            return GraphicsApi.Vulkan;
        if (names.Contains("d3d11.dll"))
            return GraphicsApi.Direct3D11;
        if (names.Contains("d3d10.dll") || names.Contains("d3d10_1.dll"))
            return GraphicsApi.Direct3D10;
        if (names.Contains("d3d9.dll"))
            return GraphicsApi.Direct3D9;
        if (names.Contains("opengl32.dll"))
            return GraphicsApi.OpenGL;
        return GraphicsApi.Unknown;
    }

    /// <summary>
    /// Null input yields an empty set rather than throwing.
    /// </summary>
    private static HashSet<string> Normalize(IReadOnlyCollection<string>? names)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (names is null)
            return set;
        foreach (var name in names)
        {
            if (!string.IsNullOrWhiteSpace(name))
                set.Add(name.Trim().ToLowerInvariant());
        }
        return set;
    }
}
