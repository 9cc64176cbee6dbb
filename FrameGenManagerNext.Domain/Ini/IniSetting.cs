namespace FrameGenManagerNext.Domain.Ini;

/// <summary>
/// A single INI override the user wants to make to a payload's ini file.
/// </summary>
/// <param name="Section">INI section name sans brackets.</param>
/// <param name="Key">Key inside <paramref name="Section"/>.</param>
/// <param name="Value">Value to set, written verbatim to the .ini file.</param>
public sealed record IniSetting(string Section, string Key, string Value);
