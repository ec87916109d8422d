namespace DALSARIO.Explorer.Core.Sizes;

using DALSARIO.Explorer.Core.Cleanup;

/// <summary>
/// A snapshot of how far a folder-size walk has gotten.
/// </summary>
/// <param name="CurrentPath">The folder being entered now.</param>
/// <param name="FileCount">Files counted so far.</param>
/// <param name="Size">Bytes counted so far.</param>
public sealed record FolderSizeProgress(string CurrentPath, long FileCount, long Size)
{
}

/// <summary>
/// A computed folder and the folders beneath it.
/// </summary>
/// <param name="Name">The folder's own name.</param>
/// <param name="FullPath">The absolute path.</param>
/// <param name="IsDirectory">False for a single file, whose <see cref="Children"/> are empty.</param>
/// <param name="Size">Every byte that was read, this folder's and everything beneath it.</param>
/// <param name="FileCount">Every file in the subtree, whether or not it is listed in <see cref="Children"/>.</param>
/// <param name="FolderCount">Every subfolder in the subtree.</param>
/// <param name="SkippedCount">Inaccessible files and folders, these and below. Nonzero makes <see cref="Size"/> an undercount.</param>
/// <param name="Children">The direct children.</param>
/// <param name="IsEmptyTree">True when this folder holds no file of consequence beneath it, so deleting it loses nothing.</param>
/// <param name="EmptyFolderCount">The empty subfolders beneath it, itself included when <see cref="IsEmptyTree"/> holds.</param>
public sealed record FolderSize(
    string Name,
    string FullPath,
    bool IsDirectory,
    long Size,
    long FileCount,
    long FolderCount,
    long SkippedCount,
    IReadOnlyList<FolderSize> Children,
    bool IsEmptyTree = false,
    int EmptyFolderCount = 0)
{
    /// <summary>
    /// The empty folders sitting <em>inside</em> this one, excluding this one.
    /// </summary>
    public int EmptySubfolderCount =>
        this.EmptyFolderCount - (this.IsEmptyTree ? 1 : 0);

    /// <summary>
    /// Whether <see cref="Size"/> is exact rather than an undercount.
    /// </summary>
    public bool IsComplete =>
        this.SkippedCount == 0;
}

/// <summary>
/// Works out how much of a disk a tree is using.
/// </summary>
public static class FolderSizeCalculator
{
    /// <summary>
    /// Progress fires when the running file total reaches a multiple of this, so a walk of 499
    /// files never reports at all.
    /// </summary>
    private const int ProgressEveryFiles = 500;

    /// <summary>
    /// Computes the size of <paramref name="path"/> on a background thread.
    /// </summary>
    /// <param name="path">The folder, or a single file.</param>
    /// <param name="childDepth">How many levels of <see cref="FolderSize.Children"/> to keep: 0 for this folder alone, 1 for its children, and so on.</param>
    /// <param name="progress">Receives a snapshot every <see cref="ProgressEveryFiles"/> files. May be null.</param>
    /// <param name="folderCompleted">Receives every folder once its subtree is known, children before their parent. May be null.</param>
    /// <param name="ct">Checked between folders, so a long walk stops promptly.</param>
    /// <param name="isKept">Whether the folder at a path is one the user asked to keep. Such a folder is neither empty nor worth the machine emptying. May be null.</param>
    /// <returns>The tree, or <c>null</c> if the walk was cancelled.</returns>
    /// <exception cref="DirectoryNotFoundException"><paramref name="path"/> does not exist.</exception>
    public static Task<FolderSize?> CalculateAsync(
        string path,
        int childDepth,
        IProgress<FolderSizeProgress>? progress,
        Action<FolderSize>? folderCompleted,
        CancellationToken ct,
        Func<string, bool>? isKept = null) =>
        Task.Run(
            () =>
            {
                // The task is started with CancellationToken.None, so the walk always runs and a
                // cancellation surfaces as a null result rather than as a cancelled task.
                try
                {
                    return Calculate(path, childDepth, progress, ct, folderCompleted, isKept);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // Only a cancellation of ct itself ends up here; any other
                    // OperationCanceledException still propagates.
                    return null;
                }
            },
            CancellationToken.None);

    /// <summary>
    /// Walks a tree synchronously.
    /// </summary>
    internal static FolderSize Calculate(
        string path,
        int childDepth,
        IProgress<FolderSizeProgress>? progress,
        CancellationToken ct,
        Action<FolderSize>? folderCompleted = null,
        Func<string, bool>? isKept = null)
    {
        var root = new DirectoryInfo(path);
        if (!root.Exists)
        {
            throw new DirectoryNotFoundException(path);
        }

        // One Counter serves the whole recursion, so progress totals and callbacks cover the
        // entire tree, not a single folder.
        return Walk(root, childDepth, new Counter(progress, folderCompleted, isKept), ct);
    }

    private static FolderSize Walk(DirectoryInfo directory, int childDepth, Counter counter, CancellationToken ct)
    {
        // This is checked only on entering a folder, so a folder holding many files is read to the
        // end before cancellation takes effect.
        ct.ThrowIfCancellationRequested();

        var size = 0L;
        var files = 0L;
        var folders = 0L;
        var skipped = 0L;
        var weighty = false; // A file of consequence, or a link whose target goes unread, beneath this folder.
        var empties = 0;     // The empty subfolders beneath this one, itself included when it is empty.
        // Children are kept only while childDepth is positive. Deeper levels pass zero or negative
        // depths and get an empty list, but their sizes still roll up.
        var children = childDepth > 0 ? new List<FolderSize>() : null;

        List<FileSystemInfo> entries;

        try
        {
            // ToList forces the listing inside the try. IgnoreInaccessible = false makes an
            // unreadable folder throw here. AttributesToSkip = None counts hidden and system
            // entries, which the default options would skip.
            entries = directory
                .EnumerateFileSystemInfos(
                    "*",
                    new EnumerationOptions
                    {
                        IgnoreInaccessible = false,
                        AttributesToSkip = FileAttributes.None,
                        RecurseSubdirectories = false,
                    })
                .ToList();
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            // The folder itself cannot be listed, so nothing beneath it is known and neither is it weightless.
            return counter.Completed(
                new FolderSize(
                    NameOf(directory),
                    directory.FullName,
                    true,
                    0,
                    0,
                    0,
                    1,
                    Array.Empty<FolderSize>()));
        }

        foreach (var entry in entries)
        {
            if (entry is FileInfo file)
            {
                long length;

                try
                {
                    length = file.Length;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // Such a file is left out of skipped as well as size, so it does not stop the
                    // folder from counting as empty.
                    continue; // Something deleted it mid-scan. Not worth reporting.
                }

                size += length;
                files++;
                // Ignorable files still add to size and count, yet leave the folder eligible to be
                // swept.
                weighty |= !CleanupRules.IsIgnorableFile(file.Name);
                counter.Add(file.FullName, length);
                children?.Add(new FolderSize(file.Name, file.FullName, false, length, 1, 0, 0, Array.Empty<FolderSize>()));
                continue;
            }

            // Junctions are counted as folders, but they add no size, files or skips.
            folders++;

            if (entry.Attributes.HasFlag(FileAttributes.ReparsePoint))
            {
                // A junction or a mounted volume: its target is not walked. But its target may be anything,
                // so this folder cannot be swept as empty on the strength of it.
                weighty = true;
                continue;
            }

            var subtree = Walk((DirectoryInfo)entry, childDepth - 1, counter, ct);

            // A folder the user asked to keep, or a protected one, is neither empty nor worth the machine's time to empty.
            if (CleanupRules.IsProtected((DirectoryInfo)entry) || counter.IsKept(entry.FullName))
            {
                // folderCompleted has already received this subtree before the override. Zeroing
                // EmptyFolderCount also hides any empty folders inside a kept folder from every
                // ancestor's count.
                subtree = subtree with { IsEmptyTree = false, EmptyFolderCount = 0 };
            }

            // A kept or protected subfolder therefore makes its parent weighty, so no ancestor of
            // it is ever empty.
            weighty |= !subtree.IsEmptyTree;
            empties += subtree.EmptyFolderCount;

            size += subtree.Size;
            files += subtree.FileCount;
            folders += subtree.FolderCount;
            skipped += subtree.SkippedCount;

            children?.Add(subtree);
        }

        // Largest first. Files and folders are ranked together.
        children?.Sort((a, b) => b.Size.CompareTo(a.Size));

        // Incomplete means the walk missed something, so this folder is not known to hold nothing of
        // consequence and does not count as empty. A folder that cannot be listed cannot be swept, and
        // neither is a junction, whose target goes unread.
        var isEmptyTree = !weighty && skipped == 0;

        // For example, a folder whose only contents are two empty subfolders gets EmptyFolderCount
        // 3 and EmptySubfolderCount 2.
        return counter.Completed(
            new FolderSize(
                NameOf(directory),
                directory.FullName,
                true,
                size,
                files,
                folders,
                skipped,
                children ?? new List<FolderSize>(),
                isEmptyTree,
                empties + (isEmptyTree ? 1 : 0)));
    }

    // DirectoryInfo.Name is the last path component, which for a drive root is the empty string.
    private static string NameOf(DirectoryInfo directory) =>
        directory.Parent is null ? directory.FullName : directory.Name;

    private sealed class Counter(IProgress<FolderSizeProgress>? progress, Action<FolderSize>? folderCompleted, Func<string, bool>? isKept)
    {
        private long _files;
        private long _size;

        public bool IsKept(string path) =>
            isKept?.Invoke(path) == true;

        public FolderSize Completed(FolderSize folder)
        {
            folderCompleted?.Invoke(folder);
            return folder;
        }

        public void Add(string path, long length)
        {
            this._files++;
            this._size += length;

            // path is the file that reached the multiple, and the totals run across the whole
            // walk: 500, 1000, and so on.
            if (progress is not null && this._files % ProgressEveryFiles == 0)
            {
                progress.Report(new FolderSizeProgress(path, this._files, this._size));
            }
        }
    }
}
