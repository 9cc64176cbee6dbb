/*
 * Derives a short, case-insensitive key from a directory path for naming lock files.
 */
using System.Security.Cryptography;
using System.Text;

namespace FrameGenManagerNext.Infrastructure.Deployment;

/// <summary>Path-stable key (case/slash normalized).</summary>
internal static class DeploymentKey
{
    public static string ForPath(string path)
    {
        string full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).ToLowerInvariant();
        // Keeps the first 16 hex characters of the lowercase SHA-256 digest, which is 64 bits.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(full))).ToLowerInvariant()[..16];
    }
}
