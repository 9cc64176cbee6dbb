namespace FrameGenManagerNext.Infrastructure.SmoothMotion;

/// <summary>
/// The user's Smooth Motion values from before the app first changed them, for one game folder.
/// Older records hold a single profile in the top-level fields only.
/// </summary>
public sealed record SmProfileRecord(string Game, string ExePath, string Profile, bool Ours, bool Had, uint? HadValue, string TargetDirectory)
{
    public IReadOnlyList<SmProfileTarget> Targets { get; init; } = [];

    /// <summary>
    /// Targets when there are any, else one target from the top-level fields, none when Profile is blank.
    /// </summary>
    public IReadOnlyList<SmProfileTarget> AllTargets()
    {
        if (Targets is { Count: > 0 })
        {
            return Targets;
        }

        return string.IsNullOrWhiteSpace(Profile) ? [] : [new SmProfileTarget(Profile, Ours, Had, HadValue)];
    }
}

/// <summary>
/// One driver profile's value before the first change; Had is false when the setting was unset.
/// </summary>
public sealed record SmProfileTarget(string Profile, bool Ours, bool Had, uint? HadValue);
