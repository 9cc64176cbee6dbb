using FrameGenManagerNext.Domain.Library;

namespace FrameGenManagerNext.Core.Features.Dlss5;

/// <summary>
/// The proxy modules DLSS5 can install, and which one suits which graphics API. Module and
/// argument are different words: DXGI's module is dxgi.dll but its argument is "dxgi".
/// </summary>
public static class Dlss5ProxyCatalog
{
    /// <summary>The complete proxy set, listed explicitly.</summary>
    public static readonly IReadOnlyList<string> Modules =
    [
        "dxgi.dll", "d3d12.dll", "d3d11.dll", "d3d10.dll", "d3d9.dll", "opengl32.dll"
    ];

    /// <summary>
    /// The proxy module that suits a game's API, or null where the API is unknown.
    /// D3D10/11/12 share dxgi.dll; D3D9 and OpenGL have their own modules.
    /// </summary>
    public static string? AutoModule(GraphicsApi api) => api switch
    {
        GraphicsApi.Direct3D9 => "d3d9.dll",
        GraphicsApi.Direct3D10 or GraphicsApi.Direct3D11 or GraphicsApi.Direct3D12 => "dxgi.dll",
        GraphicsApi.OpenGL => "opengl32.dll",
        _ => null,  // Unknown: leave it to DLSS5's own default.
    };

    /// <summary>
    /// The API's own runtime module for an explicit choice, or null where the API is unknown.
    /// </summary>
    public static string? ExplicitModule(GraphicsApi api) => api switch
    {
        GraphicsApi.Direct3D9 => "d3d9.dll",
        GraphicsApi.Direct3D10 => "d3d10.dll",
        GraphicsApi.Direct3D11 => "d3d11.dll",
        GraphicsApi.Direct3D12 => "d3d12.dll",
        GraphicsApi.OpenGL => "opengl32.dll",
        _ => null,
    };

    /// <summary>The -proxy argument for a module, or null where the module is unknown.</summary>
    public static string? ArgumentFor(string? module) => module?.ToLowerInvariant() switch
    {
        "dxgi.dll" => "dxgi",
        "d3d12.dll" => "d3d12",
        "d3d11.dll" => "d3d11",
        "d3d10.dll" => "d3d10",
        "d3d9.dll" => "d3d9",
        "opengl32.dll" => "opengl",
        _ => null,
    };

    /// <summary>Whether a module can stand in front of the given API's backend.</summary>
    public static bool IsCompatible(GraphicsApi api, string module) => api switch
    {
        GraphicsApi.Direct3D9 => module.Equals("d3d9.dll", StringComparison.OrdinalIgnoreCase),
        GraphicsApi.Direct3D10 => module.Equals("dxgi.dll", StringComparison.OrdinalIgnoreCase)
                                  || module.Equals("d3d10.dll", StringComparison.OrdinalIgnoreCase),
        GraphicsApi.Direct3D11 => module.Equals("dxgi.dll", StringComparison.OrdinalIgnoreCase)
                                  || module.Equals("d3d11.dll", StringComparison.OrdinalIgnoreCase),
        GraphicsApi.Direct3D12 => module.Equals("dxgi.dll", StringComparison.OrdinalIgnoreCase)
                                  || module.Equals("d3d12.dll", StringComparison.OrdinalIgnoreCase),
        GraphicsApi.OpenGL => module.Equals("opengl32.dll", StringComparison.OrdinalIgnoreCase),
        _ => false,
    };
}
