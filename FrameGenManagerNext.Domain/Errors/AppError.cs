namespace FrameGenManagerNext.Domain.Errors;

/// <summary>
/// A failure's code plus an optional diagnostic (a message, a path or key=value context).
/// </summary>
public sealed record AppError(ErrorCode Code, string? Diagnostic = null)
{
    /// <summary>
    /// Joins the context pairs into the diagnostic as "key=value; key=value".
    /// </summary>
    public static AppError Create(ErrorCode code, params (string Key, string Value)[] context) =>
        new(code, string.Join("; ", context.Select(pair => $"{pair.Key}={pair.Value}")));
}
