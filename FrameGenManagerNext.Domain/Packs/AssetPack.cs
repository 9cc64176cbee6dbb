/*
 * Data model of an asset pack manifest: the pack's identity and version, the files it places, the
 * directories it owns, an optional INI template with stock values, and typed steps with string
 * arguments. Every property is init-only, so a pack is filled once and then handed to
 * AssetPackValidator, which checks each part. String properties default to empty strings and
 * collections to empty lists, not null.
 */
using FrameGenManagerNext.Domain.Ini;

namespace FrameGenManagerNext.Domain.Packs;

public sealed class AssetPack
{
    public int SchemaVersion { get; init; }
    public string Id { get; init; } = string.Empty;
    public string Version { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public string MinAppVersion { get; init; } = string.Empty;
    public List<string> GpuRoutes { get; init; } = [];
    public List<AssetPackFile> Files { get; init; } = [];
    public List<string> OwnedDirectories { get; init; } = [];
    public AssetPackIni? Ini { get; init; }
    public List<AssetPackStep> Steps { get; init; } = [];
    public AssetPackTrust Trust { get; init; }
}

public sealed class AssetPackFile
{
    public string Source { get; init; } = string.Empty;
    public string Target { get; init; } = string.Empty;
    public string Role { get; init; } = string.Empty;
    /// <summary>
    /// A file counts as required unless the manifest says otherwise.
    /// </summary>
    public bool Required { get; init; } = true;
    public bool ProxySlot { get; init; }
    public string? Sha256 { get; init; }
    public long? Size { get; init; }
}

public sealed class AssetPackIni
{
    public string Target { get; init; } = string.Empty;
    public string Template { get; init; } = string.Empty;
    /// <summary>
    /// Merge is the default INI mode; the validator accepts only merge or replace.
    /// </summary>
    public string Mode { get; init; } = "merge";
    public string? TemplateSha256 { get; init; }
    public long? TemplateSize { get; init; }
    public List<IniSetting> StockValues { get; init; } = [];
}

public sealed class AssetPackStep
{
    public string Type { get; init; } = string.Empty;
    public Dictionary<string, string?>? Arguments { get; init; }
}
