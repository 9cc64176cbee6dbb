namespace FrameGenManagerNext.Domain.Library;

/// <summary>
/// One executable found inside a game install, with everything the scorer needs.
/// <see cref="RelativeDirectory"/> excludes the file name.
/// </summary>
public sealed record GameExeCandidate(
    string FullPath,
    string RelativeDirectory,
    long Size)
{
    /// <summary>
    /// Takes the text after the last directory separator, extension included.
    /// </summary>
    public string FileName => Path.GetFileName(FullPath);
}
