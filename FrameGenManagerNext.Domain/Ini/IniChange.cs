namespace FrameGenManagerNext.Domain.Ini;

/// <summary>
/// A single change that <see cref="IniMerger"/> would make (or did make).
/// </summary>
/// <param name="Section">INI section name sans brackets.</param>
/// <param name="Key">Key inside <paramref name="Section"/>.</param>
/// <param name="OldValue">Previous value before the merge; <c>null</c> if the key was missing.</param>
/// <param name="NewValue">Value after the merge.</param>
/// <param name="Applied">
/// <c>true</c> when the document was actually modified — a <c>false</c> value with
/// matching <see cref="OldValue"/>/<see cref="NewValue"/> means the override was
/// already in place (idempotency case).
/// </param>
public sealed record IniChange(
    string Section,
    string Key,
    string? OldValue,
    string NewValue,
    bool Applied);
