using FrameGenManagerNext.Core.Features.Dlss5;
using FrameGenManagerNext.Domain.Ini;

namespace FrameGenManagerNext.Infrastructure.Dlss5;

/// <summary>
/// Edits ReShade.ini in a game folder, keeping the user's comments, order and entries. A missing
/// ReShade.ini is created; only IOException, UnauthorizedAccessException and, for the key,
/// ArgumentOutOfRangeException escape.
/// </summary>
public sealed class ReShadeConfigService : IReShadeConfigService
{
    private const string IniName = "ReShade.ini";

    /// <summary>
    /// ReShade's search paths are comma-separated; "**" searches the folder recursively, so the
    /// pack's GITC-Uplift shader folder is covered.
    /// </summary>
    private static readonly (string Key, string Path)[] SearchPaths =
    {
        ("EffectSearchPaths", @".\reshade-shaders\Shaders\**"),
        ("TextureSearchPaths", @".\reshade-shaders\Textures\**"),
    };

    public async Task MergeSearchPathsAsync(string targetDirectory, CancellationToken cancellationToken)
    {
        string path = Path.Combine(targetDirectory, IniName);
        IniDocument document = await LoadAsync(path, cancellationToken).ConfigureAwait(false);
        foreach ((string key, string searchPath) in SearchPaths)
        {
            List<string> entries = (document.GetValue("GENERAL", key) ?? string.Empty)
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .ToList();
            if (!entries.Contains(searchPath, StringComparer.OrdinalIgnoreCase))
            {
                entries.Add(searchPath);
                document.SetValue("GENERAL", key, string.Join(",", entries));
            }
        }

        await File.WriteAllTextAsync(path, document.ToText(), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Writes KeyOverlay as "&lt;vk&gt;,0,0,0" (no Ctrl, Shift or Alt); virtual-key codes run from 1
    /// to 254.
    /// </summary>
    public async Task EnsureOverlayKeyAsync(string targetDirectory, int virtualKey, CancellationToken cancellationToken)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(virtualKey, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(virtualKey, 254);
        string path = Path.Combine(targetDirectory, IniName);
        IniDocument document = await LoadAsync(path, cancellationToken).ConfigureAwait(false);
        document.SetValue("INPUT", "KeyOverlay", $"{virtualKey},0,0,0");
        await File.WriteAllTextAsync(path, document.ToText(), cancellationToken).ConfigureAwait(false);
    }

    private static async Task<IniDocument> LoadAsync(string path, CancellationToken cancellationToken) =>
        IniDocument.Parse(File.Exists(path) ? await File.ReadAllTextAsync(path, cancellationToken).ConfigureAwait(false) : string.Empty);
}
