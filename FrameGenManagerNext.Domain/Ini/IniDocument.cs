namespace FrameGenManagerNext.Domain.Ini;

/// <summary>
/// Line-oriented INI editor that preserves comments and blank lines.
/// </summary>
public sealed class IniDocument
{
    private readonly List<IniLine> _lines;

    /// <summary>
    /// The list is owned and mutated by this instance; Parse is the only way in, so every entry is
    /// one of the three private line kinds.
    /// </summary>
    private IniDocument(List<IniLine> lines)
    {
        _lines = lines;
    }

    /// <summary>Parse <paramref name="text"/> into a document. Tolerates BOM and mixed line endings.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="text"/> is null.</exception>
    public static IniDocument Parse(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        // Strip a leading UTF-8 BOM so the first section header is recognised.
        if (text.Length > 0 && text[0] == '\uFEFF')
        {
            text = text[1..];
        }

        // Normalising to '\n' first means "a\r\nb" becomes two lines, not a line with an empty one
        // between; a lone '\r' still counts as a line break.
        var rawLines = text
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n')
            .Split('\n');

        // Drop exactly one trailing empty entry (i.e. no '\n' after the last
        // line). Multiple empties indicate intentional blank lines and are kept.
        var trimmed = rawLines.ToList();
        // "a\nb\n" splits into ["a","b",""], so only the last entry goes; "a\n\n" keeps one blank
        // line. An empty input also splits to [""] and ends with zero lines.
        if (trimmed.Count > 0 && trimmed[^1].Length == 0)
        {
            trimmed.RemoveAt(trimmed.Count - 1);
        }

        var lines = new List<IniLine>(trimmed.Count);
        foreach (var line in trimmed)
        {
            lines.Add(ParseLine(line));
        }

        return new IniDocument(lines);
    }

    /// <summary>Distinct section names in document order, preserving the original casing of each.</summary>
    public IReadOnlyList<string> SectionNames
    {
        get
        {
            var names = new List<string>();
            // Duplicate headers like [Main] and [MAIN] are listed once, under the casing of the
            // first occurrence.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var line in _lines)
            {
                if (line is SectionLine s && seen.Add(s.Name))
                {
                    names.Add(s.Name);
                }
            }
            return names;
        }
    }

    /// <summary>
    /// Value of <paramref name="key"/> in <paramref name="section"/> (case-insensitive), or
    /// <c>null</c> if the key is missing.
    /// </summary>
    public string? GetValue(string section, string key)
    {
        ArgumentNullException.ThrowIfNull(section);
        ArgumentNullException.ThrowIfNull(key);

        // No early return: when a key repeats inside a section, or a section header repeats, the
        // last occurrence wins, matching what SetValue updates.
        string? result = null;
        // Keys before the first header belong to the root section, addressed by an empty name.
        var currentSection = string.Empty;
        foreach (var line in _lines)
        {
            if (line is SectionLine s)
            {
                currentSection = s.Name;
                continue;
            }
            if (line is KeyValueLine kv &&
                string.Equals(currentSection, section, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase))
            {
                result = kv.Value;
            }
        }
        return result;
    }

    /// <summary>
    /// Set <c>key = value</c> inside <paramref name="section"/>. Updates the last existing
    /// occurrence in place, or appends to the end of the section (creating it if absent).
    /// </summary>
    public void SetValue(string section, string key, string value)
    {
        ArgumentNullException.ThrowIfNull(section);
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(value);

        // Walk once: locate the key, and simultaneously track where the requested
        // section starts (-1 if it's never declared) and which section the current
        // line belongs to.
        var currentSection = string.Empty;
        int existingKeyIndex = -1;
        // The root section always exists, so with an empty name the header index starts at 0 and
        // the missing-section branch is never reached.
        int sectionHeaderIndex = section.Length == 0 ? 0 : -1;

        for (int i = 0; i < _lines.Count; i++)
        {
            var line = _lines[i];

            if (line is SectionLine sl)
            {
                currentSection = sl.Name;
                if (string.Equals(sl.Name, section, StringComparison.OrdinalIgnoreCase))
                {
                    // With duplicate headers this keeps the last one, so new keys go into the last
                    // block of that name.
                    sectionHeaderIndex = i;
                }
                continue;
            }

            if (line is KeyValueLine kv &&
                string.Equals(currentSection, section, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase))
            {
                existingKeyIndex = i;
            }
        }

        if (existingKeyIndex >= 0)
        {
            ((KeyValueLine)_lines[existingKeyIndex]).Value = value;
            return;
        }

        if (sectionHeaderIndex >= 0)
        {
            // Append just before the next section header (or at EOF). If the requested
            // section is the root (empty name), it ends at the first section header.
            var insertAt = section.Length == 0 ? FindSectionEnd(-1) : FindSectionEnd(sectionHeaderIndex);
            _lines.Insert(insertAt, new KeyValueLine(key, value));
            return;
        }

        // Section missing — append section + kv. If the document does not already
        // end with a blank line, add a blank separator line first.
        if (_lines.Count > 0 && _lines[^1] is not RawLine { Text: "" })
        {
            _lines.Add(new RawLine(string.Empty));
        }
        if (section.Length > 0)
        {
            _lines.Add(new SectionLine(section));
        }
        _lines.Add(new KeyValueLine(key, value));
    }

    /// <summary>
    /// Remove every occurrence of <paramref name="key"/> within <paramref name="section"/>.
    /// Returns the number of lines removed.
    /// </summary>
    public int RemoveValue(string section, string key)
    {
        ArgumentNullException.ThrowIfNull(section);
        ArgumentNullException.ThrowIfNull(key);

        var currentSection = string.Empty;
        var toRemove = new List<int>();
        for (int i = 0; i < _lines.Count; i++)
        {
            if (_lines[i] is SectionLine s)
            {
                currentSection = s.Name;
                continue;
            }
            if (_lines[i] is KeyValueLine kv &&
                string.Equals(currentSection, section, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase))
            {
                toRemove.Add(i);
            }
        }

        // Removes from the highest index down so earlier indices in the list stay valid.
        for (int i = toRemove.Count - 1; i >= 0; i--)
        {
            _lines.RemoveAt(toRemove[i]);
        }
        return toRemove.Count;
    }

    /// <summary>Serialize back to text using <paramref name="newLine"/> as the line terminator.</summary>
    public string ToText(string newLine = "\r\n")
    {
        ArgumentNullException.ThrowIfNull(newLine);
        if (newLine.Length == 0)
        {
            throw new ArgumentException("Line ending must not be empty.", nameof(newLine));
        }

        // Returns "" rather than a lone terminator; otherwise every line, including the last, is
        // followed by newLine.
        if (_lines.Count == 0)
        {
            return string.Empty;
        }

        var sb = new System.Text.StringBuilder();
        foreach (var line in _lines)
        {
            sb.Append(line switch
            {
                RawLine r => r.Text,
                SectionLine s => "[" + s.Name + "]",
                KeyValueLine kv => kv.Key + "=" + kv.Value,
                _ => string.Empty,
            });
            sb.Append(newLine);
        }
        return sb.ToString();
    }

    private static IniLine ParseLine(string line)
    {
        var trimmed = line.Trim();
        // Blank lines and comments are stored verbatim, keeping indentation, since they are never
        // edited.
        if (trimmed.Length == 0 || trimmed[0] is '#' or ';')
        {
            return new RawLine(line);
        }

        // A header is rewritten as "[name]" on output, so padding inside or around the brackets is
        // not kept.
        if (trimmed.Length >= 2 && trimmed[0] == '[' && trimmed[^1] == ']')
        {
            var name = trimmed[1..^1].Trim();
            return new SectionLine(name);
        }

        // First '=' is the key/value separator. Key and value are stored trimmed so
        // SetValue / GetValue compare clean key names.
        var eq = line.IndexOf('=');
        // eq > 0 rejects a line beginning with '='; such a line, or one whose key is only spaces,
        // is kept as raw text.
        if (eq > 0)
        {
            var key = line[..eq].Trim();
            if (key.Length > 0)
            {
                // A value may itself contain '=' because only the first one splits the line. An
                // inline comment after the value becomes part of the value.
                return new KeyValueLine(key, line[(eq + 1)..].Trim());
            }
        }

        // Unrecognised content (bare value, malformed section, empty key etc.) —
        // preserve verbatim so we don't lose stock-file content on round-trip.
        return new RawLine(line);
    }

    private int FindSectionEnd(int sectionIndex)
    {
        // Passing -1 starts at line 0, giving the end of the root section.
        for (int i = sectionIndex + 1; i < _lines.Count; i++)
        {
            if (_lines[i] is SectionLine)
            {
                return i;
            }
        }
        return _lines.Count;
    }

    private abstract class IniLine;

    private sealed class RawLine(string text) : IniLine
    {
        public string Text { get; } = text;
    }

    private sealed class SectionLine(string name) : IniLine
    {
        public string Name { get; } = name;
    }

    private sealed class KeyValueLine(string key, string value) : IniLine
    {
        public string Key { get; } = key;
        public string Value { get; set; } = value;
    }
}
