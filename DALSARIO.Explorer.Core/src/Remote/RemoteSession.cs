namespace DALSARIO.Explorer.Core.Remote;

/// <summary>
/// One authenticated session over a <see cref="RemoteConnection"/>. All paths are POSIX wire paths.
///
/// The Core* members are the backend contract and are deliberately unprotected: no error wrapping,
/// no name validation, and no existence probing. The instance operations wrap them so every protocol
/// reports one <see cref="RemoteException"/> vocabulary. Cancellation surfaces as
/// <see cref="OperationCanceledException"/>; callers decide what that means.
/// </summary>
public abstract class RemoteSession : IDisposable
{
    /// <summary>
    /// 262,144 bytes. This is the copy chunk size and so also the progress granularity.
    /// </summary>
    private const int BufferSize = 256 * 1024;

    /// <summary>The connection this session was opened through.</summary>
    public RemoteConnection Connection { get; }

    /// <summary>The directory the session opened in.</summary>
    public string HomePath { get; }

    /// <summary>False once the transport has faulted, timed out, or been closed.</summary>
    public abstract bool IsConnected { get; }

    /// <summary>The key the server presented, if any.</summary>
    public abstract HostKey? ServerKey { get; }

    /// <summary>Whether the transport is encrypted.</summary>
    public abstract bool IsEncrypted { get; }

    protected RemoteSession(RemoteConnection connection, string homePath)
    {
        Connection = connection;
        // HomePath is always stored normalized, whatever form the caller passed.
        HomePath = RemotePath.Normalize(homePath);
    }

    /// <summary>
    /// After a transfer stream has been drained to its end. FTP needs this to confirm the transfer and
    /// reuse the control connection. The default is a no-op.
    /// </summary>
    protected virtual Task EndTransferAsync(CancellationToken ct) => Task.CompletedTask;

    /// <summary>Sets the modification time, UTC. The default does nothing.</summary>
    protected virtual Task SetModifiedCoreAsync(string path, DateTime utc, CancellationToken ct) => Task.CompletedTask;

    /// <summary>Space query for <paramref name="path"/>'s volume. Null where the protocol has none.</summary>
    public virtual Task<RemoteSpace?> SpaceAsync(string path, CancellationToken ct = default) => Task.FromResult<RemoteSpace?>(null);

    protected abstract Task<IReadOnlyList<RemoteEntry>> ListCoreAsync(string path, CancellationToken ct);
    protected abstract Task<RemoteEntry> StatCoreAsync(string path, CancellationToken ct);
    protected abstract Task<bool> ExistsCoreAsync(string path, CancellationToken ct);
    protected abstract Task<Stream> OpenReadCoreAsync(string path, CancellationToken ct);
    protected abstract Task<Stream> OpenWriteCoreAsync(string path, bool createNew, CancellationToken ct);
    protected abstract Task CreateDirectoryCoreAsync(string path, CancellationToken ct);
    protected abstract Task RenameCoreAsync(string from, string to, CancellationToken ct);
    protected abstract Task DeleteFileCoreAsync(string path, CancellationToken ct);
    protected abstract Task DeleteDirectoryCoreAsync(string path, CancellationToken ct);
    protected abstract Task ChangeModeCoreAsync(string path, int mode, CancellationToken ct);

    protected abstract RemoteException Translate(Exception ex);

    /// <summary>
    /// A connect that failed after the server showed a New or Changed key, with that key, so the
    /// caller can ask the user and retry; null for any other failure.
    /// </summary>
    protected static RemoteException? KeyRefused(HostKey? presented, HostKeyStatus status, Exception e) =>
        presented is not null && status is HostKeyStatus.New or HostKeyStatus.Changed
            ? new RemoteException(status == HostKeyStatus.New ? RemoteError.HostKeyNew : RemoteError.HostKeyChanged,
                e.Message, presented, e)
            : null;

    public abstract void Dispose();

    public Task<IReadOnlyList<RemoteEntry>> ListAsync(string path, CancellationToken ct = default)
        => Guard(() => ListCoreAsync(path, ct));

    public Task<RemoteEntry> StatAsync(string path, CancellationToken ct = default)
        => Guard(() => StatCoreAsync(path, ct));

    /// <summary>
    /// Downloads entries into a local folder, depth first, under free local names. Each finished file
    /// is stamped with the remote timestamp. Returns the local paths created for the top level entries;
    /// symlinked directories below the top level are skipped.
    /// </summary>
    public Task<IReadOnlyList<string>> DownloadAsync(IReadOnlyList<RemoteEntry> entries, string localFolder, IProgress<TransferProgress>? progress, CancellationToken ct)
        => Guard(async () =>
        {
            var created = new List<string>();
            long bytes = 0;
            int files = 0;

            async Task Walk(RemoteEntry entry, string folder, bool top)
            {
                // Cancellation is checked once per entry. A file already being copied stops
                // through the token passed to the copy.
                ct.ThrowIfCancellationRequested();
                if (entry.IsDirectory)
                {
                    // Below the top level, linked directories are not descended. A link the caller
                    // selected directly is still followed.
                    if (entry.IsLink && !top)
                    {
                        return;
                    }
                    string target = LocalFreePath(Path.Combine(folder, RemotePath.LocalName(entry.Name)));
                    Directory.CreateDirectory(target);
                    // Only top level items are returned. Nested files and folders are created but
                    // not listed.
                    if (top)
                    {
                        created.Add(target);
                    }
                    // Core calls are used inside Guard so a failure is translated once by the
                    // outer Guard.
                    foreach (var child in await ListCoreAsync(entry.FullPath, ct).ConfigureAwait(false))
                    {
                        await Walk(child, target, false).ConfigureAwait(false);
                    }
                    return;
                }

                string path = LocalFreePath(Path.Combine(folder, RemotePath.LocalName(entry.Name)));
                await using (var remote = await OpenReadCoreAsync(entry.FullPath, ct).ConfigureAwait(false))
                await using (var local = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1024 * 1024, useAsync: true))
                {
                    // The running total is captured before the copy because bytes only grows once
                    // the copy returns. With 1,000 bytes already done, a first 262,144-byte chunk
                    // reports 263,144.
                    long before = bytes;
                    bytes += await CopyAsync(remote, local, n => progress?.Report(new TransferProgress(before + n, files, entry.FullPath)), ct).ConfigureAwait(false);
                }
                // Runs after both streams are disposed, so the remote stream is closed before the
                // transfer is confirmed.
                await EndTransferAsync(ct).ConfigureAwait(false);
                // Stamped after the local stream is closed, so the final flush cannot overwrite
                // the timestamp.
                File.SetLastWriteTimeUtc(path, entry.ModifiedAt.UtcDateTime);
                files++;
                if (top)
                {
                    created.Add(path);
                }
                progress?.Report(new TransferProgress(bytes, files, entry.FullPath));
            }

            foreach (var entry in entries)
            {
                await Walk(entry, localFolder, true).ConfigureAwait(false);
            }
            return (IReadOnlyList<string>)created;
        });

    /// <summary>
    /// Uploads local files and folders into a remote folder under free remote names. Returns the remote
    /// paths created for the top level items.
    /// </summary>
    public Task<IReadOnlyList<string>> UploadAsync(IReadOnlyList<string> localPaths, string remoteFolder, IProgress<TransferProgress>? progress, CancellationToken ct)
        => Guard(async () =>
        {
            var created = new List<string>();
            long bytes = 0;
            int files = 0;

            async Task Walk(string local, string folder, bool top)
            {
                ct.ThrowIfCancellationRequested();
                // Trimming the separator makes a path ending in a slash yield its folder name
                // instead of an empty name.
                string name = Path.GetFileName(Path.TrimEndingDirectorySeparator(local));
                if (Directory.Exists(local))
                {
                    string target = await FreeNameAsync(folder, name, ct).ConfigureAwait(false);
                    await CreateDirectoryCoreAsync(target, ct).ConfigureAwait(false);
                    if (top)
                    {
                        created.Add(target);
                    }
                    foreach (var child in Directory.EnumerateFileSystemEntries(local))
                    {
                        await Walk(child, target, false).ConfigureAwait(false);
                    }
                    return;
                }

                string path = await FreeNameAsync(folder, name, ct).ConfigureAwait(false);
                await using (var localStream = new FileStream(local, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, useAsync: true))
                await using (var remote = await OpenWriteCoreAsync(path, true, ct).ConfigureAwait(false))
                {
                    long before = bytes;
                    bytes += await CopyAsync(localStream, remote, n => progress?.Report(new TransferProgress(before + n, files, path)), ct).ConfigureAwait(false);
                }
                await EndTransferAsync(ct).ConfigureAwait(false);
                // The default SetModifiedCoreAsync does nothing, so the remote time is only kept
                // where a backend overrides it.
                await SetModifiedCoreAsync(path, File.GetLastWriteTimeUtc(local), ct).ConfigureAwait(false);
                files++;
                if (top)
                {
                    created.Add(path);
                }
                progress?.Report(new TransferProgress(bytes, files, path));
            }

            foreach (var path in localPaths)
            {
                await Walk(path, remoteFolder, true).ConfigureAwait(false);
            }
            return (IReadOnlyList<string>)created;
        });

    /// <summary>
    /// Whole payload in memory, with the entry it was read from. Files larger than
    /// <paramref name="maxBytes"/> are refused with <see cref="RemoteError.TooLarge"/>.
    /// </summary>
    public Task<(byte[] Bytes, RemoteEntry Entry)> ReadAllAsync(string path, int maxBytes, CancellationToken ct)
        => Guard(async () =>
        {
            var entry = await StatCoreAsync(path, ct).ConfigureAwait(false);
            if (entry.Size > maxBytes)
            {
                throw new RemoteException(RemoteError.TooLarge, path);
            }
            // The int cast cannot overflow because Size has already been checked against an int
            // maxBytes. Max(0, …) keeps a negative size from becoming an invalid capacity.
            using var buffer = new MemoryStream((int)Math.Max(0, entry.Size));
            await using (var remote = await OpenReadCoreAsync(path, ct).ConfigureAwait(false))
            {
                await remote.CopyToAsync(buffer, BufferSize, ct).ConfigureAwait(false);
            }
            await EndTransferAsync(ct).ConfigureAwait(false);
            return (buffer.ToArray(), entry);
        });

    /// <summary>Truncates and replaces the file in place, then returns its fresh entry.</summary>
    public Task<RemoteEntry> WriteAllAsync(string path, byte[] bytes, CancellationToken ct)
        => Guard(async () =>
        {
            await using (var remote = await OpenWriteCoreAsync(path, false, ct).ConfigureAwait(false))
            {
                await remote.WriteAsync(bytes, ct).ConfigureAwait(false);
            }
            await EndTransferAsync(ct).ConfigureAwait(false);
            // The stat comes after EndTransferAsync so the returned entry reflects the completed
            // write.
            return await StatCoreAsync(path, ct).ConfigureAwait(false);
        });

    /// <summary>Writes the contents of a local file over the remote file.</summary>
    public async Task<RemoteEntry> WriteBackAsync(string localPath, string remotePath, CancellationToken ct = default)
    {
        // This read sits outside Guard, so local file errors propagate as they are. Only the
        // remote write is translated.
        byte[] bytes = await File.ReadAllBytesAsync(localPath, ct).ConfigureAwait(false);
        return await WriteAllAsync(remotePath, bytes, ct).ConfigureAwait(false);
    }

    public Task<string> CreateFolderAsync(string folder, string name, CancellationToken ct = default)
        => Guard(async () =>
        {
            string path = await TargetPathAsync(folder, name, ct).ConfigureAwait(false);
            await CreateDirectoryCoreAsync(path, ct).ConfigureAwait(false);
            return path;
        });

    /// <summary>
    /// Renames within the parent directory and never overwrites: this probes first and reports
    /// <see cref="RemoteError.Exists"/>.
    /// </summary>
    public Task<string> RenameAsync(string path, string newName, CancellationToken ct = default)
        => Guard(async () =>
        {
            // When Parent gives null, the new name goes under the root.
            string target = await TargetPathAsync(RemotePath.Parent(path) ?? "/", newName, ct).ConfigureAwait(false);
            await RenameCoreAsync(path, target, ct).ConfigureAwait(false);
            return target;
        });

    public Task ChangeModeAsync(string path, int mode, CancellationToken ct = default)
        => Guard(async () =>
        {
            // Keeps only the nine permission bits and drops file type, setuid, setgid and sticky
            // bits. For example, 33188 (octal 100644) becomes 420 (octal 644).
            await ChangeModeCoreAsync(path, mode & 511, ct).ConfigureAwait(false);
            // Guard needs a result type, so a placeholder value is returned.
            return true;
        });

    /// <summary>
    /// Deletes depth first, a directory's contents before the directory itself. A symlink is removed as
    /// itself and never followed. Protected paths are rejected before the first delete is issued.
    /// </summary>
    public Task DeleteAsync(IReadOnlyList<RemoteEntry> entries, IProgress<TransferProgress>? progress, CancellationToken ct)
    {
        // This check runs before Guard and outside the returned task, so a protected path throws
        // straight from the call and no delete is ever issued. Only the entries passed in are
        // checked here.
        var protectedEntry = entries.FirstOrDefault(e => RemotePath.IsProtected(e.FullPath));
        if (protectedEntry is not null)
        {
            throw new RemoteException(RemoteError.Protected, protectedEntry.FullPath);
        }

        return Guard(async () =>
        {
            int count = 0;

            async Task Walk(RemoteEntry entry)
            {
                ct.ThrowIfCancellationRequested();
                // A symlinked directory goes to DeleteFileCoreAsync and is never listed, so only
                // the link is removed and its target's contents stay.
                if (entry.IsDirectory && !entry.IsLink)
                {
                    foreach (var child in await ListCoreAsync(entry.FullPath, ct).ConfigureAwait(false))
                    {
                        await Walk(child).ConfigureAwait(false);
                    }
                    await DeleteDirectoryCoreAsync(entry.FullPath, ct).ConfigureAwait(false);
                }
                else
                {
                    await DeleteFileCoreAsync(entry.FullPath, ct).ConfigureAwait(false);
                }
                // Byte count is always 0 for deletes. The count includes directories, and a
                // directory is counted after all of its children.
                progress?.Report(new TransferProgress(0, ++count, entry.FullPath));
            }

            foreach (var entry in entries)
            {
                await Walk(entry).ConfigureAwait(false);
            }
            return true;
        });
    }

    /// <summary>
    /// The name is validated before the existence probe, so an invalid name is reported as
    /// InvalidName even if such a path exists.
    /// </summary>
    private async Task<string> TargetPathAsync(string folder, string name, CancellationToken ct)
    {
        if (!RemotePath.IsValidName(name))
        {
            throw new RemoteException(RemoteError.InvalidName, name);
        }
        string path = RemotePath.Combine(folder, name);
        if (await ExistsCoreAsync(path, ct).ConfigureAwait(false))
        {
            throw new RemoteException(RemoteError.Exists, path);
        }
        return path;
    }

    /// <summary>
    /// "{stem} ({n}){ext}" from 2 upward until free, for files and folders alike.
    /// </summary>
    private async Task<string> FreeNameAsync(string folder, string name, CancellationToken ct)
    {
        string path = RemotePath.Combine(folder, name);
        if (!await ExistsCoreAsync(path, ct).ConfigureAwait(false))
        {
            return path;
        }
        var (stem, extension) = SplitName(name);
        // There is no upper bound; the first free number wins. If "report.txt" and "report
        // (2).txt" are taken, the result is "report (3).txt".
        for (int i = 2; ; i++)
        {
            path = RemotePath.Combine(folder, $"{stem} ({i}){extension}");
            if (!await ExistsCoreAsync(path, ct).ConfigureAwait(false))
            {
                return path;
            }
        }
    }

    /// <summary>
    /// Splits a name into stem and extension at the last dot.
    /// </summary>
    internal static (string Stem, string Extension) SplitName(string name)
    {
        // The guards keep ".bashrc" as a whole stem and a name without a dot extensionless.
        string extension = Path.GetExtension(name);
        // "archive.tar.gz" splits into "archive.tar" and ".gz", so a collision gives "archive.tar
        // (2).gz".
        return extension.Length > 0 && extension.Length < name.Length
            ? (name[..^extension.Length], extension)
            : (name, "");
    }

    private static string LocalFreePath(string path)
    {
        if (!File.Exists(path) && !Directory.Exists(path))
        {
            return path;
        }
        string folder = Path.GetDirectoryName(path)!;
        var (stem, extension) = SplitName(Path.GetFileName(path));
        for (int i = 2; ; i++)
        {
            string candidate = Path.Combine(folder, $"{stem} ({i}){extension}");
            if (!File.Exists(candidate) && !Directory.Exists(candidate))
            {
                return candidate;
            }
        }
    }

    /// <summary>
    /// Reports the running total for this stream only, once per chunk of up to BufferSize. An empty
    /// stream returns 0 and never reports.
    /// </summary>
    private static async Task<long> CopyAsync(Stream from, Stream to, Action<long> progress, CancellationToken ct)
    {
        var buffer = new byte[BufferSize];
        long total = 0;
        int n;
        while ((n = await from.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
        {
            await to.WriteAsync(buffer.AsMemory(0, n), ct).ConfigureAwait(false);
            total += n;
            progress(total);
        }
        return total;
    }

    /// <summary>
    /// Translates every backend failure into one RemoteException. RemoteExceptions raised inside
    /// the work (TooLarge, Exists, InvalidName) and OperationCanceledException pass through
    /// untouched, so they are never wrapped twice.
    /// </summary>
    private async Task<T> Guard<T>(Func<Task<T>> work)
    {
        try
        {
            return await work().ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException and not RemoteException)
        {
            throw Translate(ex);
        }
    }
}
