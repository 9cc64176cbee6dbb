/*
 * Non-generic success-or-failure outcome in which a failure always carries an error.
 */
namespace FrameGenManagerNext.Domain.Results;

public sealed class Result
{
    /// <summary>
    /// Ok returns this one shared instance, which has no error, instead of allocating a new one.
    /// </summary>
    private static readonly Result Success = new(true, null);

    private Result(bool isSuccess, Errors.AppError? error)
    {
        IsSuccess = isSuccess;
        Error = error;
    }

    public bool IsSuccess { get; }
    public bool IsFailure => !IsSuccess;
    public Errors.AppError? Error { get; }

    public static Result Ok() => Success;

    public static Result Fail(Errors.AppError error)
    {
        ArgumentNullException.ThrowIfNull(error);
        return new Result(false, error);
    }
}
