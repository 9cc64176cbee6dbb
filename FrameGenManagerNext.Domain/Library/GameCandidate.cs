/*
 * Immutable record describing one game found, with optional folder and app id.
 */
namespace FrameGenManagerNext.Domain.Library;

public sealed record GameCandidate(
    string Name,
    string? InstallDirectory,
    LauncherKind Launcher,
    string? AppId);
