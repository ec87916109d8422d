/*
 * Deletes the chosen duplicate files and reports what was removed, the bytes freed and why the
 * rest were skipped. The async method runs the synchronous one on a worker thread. Files are
 * processed group by group. A group's deletions go ahead only if at least one of its files outside
 * the request is still on disk unchanged.
 */
using System.Security.Cryptography;

namespace DALSARIO.Explorer.Core.Duplicates;

public sealed record DeleteFailure(string Path, DeleteFailureReason Reason,
                                   string? Message = null);

public sealed record DeleteResult(IReadOnlyList<string> Deleted, long FreedBytes,
                                  IReadOnlyList<DeleteFailure> Failures);

public static class DuplicateDeleter
{
    public static Task<DeleteResult> DeletePermanentlyAsync(
        IReadOnlyList<(DuplicateGroup, DuplicateFile)> files, IProgress<(int Done, int Total)>? progress,
        CancellationToken ct) => Task.Run(()=> DeletePermanently(files, progress, ct), ct);

    public static DeleteResult DeletePermanently(
        IReadOnlyList<(DuplicateGroup Group, DuplicateFile File)> files, IProgress<(int Done, int Total)>? progress,
        CancellationToken ct)
    {
        var deleted  = new List<string>();
        var failures = new List<DeleteFailure>();
        long freed   = 0;
        int n        = 0;

        // Paths match ignoring case, so a copy listed with different casing still counts as being
        // deleted.
        var doomed = files.Select(f => f.Item2.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach(var group in files.GroupBy(f => f.Item1))
        {
            // Computed once per group, before any deletion. If it is false, every requested file
            // of the group is refused as LastCopy.
            bool anySurvives = group.Key.Files.Any(f => !doomed.Contains(f.Path)
                                                        && Unchanged(f, group.Key.Length));

            foreach((_, var file) in group)
            {
                ct.ThrowIfCancellationRequested();
                // Reports the count before this file, so the first report is 0 and the closing
                // report after the loop is Total.
                progress?.Report((n++, files.Count));

                if(!File.Exists(file.Path))
                {
                    failures.Add(new DeleteFailure(file.Path, DeleteFailureReason.Missing));
                    continue;
                }

                if(!Unchanged(file, group.Key.Length))
                {
                    failures.Add(new DeleteFailure(file.Path, DeleteFailureReason.Changed));
                    continue;
                }

                if(!anySurvives)
                {
                    failures.Add(new DeleteFailure(file.Path, DeleteFailureReason.LastCopy));
                    continue;
                }

                try
                {
                    // Read-only is cleared first because File.Delete throws
                    // UnauthorizedAccessException on read-only files.
                    var attrs = File.GetAttributes(file.Path);
                    if((attrs & FileAttributes.ReadOnly) != 0)
                        File.SetAttributes(file.Path, attrs & ~FileAttributes.ReadOnly);

                    File.Delete(file.Path);
                    deleted.Add(file.Path);
                    // Every file in a group has the group's Length, so that is the space regained
                    // per deletion.
                    freed += group.Key.Length;
                }
                catch(Exception ex) when(ex is IOException or UnauthorizedAccessException)
                {
                    failures.Add(new DeleteFailure(file.Path, DeleteFailureReason.Failed, ex.Message));
                }
            }
        }

        progress?.Report((files.Count, files.Count));
        return new DeleteResult(deleted, freed, failures);
    }

    /// <summary>
    /// True only if the file exists, has the expected length and has a write time within 2 seconds
    /// of the recorded one, so 1.5 s apart passes. I/O or access errors count as changed.
    /// </summary>
    internal static bool Unchanged(DuplicateFile file, long length)
    {
        try
        {
            var current = new FileInfo(file.Path);
            return current.Exists
                   && current.Length == length
                   && Math.Abs((current.LastWriteTimeUtc - file.ModifiedAt.UtcDateTime).TotalSeconds) < 2;
        }
        catch(Exception ex) when(ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
