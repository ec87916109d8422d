using DALSARIO.Explorer.Core.Cloning;
using DALSARIO.Explorer.Core.Storage;

namespace DALSARIO.Explorer.Core.Wipe;

/// <summary>
/// Wipe safety: a system or boot drive gives <see cref="WipeBlock.System"/>, a drive without size gives <see cref="WipeBlock.Empty"/>,
/// a busy path on the drive gives <see cref="WipeBlock.InUse"/>.
/// </summary>
public static class WipeRules
{
    /// <summary>
    /// System or boot drive → <see cref="WipeBlock.System"/>, zero size → <see cref="WipeBlock.Empty"/>, a busy path on the drive →
    /// <see cref="WipeBlock.InUse"/>, otherwise <see cref="WipeBlock.None"/>.
    /// </summary>
    public static WipeBlock Check(DiskInfo disk, IEnumerable<string> busyPaths)
    {
        // System and boot are checked before size, so a system drive that reports zero size is
        // still blocked as System, not Empty.
        if (disk.IsSystem || disk.IsBoot)
        {
            return WipeBlock.System;
        }

        if (disk.Size <= 0)
        {
            return WipeBlock.Empty;
        }

        // Null or empty busy paths are skipped; one busy path on the drive is enough to give
        // InUse.
        return busyPaths.Any(p => !string.IsNullOrEmpty(p) && CloneRulesIsOnDisk(p, disk))
            ? WipeBlock.InUse
            : WipeBlock.None;
    }

    /// <summary>
    /// Wipe label: the word followed by the date as yyyy-MM-dd.
    /// </summary>
    public static string MarkLabel(DateTimeOffset at, string word)
        => $"{word} {at:yyyy-MM-dd}";

    /// <summary>True if the path lies on the disk; an invalid path counts as not on the disk.</summary>
    private static bool CloneRulesIsOnDisk(string path, DiskInfo disk)
    {
        // Only these three path exceptions count as not on the disk; any other exception reaches
        // the caller.
        try
        {
            return CloneRules.IsOnDisk(path, disk);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }
}
