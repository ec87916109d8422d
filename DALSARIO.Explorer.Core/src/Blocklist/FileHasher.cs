/*
 * Computes a file's SHA-256 as uppercase hex by reading it as an asynchronous sequential stream,
 * opened so that other handles may still read, write or delete the file.
 */
using System.Security.Cryptography;

namespace DALSARIO.Explorer.Core.Blocklist;

public static class FileHasher
{
    public static async Task<string> ComputeAsync(string path, CancellationToken ct)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete, bufferSize: 1024 * 1024,
            FileOptions.SequentialScan | FileOptions.Asynchronous);
        var hash = await SHA256.HashDataAsync(stream, ct);
        return Convert.ToHexString(hash);
    }
}
