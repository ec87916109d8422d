/*
 * Builds a list of cleanup targets for a CleanupArea, collects the files those targets match, and
 * then either measures or deletes them. Targets turns the CleanupPaths into targets, each with a
 * folder or single file, a pattern, a recursion flag and a minimum age. Files walks the targets in
 * order, keeps files old enough for their target and yields each path once. Measure only sums
 * those files, while Clean deletes a snapshot of them and then removes empty subfolders under
 * recursive targets. Folders and files that are reparse points are not followed when listing
 * profiles, files or subfolders.
 */
using System.Runtime.InteropServices;

namespace DALSARIO.Explorer.Core.Cleanup;

/// <summary>
/// Frees up disk space by deleting well-known disposable files: temporary
/// files, caches, crash dumps and old logs.
/// </summary>
public static class PcCleaner
{
    /// <summary>
    /// False for the recycle bin and the component store, which have no branch in Targets and so
    /// get an empty target list from its default case.
    /// </summary>
    public static bool UsesFiles(CleanupArea area) =>
        area is not (CleanupArea.RecycleBin or CleanupArea.ComponentStore);

    /// <summary>
    /// What each category is allowed to remove.
    /// </summary>
    public static IReadOnlyList<CleanupTarget> Targets(CleanupArea area, CleanupPaths paths)
    {
        string windows = paths.Windows;
        // One local app-data folder per profile, e.g. C:\Users\a becomes C:\Users\a\AppData\Local;
        // every per-user target below is repeated for each of them.
        var locals = paths.Profiles.Select(p => Path.Combine(p, "AppData", "Local")).ToList();
        // MinAge is compared with the last write time in Files. With TimeSpan.Zero, only files
        // whose write time lies after nowUtc are kept. With Day, anything written in the last 24
        // hours survives.
        return area switch
        {
            CleanupArea.UserTemp => locals.Select(l => new CleanupTarget(
                Path.Combine(l, "Temp"), "*", Recursive: true, Day)).ToList(),

            CleanupArea.WindowsTemp => new()
            {
                new CleanupTarget(Path.Combine(windows, "Temp"), "*", Recursive: true, Day)
            },

            CleanupArea.Thumbnails => locals.SelectMany(l => new[]
            {
                new CleanupTarget(Path.Combine(l, "Microsoft", "Windows", "Explorer"),
                    "thumbcache_*.db", Recursive: false, TimeSpan.Zero),
                new CleanupTarget(Path.Combine(l, "Microsoft", "Windows", "Explorer"),
                    "iconcache_*.db", Recursive: false, TimeSpan.Zero)
            }).ToList(),

            CleanupArea.CrashDumps => new List<CleanupTarget>
            {
                new(Path.Combine(windows, "Minidump"), "*.dmp", Recursive: false, TimeSpan.Zero),
                new(Path.Combine(windows, "MEMORY.DMP"), "*", Recursive: false, TimeSpan.Zero, SingleFile: true),
                new(Path.Combine(windows, "LiveKernelReports"), "*.dmp", Recursive: true, TimeSpan.Zero),
                new(Path.Combine(paths.ProgramData, "Microsoft", "Windows", "WER", "ReportArchive"),
                    "*", Recursive: true, TimeSpan.Zero),
                new(Path.Combine(paths.ProgramData, "Microsoft", "Windows", "WER", "ReportQueue"),
                    "*", Recursive: true, TimeSpan.Zero)
            }.Concat(locals.SelectMany(l => new[]
            {
                new CleanupTarget(Path.Combine(l, "CrashDumps"), "*.dmp", Recursive: false, TimeSpan.Zero),
                new CleanupTarget(Path.Combine(l, "Microsoft", "Windows", "WER", "ReportArchive"),
                    "*", Recursive: true, TimeSpan.Zero),
                new CleanupTarget(Path.Combine(l, "Microsoft", "Windows", "WER", "ReportQueue"),
                    "*", Recursive: true, TimeSpan.Zero)
            })).ToList(),

            CleanupArea.UpdateDownloads => new List<CleanupTarget>
            {
                new(Path.Combine(windows, "SoftwareDistribution", "Download"), "*",
                    Recursive: true, TimeSpan.Zero)
            },

            CleanupArea.DeliveryOptimization => new List<CleanupTarget>
            {
                new(Path.Combine(windows, "ServiceProfiles", "NetworkService", "AppData", "Local",
                    "Microsoft", "Windows", "DeliveryOptimization", "Cache"), "*",
                    Recursive: true, TimeSpan.Zero)
            },

            CleanupArea.BrowserCache => locals.SelectMany(BrowserTargets).ToList(),

            CleanupArea.Logs => new List<CleanupTarget>
            {
                new(Path.Combine(windows, "Logs", "CBS"), "*", Recursive: false, Week),
                new(Path.Combine(windows, "Logs", "DISM"), "*", Recursive: false, Week),
                new(Path.Combine(windows, "Logs", "WindowsUpdate"), "*.etl", Recursive: false, Week),
                new(Path.Combine(windows, "Panther"), "*", Recursive: true, Week),
                new(Path.Combine(windows, "SoftwareDistribution", "DataStore", "Logs"),
                    "*", Recursive: false, Week)
            },

            _ => []
        };
    }

    private static readonly TimeSpan Day = TimeSpan.FromDays(1);
    private static readonly TimeSpan Week = TimeSpan.FromDays(7);

    /// <summary>
    /// The last entry is the nested Service Worker\CacheStorage folder, combined so it uses the
    /// platform separator.
    /// </summary>
    private static readonly string[] ChromiumCaches =
        ["Cache", "Code Cache", "GPUCache", Path.Combine("Service Worker", "CacheStorage")];

    /// <summary>
    /// Each subfolder of a browser's User Data folder is treated as a profile. A profile without a
    /// given cache folder just yields a target whose folder does not exist, which TargetFiles turns
    /// into no files.
    /// </summary>
    private static IEnumerable<CleanupTarget> BrowserTargets(string local)
    {
        // One entry per profile and cache: a fresh profile simply has nothing to delete.
        foreach (string userData in new[]
        {
            Path.Combine(local, "Microsoft", "Edge", "User Data"),
            Path.Combine(local, "Google", "Chrome", "User Data")
        })
        foreach (string profile in SafeDirectories(userData))
        foreach (string cache in ChromiumCaches)
            yield return new CleanupTarget(Path.Combine(profile, cache),
                "*", Recursive: true, TimeSpan.Zero);

        // For Firefox, only the cache2 folder inside each profile is a target.
        foreach (string profile in SafeDirectories(
            Path.Combine(local, "Mozilla", "Firefox", "Profiles")))
            yield return new CleanupTarget(Path.Combine(profile, "cache2"),
                "*", Recursive: true, TimeSpan.Zero);
    }

    private static IEnumerable<string> SafeDirectories(string folder)
    {
        try
        {
            // The list is built inside the try, so errors raised while enumerating are caught
            // here; a missing folder and a failed listing both give no profiles, and linked
            // subfolders are left out.
            return Directory.Exists(folder)
                ? new DirectoryInfo(folder).EnumerateDirectories()
                    .Where(d => !d.Attributes.HasFlag(FileAttributes.ReparsePoint))
                    .Select(d => d.FullName)
                    .ToList()
                : [];
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    /// <summary>Everything the cleanup would remove.</summary>
    public static CleanupResult Measure(CleanupArea area, CleanupPaths paths, DateTime nowUtc,
        CancellationToken ct)
    {
        long bytes = 0;
        int count = 0;
        // Nothing is deleted here, so the failure count in the result is always 0.
        foreach (var file in Files(Targets(area, paths), nowUtc, ct))
        {
            bytes += file.Length;
            count++;
        }
        return new CleanupResult(area, bytes, count, 0);
    }

    public static CleanupResult Clean(CleanupArea area, CleanupPaths paths, DateTime nowUtc,
        IProgress<long>? progress, CancellationToken ct)
    {
        long freed = 0;
        int removed = 0, failed = 0;
        var targets = Targets(area, paths);
        // The whole list is gathered before the first delete, so a cancellation or failure during
        // the listing leaves every file in place.
        foreach (var file in Files(targets, nowUtc, ct).ToList())
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // The size is read first so freed counts only files that were actually deleted; if
                // reading it throws, the file counts as failed.
                long size = file.Length;
                // On Windows, deleting a read-only file throws UnauthorizedAccessException, so the
                // flag is cleared first.
                if (file.Attributes.HasFlag(FileAttributes.ReadOnly))
                    file.Attributes &= ~FileAttributes.ReadOnly;
                file.Delete();
                freed += size;
                removed++;
                // Reports the running total of freed bytes, not the size of this one file.
                progress?.Report(freed);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                failed++; // in use or protected
            }
        }
        // Only subfolders are pruned; the target folder itself stays, and single-file targets have
        // no folder to prune.
        foreach (var target in targets.Where(t => t.Recursive && !t.SingleFile))
            RemoveEmptySubfolders(target.Path, ct);
        return new CleanupResult(area, freed, removed, failed);
    }

    private static IEnumerable<FileInfo> Files(IReadOnlyList<CleanupTarget> targets,
        DateTime nowUtc, CancellationToken ct)
    {
        // Paths are compared without regard to case, as on Windows. The age check comes before
        // Add, so a file too young for one target is not marked as seen and can still be yielded
        // by a later target with a smaller MinAge.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var target in targets)
            foreach (var file in TargetFiles(target))
            {
                ct.ThrowIfCancellationRequested();
                // Files younger than the target's minimum age are kept.
                if (nowUtc - file.LastWriteTimeUtc < target.MinAge) continue;
                if (seen.Add(file.FullName)) yield return file; // a file may match two targets
            }
    }

    private static IEnumerable<FileInfo> TargetFiles(CleanupTarget target)
    {
        // For a single-file target, Path names the file itself and Pattern is not used.
        if (target.SingleFile)
        {
            var file = new FileInfo(target.Path);
            return file.Exists && !file.Attributes.HasFlag(FileAttributes.ReparsePoint)
                ? [file] : [];
        }
        var folder = new DirectoryInfo(target.Path);
        // A missing target folder, or one that is itself a reparse point, yields nothing.
        if (!folder.Exists || folder.Attributes.HasFlag(FileAttributes.ReparsePoint))
            return [];
        // Skipping reparse points leaves out linked files and keeps recursion out of linked
        // subfolders. MatchType.Win32 applies Win32 wildcard rules to patterns such as
        // thumbcache_*.db.
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = target.Recursive,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.ReparsePoint,
            MatchType = MatchType.Win32
        };
        // ToList runs the enumeration inside the try, so access errors surface here rather than
        // later inside Files.
        try { return folder.EnumerateFiles(target.Pattern, options).ToList(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return []; }
    }

    /// <summary>Folders are removed once emptied, deepest first; folders that
    /// cannot be removed are left as they are.</summary>
    private static void RemoveEmptySubfolders(string folder, CancellationToken ct)
    {
        List<DirectoryInfo> subfolders;
        try
        {
            if (!Directory.Exists(folder)) return;
            subfolders = new DirectoryInfo(folder).EnumerateDirectories("*",
                new EnumerationOptions
                {
                    RecurseSubdirectories = true,
                    IgnoreInaccessible = true,
                    AttributesToSkip = FileAttributes.ReparsePoint
                }).ToList();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return;
        }
        // A child path is always longer than its parent, so children come first. For example,
        // A\B\C is removed before A\B, which then is empty and is removed in the same pass.
        foreach (var dir in subfolders.OrderByDescending(d => d.FullName.Length))
        {
            ct.ThrowIfCancellationRequested();
            // Delete without recursion refuses a non-empty folder. The check beforehand means
            // folders that still hold files are passed over, and any remaining error is swallowed.
            try { if (!dir.EnumerateFileSystemInfos().Any()) dir.Delete(); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }
}
