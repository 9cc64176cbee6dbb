/*
 * Immutable result record holding file counts, leftover paths, warnings and an optional
 * conflicted-file list.
 */
namespace FrameGenManagerNext.Domain.Deployment;

public sealed record RestoreReport(
    int RestoredFiles,
    int RemovedFiles,
    int Conflicts,
    IReadOnlyList<string> Leftovers,
    IReadOnlyList<string> Warnings,
    IReadOnlyList<string>? ConflictedFiles = null);
