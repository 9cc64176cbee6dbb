/*
 * Provides a cross-process lock per family and target folder by holding an exclusive handle on a
 * lock file; TryAcquire returns null instead of waiting when the file is already open, and the
 * lock lasts until Dispose.
 */
using System.Text;

namespace FrameGenManagerNext.Infrastructure.Deployment;

/// <summary>Non-blocking mutex on <c>{family}-{pathkey}.lock</c>. A failed acquire means another
/// instance is deploying or removing the same family+target.</summary>
internal sealed class TargetLock : IDisposable
{
    private readonly FileStream _stream;

    private TargetLock(FileStream stream) => _stream = stream;

    public static TargetLock? TryAcquire(string lockDirectory, string familyId, string targetDirectory)
    {
        try
        {
            Directory.CreateDirectory(lockDirectory);
            var path = Path.Combine(lockDirectory, familyId + "-" + DeploymentKey.ForPath(targetDirectory) + ".lock");
            // FileShare.None makes any second open fail with IOException, which becomes the null
            // result.
            var stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            try
            {
                // The pid and timestamp are informational only, so a failed write still returns
                // the held lock.
                stream.SetLength(0);
                stream.Write(Encoding.UTF8.GetBytes($"pid={Environment.ProcessId}\nutc={DateTimeOffset.UtcNow:O}\n"));
                stream.Flush();
            }
            catch (IOException) { }
            return new TargetLock(stream);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Closing the handle releases the lock; the file itself stays on disk.
    /// </summary>
    public void Dispose() => _stream.Dispose();
}
