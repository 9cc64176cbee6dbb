/*
 * Turns a set of frame generation options into INI text for one profile. Build first rejects bad
 * options through Validate, then parses the template and picks the settings to write. It hands
 * these to IniMerger together with the pack's stock INI values. The lookup sets hold the only
 * values Validate accepts, compared without regard to case.
 */
using System.Globalization;
using FrameGenManagerNext.Domain.Ini;
using FrameGenManagerNext.Domain.Packs;

namespace FrameGenManagerNext.Core.Features.Framegen;

/// <summary>
/// Pure INI materialization for one physical FrameGen profile.
/// </summary>
public static class FrameGenIniBuilder
{
    private static readonly HashSet<string> Presets = new(StringComparer.OrdinalIgnoreCase) { "A", "B", "C" };
    private static readonly HashSet<string> SuperResolutionModes = new(StringComparer.OrdinalIgnoreCase)
    {
        "Off", "M-INT8", "L-INT8", "M-FP16", "L-FP16"
    };
    private static readonly HashSet<string> XeSsFlow = new(StringComparer.OrdinalIgnoreCase) { "Coarse", "Middle", "Fine" };
    private static readonly HashSet<string> XeSsHudless = new(StringComparer.OrdinalIgnoreCase) { "Auto", "1", "0" };

    public static string Build(AssetPack pack, string templateText, FrameGenOptions options)
    {
        ArgumentNullException.ThrowIfNull(pack);
        ArgumentNullException.ThrowIfNull(templateText);
        ArgumentNullException.ThrowIfNull(options);
        // Required because the pack's INI stock values are passed to the merge step near the end.
        if (pack.Ini is null)
            throw new ArgumentException("The pack does not define an INI template.", nameof(pack));

        // Validation runs before anything is parsed, so invalid options throw ArgumentException
        // and no text is produced.
        Validate(options);
        var engine = Normalize(options.Engine, "DLSS");
        var preset = Normalize(options.Preset, "A");
        var superResolution = Normalize(options.SuperResolutionMode, "Off");
        var flow = Normalize(options.XeSsFlowResolution, "Middle");
        var hudless = Normalize(options.XeSsHudless, "Auto");
        // XeSS is capped at 3 generated frames, for example 5 (6X) becomes 3 (4X), while DLSS
        // keeps any validated value.
        var maxGeneratedFrames = engine.Equals("XeSS", StringComparison.OrdinalIgnoreCase) && options.MaxGeneratedFrames > 3
            ? 3
            : options.MaxGeneratedFrames;

        // The parsed template is the document the overrides are applied to and the one whose text
        // is returned.
        var requested = IniDocument.Parse(templateText);
        var settings = new List<IniSetting>
        {
            new("FrameGeneration", "MaxGeneratedFrames", maxGeneratedFrames.ToString(CultureInfo.InvariantCulture)),
            new("SuperResolution", "Mode", superResolution),
            new("FrameGeneration", "Engine", engine)
        };

        // Only the chosen engine's section gets values, so the other engine's keys keep whatever
        // the template holds.
        if (engine.Equals("XeSS", StringComparison.OrdinalIgnoreCase))
        {
            settings.Add(new IniSetting("XeSSFG", "FlowResolution", flow));
            settings.Add(new IniSetting("XeSSFG", "UseHudless", hudless));
        }
        else
        {
            // Invariant culture writes the validated 0 to 3 integer the same way under every
            // locale.
            settings.Add(new IniSetting("DLSSG", "Optimized", options.Optimized.ToString(CultureInfo.InvariantCulture)));
            settings.Add(new IniSetting("DLSSG", "Preset", preset));
        }

        IniMerger.ApplyOverrides(requested, settings, pack.Ini.StockValues);
        // The output always uses CRLF line endings, whatever the template used.
        return requested.ToText("\r\n");
    }

    public static void Validate(FrameGenOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        if (options.Optimized is < 0 or > 3)
            throw new ArgumentException("Optimized must be between 0 and 3.", nameof(options));
        // Allowed counts are 1, 2, 3 and 5, giving 2X, 3X, 4X and 6X, and 4 is rejected.
        if (options.MaxGeneratedFrames is not (1 or 2 or 3 or 5))
            throw new ArgumentException("MaxGeneratedFrames must be 1 (2X), 2 (3X), 3 (4X) or 5 (6X).", nameof(options));
        if (!Presets.Contains(options.Preset))
            throw new ArgumentException("Preset must be A, B or C.", nameof(options));
        if (!string.Equals(options.Engine, "DLSS", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(options.Engine, "XeSS", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Engine must be DLSS or XeSS.", nameof(options));
        if (!SuperResolutionModes.Contains(options.SuperResolutionMode))
            throw new ArgumentException("Unknown SuperResolution mode.", nameof(options));
        if (!XeSsFlow.Contains(options.XeSsFlowResolution))
            throw new ArgumentException("Unknown XeSS flow resolution.", nameof(options));
        if (!XeSsHudless.Contains(options.XeSsHudless))
            throw new ArgumentException("UseHudless must be Auto, 1 or 0.", nameof(options));
    }

    /// <summary>
    /// Blank or whitespace input falls back to the given default, and any other value is trimmed.
    /// </summary>
    private static string Normalize(string value, string fallback)
        => string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
}
