using System.Security.Cryptography;

namespace DALSARIO.Explorer.Core.Deletion;

/// <summary>
/// Deletion with the SSD (TRIM) in mind.
///
/// Overwriting does little on modern disks, because the old blocks may be
/// remapped during writes. Each file therefore gets a single random overwrite,
/// flushed through to the device, before it is renamed and deleted. Folders are
/// emptied depth-first, and a junction is removed as a link and never followed.
/// </summary>
public static class SecureEraser
{
    /// <summary>
    /// Internal buffer of each overwrite stream, 1 MiB, the same as the largest chunk
    /// OverwriteAsync writes per call.
    /// </summary>
    private const int BufferSize = 1 << 20;

    /// <param name="FileCount">Stubs overwritten.</param>
    /// <param name="Bytes">Byte count overwritten.</param>
    public sealed record Progress(int FileCount, long Bytes);

    /// <summary>Running totals, reported after every step.</summary>
    internal sealed class Counter(IProgress<Progress>? progress)
    {
        private int _files;
        private long _bytes;
        /// <summary>
        /// Every call in this file comes from one awaited sequence, so the totals are not locked.
        /// Each call reports both totals.
        /// </summary>
        public void AddBytes(long bytes) { _bytes += bytes; progress?.Report(new(_files, _bytes)); }
        public void AddFile() { _files++; progress?.Report(new(_files, _bytes)); }
    }

    /// <summary>
    /// Overwrites each target in place, then deletes it. A file's content is
    /// rewritten with one random pass rather than several zero passes; on SSDs,
    /// repeated passes cost writes and gain nothing.
    ///
    /// The overwrite is done in place, not as write-new-then-delete: a failed
    /// secure delete that lost its stub would be worse than one that left it.
    /// Returns the paths that could not be erased.
    /// </summary>
    public static Task<IReadOnlyList<string>> EraseAsync(
        IReadOnlyList<string> paths, IProgress<Progress>? progress, CancellationToken ct)
        => Task.Run<IReadOnlyList<string>>(async () =>
        {
            var failed = new List<string>();
            var state = new Counter(progress);
            foreach (var path in paths)
            {
                // A path that is neither a folder nor a file is skipped and does not appear in the
                // returned list.
                if (Directory.Exists(path)) await EraseFolderAsync(path, state, failed, ct);
                else if (File.Exists(path)) await TryEraseFileAsync(path, state, failed, ct);
            }
            return failed;
        }, ct);

    internal static async Task OverwriteAsync(string path, Counter? state, CancellationToken ct)
    {
        var info = new FileInfo(path);
        // Left read-only, the write open would fail with UnauthorizedAccessException and the file
        // would land in the failed list.
        if (info.IsReadOnly) info.IsReadOnly = false;
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.None,
            bufferSize: BufferSize, FileOptions.WriteThrough | FileOptions.Asynchronous);
        var length = stream.Length;
        // The buffer is at most 1 MiB and at least 1 byte, so an empty file still gets a valid
        // array. A 300 KiB file gets a 300 KiB buffer.
        var buffer = new byte[(int)Math.Min(BufferSize, Math.Max(length, 1))];
        long written = 0;
        while (written < length)
        {
            // The filters below do not catch cancellation, so it ends the whole erase rather than
            // marking one file failed.
            ct.ThrowIfCancellationRequested();
            var chunk = (int)Math.Min(buffer.Length, length - written);
            RandomNumberGenerator.Fill(buffer.AsSpan(0, chunk));
            await stream.WriteAsync(buffer.AsMemory(0, chunk), ct);
            written += chunk;
            state?.AddBytes(chunk);
        }
        await stream.FlushAsync(ct);
        // Write-through plus a flush to disk: the data reaches the device
        // before the file is truncated.
        stream.Flush(flushToDisk: true);
        stream.SetLength(0);   // zero length: the file no longer claims content
    }

    /// <summary>One file's rewrite-then-remove — never a rename before it.</summary>
    private static async Task TryEraseFileAsync(string path, Counter? state, List<string> failed, CancellationToken ct)
    {
        try
        {
            await OverwriteAsync(path, state, ct);
            // Only once the content is gone does the stub leave the store, under
            // a random name so the original name does not linger either.
            var gone = Path.Combine(Path.GetDirectoryName(path)!, Path.GetRandomFileName());
            // The new name stays in the same folder, so the move is a rename on the same volume.
            File.Move(path, gone);
            File.Delete(gone);
            state!.AddFile();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Reported back to the caller as not erased.
            failed.Add(path);
        }
    }

    private static async Task EraseFolderAsync(string folder, Counter? state, List<string> failed, CancellationToken ct)
    {
        var info = new DirectoryInfo(folder);
        try
        {
            if (info.Attributes.HasFlag(FileAttributes.ReparsePoint))
            {
                info.Delete();   // a junction out of store: remove the link, not its target
                return;
            }
            // The defaults would skip hidden and system files and pass over inaccessible ones.
            // Here every entry is either erased or raises an error.
            var options = new EnumerationOptions { AttributesToSkip = FileAttributes.None, IgnoreInaccessible = false };
            // The entries are listed up front because they are deleted during the loop.
            foreach (var file in info.EnumerateFiles("*", options).ToList())
            {
                // A file link is removed as a link; its target outside the folder is left untouched.
                if (file.Attributes.HasFlag(FileAttributes.ReparsePoint)) file.Delete();
                else await TryEraseFileAsync(file.FullName, state, failed, ct);
            }
            foreach (var sub in info.EnumerateDirectories("*", options).ToList())
                await EraseFolderAsync(sub.FullName, state, failed, ct);
            // This is non-recursive, so anything a failed erase left behind makes it throw. The
            // folder is then reported instead of being removed with unerased content.
            info.Delete(recursive: false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            failed.Add(folder);
        }
    }
}
