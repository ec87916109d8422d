/*
 * Walks the tree below a root depth-first and reports empty folders. Ignorable files do not count
 * as content, while protected or caller-kept folders do. Find lists the root's unprotected
 * subfolders and runs the recursive IsEmpty on each. IsEmpty returns whether a subtree is empty
 * and increments a shared counter for every empty folder. When a parent turns out to have content,
 * IsEmpty adds that parent's empty children to the shared topMost list. The root itself is never
 * reported.
 */
using System.IO;

namespace DALSARIO.Explorer.Core.Cleanup;

/// <summary>
/// TopMost holds only the highest folder of each empty subtree, while FolderCount counts every
/// empty folder inside those subtrees.
/// </summary>
public sealed record EmptyFolders(IReadOnlyList<string> TopMost, int FolderCount);

/// <summary>
/// Sucht unterhalb eines Stammordners leere Ordner. Gemeldet wird jeweils nur der oberste Ordner eines
/// leeren Teilbaums; gezählt werden alle leeren Ordner. Geschützte und behaltene Ordner gelten als Inhalt.
/// </summary>
public static class EmptyFolderFinder
{
    /// <summary>
    /// Runs the synchronous search on a pool thread with the same token.
    /// </summary>
    public static Task<EmptyFolders> FindAsync(string root, CancellationToken ct, Func<string, bool>? isKept = null)
        => Task.Run(() => Find(root, ct, isKept), ct);

    internal static EmptyFolders Find(string root, CancellationToken ct, Func<string, bool>? isKept = null)
    {
        // A null isKept keeps nothing, because the null-conditional call yields null, which is not
        // equal to true.
        Func<DirectoryInfo, bool> protectedOrKept = d =>
            CleanupRules.IsProtected(d) || isKept?.Invoke(d.FullName) == true;

        var topMost = new List<string>();
        var count = 0;
        // Empty direct subfolders of the root are added here, and deeper ones are added inside
        // IsEmpty by their non-empty parent. Example: root\A\B both empty, so IsEmpty(A) returns
        // true, count becomes 2, and only A is reported.
        foreach (var folder in Subfolders(new DirectoryInfo(root), protectedOrKept))
            if (IsEmpty(folder, topMost, ref count, protectedOrKept, ct))
                topMost.Add(folder.FullName);

        return new EmptyFolders(topMost, count);
    }

    /// <summary>
    /// Post-order recursion: children are judged first. A folder is empty only if it holds no
    /// counted file and every child is unprotected and empty.
    /// </summary>
    private static bool IsEmpty(DirectoryInfo folder, List<string> topMost, ref int count,
        Func<DirectoryInfo, bool> isProtected, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        List<FileSystemInfo> entries;
        try
        {
            // Hidden and system entries are included. An unreadable folder throws instead of being
            // skipped, and the catch then treats it as content.
            entries = [.. folder.EnumerateFileSystemInfos(@"*", new EnumerationOptions
            {
                AttributesToSkip = FileAttributes.None,
                IgnoreInaccessible = false,
            })];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false; // nicht prüfbar ⇒ behalten
        }

        // A folder holding only Thumbs.db or desktop.ini still counts as empty.
        var hasContent = entries.OfType<FileInfo>().Any(f => !CleanupRules.IsIgnorableFile(f.Name));
        var emptyChildren = new List<string>();
        foreach (var sub in entries.OfType<DirectoryInfo>())
        {
            if (isProtected(sub))
            {
                hasContent = true; // ein geschützter Unterordner hält den Vater
                continue;
            }

            if (IsEmpty(sub, topMost, ref count, isProtected, ct))
                emptyChildren.Add(sub.FullName);
            else
                hasContent = true;
        }

        // Empty children are collected only when this folder has content; otherwise the folder
        // itself or an ancestor is reported in their place.
        if (hasContent)
        {
            topMost.AddRange(emptyChildren);
            return false;
        }

        // The count includes every empty folder of the subtree, not only the top one.
        count++;
        return true;
    }

    /// <summary>
    /// Returns the root's direct subfolders minus protected or kept ones. Inaccessible entries are
    /// skipped, and an unreadable root yields an empty list, so nothing is found.
    /// </summary>
    private static IEnumerable<DirectoryInfo> Subfolders(DirectoryInfo folder, Func<DirectoryInfo, bool> isProtected)
    {
        try
        {
            return [.. folder.EnumerateDirectories("*", new EnumerationOptions
            {
                AttributesToSkip = FileAttributes.None,
                IgnoreInaccessible = true,
            }).Where(d => !isProtected(d))];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }
}
