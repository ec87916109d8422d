using System.IO;
using System.Security.Cryptography;

namespace DALSARIO.Explorer.Core.Transfer;

/// <summary>
/// Reads a foreign drive into a list of <see cref="TransferEntry"/>. Straight enumeration:
/// <c>RecurseSubdirectories</c> is left off so a folder the calling OS is not allowed to open
/// comes back as one failed <c>MoveNext()</c> instead of aborting the whole walk.
/// </summary>
public static class TransferScanner
{
    public static TransferScan Scan(string root, IProgress<TransferProgress>? progress, CancellationToken ct)
    {
        root = Path.GetFullPath(root);
        var layout = TransferRules.DetectLayout(root);
        var wholeDrive = layout == SourceLayout.WindowsInstall
                         || string.Equals(Path.GetPathRoot(root), root, StringComparison.OrdinalIgnoreCase);

        // For a drive root like "E:\" (length 3), relative paths start at index 3. For "E:\Fotos"
        // (length 8), they start at 9 so the separator is dropped.
        int skipLength = root.EndsWith('\\') ? root.Length : root.Length + 1;

        var entries = new List<TransferEntry>();
        var denied = new List<string>();
        long bytes = 0;

        // IgnoreInaccessible is false so a closed folder throws and lands in the denied list
        // instead of vanishing silently. AttributesToSkip None keeps hidden and system files,
        // which are skipped by default.
        var options = new EnumerationOptions
        {
            IgnoreInaccessible = false,
            AttributesToSkip = FileAttributes.None,
            RecurseSubdirectories = false,
            ReturnSpecialDirectories = false
        };

        var pending = new Stack<DirectoryInfo>();
        pending.Push(new DirectoryInfo(root));
        while (pending.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            var dir = pending.Pop();

            List<FileSystemInfo> children;
            try
            {
                // ToList runs the whole enumeration inside the try, so an error partway through is
                // caught here and not in the loop below.
                children = dir.EnumerateFileSystemInfos("*", options).ToList();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                denied.Add(dir.FullName);
                continue;
            }

            foreach (var child in children)
            {
                if (child is DirectoryInfo sub)
                {
                    // A junction points at a second place and a reparse loop would not end.
                    if ((sub.Attributes & FileAttributes.ReparsePoint) == 0)
                        pending.Push(sub);
                    continue;
                }
                // Linked files are skipped for the same reason as linked folders.
                if (child is not FileInfo file || (file.Attributes & FileAttributes.ReparsePoint) != 0)
                    continue;

                var relative = file.FullName[skipLength..];
                // Length and the date read lazily; one unreadable file must not sink the scan.
                long length;
                DateTime stamp;
                try { (length, stamp) = (file.Length, file.LastWriteTimeUtc); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }

                entries.Add(new TransferEntry(file.FullName, relative, length, stamp,
                    TransferRules.Classify(relative, length, wholeDrive)));
                bytes += length;

                // Reports every 2000 files, which keeps progress cheap on large drives.
                if (entries.Count % 2000 == 0)
                    progress?.Report(new TransferProgress(TransferPhase.Listing, entries.Count, bytes, 0, 0, dir.FullName));
            }
        }

        progress?.Report(new TransferProgress(TransferPhase.Listing, entries.Count, bytes, 0, 0, ""));
        return new TransferScan(root, layout, entries, denied);
    }

    /// <summary>
    /// Rules on every copyable file: does the target already have it, or does another file of this
    /// stick carry the same content. Files the rules decided to skip are left alone.
    /// </summary>
    public static void MarkDuplicates(TransferScan scan, string? targetRoot, IProgress<TransferProgress>? progress,
        CancellationToken ct)
    {
        // Empty files are left out because any two would hash equal. Files already ruled Skip are
        // never touched or reset.
        var copyable = scan.Entries
            .Where(e => TransferRules.DecisionOf(e.OriginalReason) != TransferDecision.Skip && e.Length > 0).ToList();
        foreach (var entry in copyable)
        {
            // Resetting first lets a second run against another target start from the rules'
            // verdicts alone.
            entry.Reason = entry.OriginalReason;
            entry.DuplicateOf = null;
        }

        // Which files on the target could be one of those duplicates, grouped by size.
        var targetBySize = new Dictionary<long, List<string>>();
        // A target inside the scanned folder is ignored, or every file would match itself there.
        if (targetRoot is not null && Directory.Exists(targetRoot) && !IsInside(targetRoot, scan.Root))
        {
            // Only target files whose size equals some copyable file can match, so others are
            // never opened.
            var sizes = copyable.Select(e => e.Length).ToHashSet();
            foreach (var file in TargetFiles(targetRoot, ct))
                if (sizes.Contains(file.Length) && !IsInside(file.FullName, scan.Root))
                {
                    if (!targetBySize.TryGetValue(file.Length, out var paths))
                        targetBySize[file.Length] = paths = new List<string>();
                    paths.Add(file.FullName);
                }
        }

        // A size held by one stick file and no target file cannot be a duplicate, so it is never
        // read.
        var groups = copyable
            .GroupBy(c => c.Length)
            .Where(g => g.Count() > 1 || targetBySize.ContainsKey(g.Key))
            .ToList();
        long totalFiles = groups.Sum(g => g.Count());
        // Three files of 10 MB each add 30 MB to the total.
        long totalBytes = groups.Sum(g => g.First().Length * g.Count());
        long doneFiles = 0, doneBytes = 0;

        foreach (var group in groups)
        {
            ct.ThrowIfCancellationRequested();

            foreach (var same in SameContent(group.Select(e => (e.Path, (TransferEntry?)e))
                                                 .Concat(targetBySize.GetValueOrDefault(group.Key, []).Select(p => (p, (TransferEntry?)null)))
                                                 .ToList(), group.Key, ct))
            {
                var others = same.Where(f => f.Item2 is not null).Select(f => f.Item2!).ToList();
                // A set made only of target files changes nothing on the stick.
                if (others.Count == 0) continue;

                // Once the target already holds it, this stick's copies are noise whatever they are named.
                var holder = same.FirstOrDefault(f => f.Item2 is null).Item1;
                if (holder is not null)
                {
                    foreach (var dup in others)
                    {
                        dup.Reason = TransferReason.AlreadyAtTarget;
                        dup.DuplicateOf = holder;
                    }
                    continue;
                }

                // A single stick file with no match on the target is unique.
                if (others.Count < 2) continue;
                // One stick's own files: keep the one whose way of getting here looks most like a copy.
                var best = others.OrderBy(Penalty).ThenBy(e => e.ModifiedUtc).ThenBy(e => e.RelativePath.Length)
                                 .ThenBy(e => e.RelativePath, StringComparer.OrdinalIgnoreCase).First();
                foreach (var dup in others.Where(e => e != best))
                {
                    dup.Reason = TransferReason.Duplicate;
                    dup.DuplicateOf = best.Path;
                }
            }

            doneFiles += group.Count();
            doneBytes += group.Key * group.Count();
            progress?.Report(new TransferProgress(TransferPhase.Comparing, doneFiles, doneBytes,
                totalFiles, totalBytes, group.First().Path));
        }
    }

    /// <remarks>
    /// A name ending in <c> (1)</c> means a second file was saved next to one of the same name.
    /// <c>kopie</c> and <c>copy</c> mean somebody made this copy on purpose, which is a reason to
    /// keep the original rather than the copy: the original is what the owner named.
    /// </remarks>
    private static int Penalty(TransferEntry entry)
    {
        // The leading backslash lets a top-level folder match "\download". Lowercasing lets the
        // ordinal checks ignore case.
        var lowerPath = ("\\" + entry.RelativePath).ToLowerInvariant();
        int score = 0;
        // Each marker found anywhere in the path adds 2, outweighing a name suffix. "Download\bild
        // (1).jpg" scores 2 + 1 = 3.
        foreach (var folder in new[] { "\\download", "whatsapp", "telegram", "\\sent\\", "backup",
                                       "sicherung", "kopie", "\\copy", "temp", "papierkorb", "\\alt\\", "\\old\\" })
            if (lowerPath.Contains(folder, StringComparison.Ordinal)) score += 2;

        var name = Path.GetFileNameWithoutExtension(lowerPath);
        if (name.EndsWith(')') && name.Contains(" (", StringComparison.Ordinal)) score++;
        if (name.Contains(" - kopie", StringComparison.Ordinal) || name.Contains(" - copy", StringComparison.Ordinal)) score++;
        return score;
    }

    /// <summary>
    /// What can be told apart cheaply first: the first 64 KiB decide almost every pair, a pair
    /// that still matches is read in full. A file shorter than that is settled by the first read.
    /// </summary>
    private static IEnumerable<List<(string Path, TransferEntry? Entry)>> SameContent(
        List<(string Path, TransferEntry? Entry)> files, long length, CancellationToken ct)
    {
        const int HeadBytes = 64 * 1024;
        // Unreadable files get a null hash and are dropped, so they never count as duplicates.
        foreach (var head in Split(files, f => Hash(f.Path, HeadBytes, ct)))
        {
            if (head.Count < 2) continue;
            // At or below 64 KiB, the first read covered the whole file.
            if (length <= HeadBytes) { yield return head; continue; }
            foreach (var full in Split(head, f => Hash(f.Path, long.MaxValue, ct)))
                if (full.Count >= 2) yield return full;
        }
    }

    private static IEnumerable<List<T>> Split<T>(List<T> items, Func<T, string?> key)
    {
        var groups = new Dictionary<string, List<T>>(StringComparer.Ordinal);
        foreach (var item in items)
        {
            var k = key(item);
            // A null key drops the item from every group.
            if (k is null) continue;
            if (!groups.TryGetValue(k, out var list)) groups[k] = list = new();
            list.Add(item);
        }
        return groups.Values;
    }

    /// <summary>SHA-256 of the first <paramref name="count"/> bytes, or <c>null</c> if unreadable.</summary>
    internal static string? Hash(string path, long count, CancellationToken ct)
    {
        try
        {
            // Sharing read, write and delete lets files still open elsewhere be read.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete, 1 << 20, FileOptions.SequentialScan);
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var buffer = new byte[1 << 20];
            long remaining = count;
            while (remaining > 0)
            {
                ct.ThrowIfCancellationRequested();
                int wanted = (int)Math.Min(buffer.Length, remaining);
                int read = stream.Read(buffer, 0, wanted);
                // A file shorter than count ends the loop early. long.MaxValue therefore means the
                // whole file.
                if (read <= 0) break;
                hash.AppendData(buffer, 0, read);
                remaining -= read;
            }
            return Convert.ToHexString(hash.GetHashAndReset());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>Every file below the target, junctions and unreadable folders left out.</summary>
    private static IEnumerable<FileInfo> TargetFiles(string root, CancellationToken ct)
    {
        // Unlike the scan, unreadable target folders are skipped silently and links are never
        // followed.
        var options = new EnumerationOptions
        {
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.ReparsePoint,
            RecurseSubdirectories = true
        };
        foreach (var file in new DirectoryInfo(root).EnumerateFiles("*", options))
        {
            ct.ThrowIfCancellationRequested();
            yield return file;
        }
    }

    public static bool IsInside(string path, string folder)
    {
        // The trailing backslash keeps "D:\Fotos2" from counting as inside "D:\Fotos". A path
        // equal to the folder counts as inside.
        var normalized = Path.GetFullPath(path).TrimEnd('\\') + '\\';
        var folderSlash = Path.GetFullPath(folder).TrimEnd('\\') + '\\';
        return normalized.StartsWith(folderSlash, StringComparison.OrdinalIgnoreCase);
    }
}
