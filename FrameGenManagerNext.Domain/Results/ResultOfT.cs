/*
 * Success-or-failure outcome that holds a value on success or an error on failure. Reading Value
 * from a failure throws, while TryGetValue and GetValueOrDefault read without throwing.
 */
namespace FrameGenManagerNext.Domain.Results;

public sealed class Result<T>
{
    private readonly T? _value;

    private Result(bool isSuccess, T? value, Errors.AppError? error)
    {
        IsSuccess = isSuccess;
        _value = value;
        Error = error;
    }

    public bool IsSuccess { get; }
    public bool IsFailure => !IsSuccess;
    public Errors.AppError? Error { get; }

    /// <summary>
    /// Throws InvalidOperationException whose message names the error code.
    /// </summary>
    public T? Value => IsSuccess
        ? _value
        : throw new InvalidOperationException($"Cannot read Value from a failed result ({Error?.Code}).");

    public static Result<T> Ok(T value) => new(true, value, null);

    public static Result<T> Fail(Errors.AppError error)
    {
        ArgumentNullException.ThrowIfNull(error);
        // A failed result stores default(T), which Value never exposes.
        return new Result<T>(false, default, error);
    }

    public bool TryGetValue(out T? value)
    {
        if (IsSuccess)
        {
            value = _value;
            return true;
        }

        value = default;
        return false;
    }

    /// <summary>
    /// On failure the fallback is returned; on success the stored value is returned, even if it is
    /// null.
    /// </summary>
    public T? GetValueOrDefault(T? fallback) =>
        IsSuccess ? _value : fallback;
}
