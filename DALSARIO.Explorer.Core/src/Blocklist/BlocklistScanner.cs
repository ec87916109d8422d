namespace DALSARIO.Explorer.Core.Blocklist;

/// <summary>Scanner-Fortschritt.</summary>
public sealed record BlocklistScanProgress(string CurrentFolder, long FileCount, int MatchCount);

/// <summary>
/// Durchsucht die angegebenen Ordner nach Dateien, die auf der Sperrliste
/// stehen.
///
/// Verglichen wird zuerst die Dateigröße; nur Dateien mit einer gesperrten
/// Größe werden gehasht und mit der Sperrliste abgeglichen.
/// </summary>
public static class BlocklistScanner
{
    /// <summary>
    /// The token also goes to Task.Run, so an already-cancelled token cancels the task before the
    /// scan starts.
    /// </summary>
    public static Task<IReadOnlyList<BlockedMatch>> ScanAsync(
        IReadOnlyList<string> roots, BlocklistStore store,
        IProgress<BlocklistScanProgress>? progress, CancellationToken ct) =>
        Task.Run(() => Scan(roots, store, progress, ct), ct);

    private static readonly string[] SkippedFolders = ["System Volume Information"];

    /// <summary>
    /// Reparse points are skipped so links cannot cause loops or repeated scanning.
    /// </summary>
    private static bool IsSkipped(DirectoryInfo directory) =>
        directory.Attributes.HasFlag(FileAttributes.ReparsePoint) ||
        directory.Name.StartsWith('$') ||
        SkippedFolders.Contains(directory.Name, StringComparer.OrdinalIgnoreCase);

    private static async Task<IReadOnlyList<BlockedMatch>> Scan(
        IReadOnlyList<string> roots, BlocklistStore store,
        IProgress<BlocklistScanProgress>? progress, CancellationToken ct)
    {
        var lengths = store.Lengths;
        var matches = new List<BlockedMatch>();
        // With no blocked lengths nothing can match, so no folder is walked.
        if (lengths.Count == 0) return matches;

        long files = 0;
        // None overrides the default, which skips hidden and system files, so those are scanned
        // too.
        var options = new EnumerationOptions
        {
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.None,
            RecurseSubdirectories = false
        };

        // A folder inside another root is walked with it; scanning it again would list its files twice.
        roots = [.. roots.Where(r => !roots.Any(o => r.Length > o.Length && r.StartsWith(
            Path.EndsInDirectorySeparator(o) ? o : o + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))];
        // Auf dem Stapel statt rekursiv: Drive-Abzüge können beliebig tief sein.
        var pending = new Stack<string>(roots.Reverse());
        // Roots were pushed in reverse, so the first root is scanned first.
        while (pending.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            string folder = pending.Pop();
            progress?.Report(new BlocklistScanProgress(folder, files, matches.Count));

            IEnumerable<FileSystemInfo> entries;
            try { entries = new DirectoryInfo(folder).EnumerateFileSystemInfos("*", options).ToList(); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { continue; }

            foreach (var entry in entries)
            {
                if (entry is DirectoryInfo sub)
                {
                    if (!IsSkipped(sub)) pending.Push(sub.FullName);
                    continue;
                }
                files++;
                var file = (FileInfo)entry;

                // Größenvergleich zuerst: nur Dateien mit einer gesperrten
                // Größe werden gehasht.
                long length;
                try { length = file.Length; }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { continue; }
                if (!lengths.Contains(length)) continue;

                try
                {
                    // A size match alone is not enough: Find must also match the hash.
                    string sha = await FileHasher.ComputeAsync(file.FullName, ct);
                    var blocked = store.Find(sha, length);
                    if (blocked is not null)
                        matches.Add(new BlockedMatch(file.FullName, length, blocked));
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            }
        }

        // The empty folder name marks the final report with the totals.
        progress?.Report(new BlocklistScanProgress("", files, matches.Count));
        return matches;
    }
}
