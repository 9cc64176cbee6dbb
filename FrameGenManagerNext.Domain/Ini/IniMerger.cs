namespace FrameGenManagerNext.Domain.Ini;

/// <summary>
/// Applies a list of <see cref="IniSetting"/> overrides to an <see cref="IniDocument"/>,
/// recording one change per override.
/// </summary>
public static class IniMerger
{
    /// <summary>
    /// Apply <paramref name="settings"/> to <paramref name="document"/> in order and return
    /// the resulting list of <see cref="IniChange"/> records (one per setting, in input order).
    /// </summary>
    /// <param name="document">Document to mutate in place.</param>
    /// <param name="settings">Overrides to apply. Each one is set independently; later
    /// settings can clobber earlier ones if they target the same key.</param>
    /// <param name="stockValues">
    /// Stock-INI baseline for each (section, key) pair. A key that is absent from the
    /// document and whose requested value equals its stock value is left alone; the change
    /// is reported with <see cref="IniChange.Applied"/> = false to support idempotent re-applies.
    /// Otherwise a key is written whenever its current value differs from the requested one.
    /// </param>
    /// <exception cref="ArgumentNullException"><paramref name="document"/>, <paramref name="settings"/>, or <paramref name="stockValues"/> is null.</exception>
    public static IReadOnlyList<IniChange> ApplyOverrides(
        IniDocument document,
        IEnumerable<IniSetting> settings,
        IEnumerable<IniSetting> stockValues)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(stockValues);

        // Case-insensitive keys match how IniDocument compares section and key names. A repeated
        // stock entry overwrites the earlier one.
        var baseline = new Dictionary<(string Section, string Key), string>(IniKeyComparer.Instance);
        foreach (var stock in stockValues)
        {
            // Checked while building the baseline, so a null entry throws before the document is
            // touched.
            ArgumentNullException.ThrowIfNull(stock, "stockValue");
            baseline[(stock.Section, stock.Key)] = stock.Value;
        }

        var changes = new List<IniChange>();
        foreach (var setting in settings)
        {
            ArgumentNullException.ThrowIfNull(setting);

            // Read per setting, so a later setting for the same key sees what an earlier one
            // wrote.
            var oldValue = document.GetValue(setting.Section, setting.Key);

            // Stock-INI idempotency: skip mutation if the document doesn't contain the
            // key and the requested value equals the recorded stock baseline.
            if (oldValue is null &&
                baseline.TryGetValue((setting.Section, setting.Key), out var stockValue) &&
                string.Equals(setting.Value, stockValue, StringComparison.Ordinal))
            {
                // OldValue is null here even though the effective value is the stock one.
                changes.Add(new IniChange(setting.Section, setting.Key, null, setting.Value, Applied: false));
                continue;
            }

            // Value comparison is ordinal and case-sensitive, unlike key matching: "True" over
            // "true" counts as a change and is written.
            var applied = oldValue is null || !string.Equals(oldValue, setting.Value, StringComparison.Ordinal);
            if (applied)
            {
                document.SetValue(setting.Section, setting.Key, setting.Value);
            }
            changes.Add(new IniChange(setting.Section, setting.Key, oldValue, setting.Value, applied));
        }

        return changes;
    }

    private sealed class IniKeyComparer : IEqualityComparer<(string Section, string Key)>
    {
        public static readonly IniKeyComparer Instance = new();

        public bool Equals((string Section, string Key) x, (string Section, string Key) y) =>
            string.Equals(x.Section, y.Section, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(x.Key, y.Key, StringComparison.OrdinalIgnoreCase);

        public int GetHashCode((string Section, string Key) obj) =>
            HashCode.Combine(
                StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Section),
                StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Key));
    }
}
