/*
 * Outcome of pack validation: a snapshot of its errors, valid when there are none.
 */
namespace FrameGenManagerNext.Domain.Packs;

public sealed record PackValidationError(string Code, string Path, string Message);

public sealed class PackValidationResult
{
    public PackValidationResult(IEnumerable<PackValidationError> errors)
    {
        ArgumentNullException.ThrowIfNull(errors);

        // Copying the sequence means later changes to the caller's list don't alter the result.
        Errors = [.. errors];
    }

    public IReadOnlyList<PackValidationError> Errors { get; }

    public bool IsValid => Errors.Count == 0;

    public static PackValidationResult Ok() => new([]);
}
