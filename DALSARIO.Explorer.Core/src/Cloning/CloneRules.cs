using DALSARIO.Explorer.Core.Storage;

namespace DALSARIO.Explorer.Core.Cloning;

/// <summary>
/// The pure decisions behind cloning, separated from the engine and the UI so the rules that
/// protect the user's data are testable without touching a disk. The engine enforces these; it
/// never asks what kind of disk it was handed.
/// </summary>
public static class CloneRules
{
    /// <summary>FAT32's hard per-file ceiling is 4 GiB - 1 byte. 4 GiB flat is a tempting round
    /// number that fails at byte 4,294,967,296, in the middle of a multi-gigabyte image.</summary>
    public const long Fat32SegmentSize = 4_293_918_720; // 4 GiB − 1 MiB, clear of the ceiling

    /// <summary>The default segment size for stores that can hold one file the size of the disk.</summary>
    public const long TwoGiB = 2L << 30;

    /// <summary>
    /// The safety gate, and the one rule never offered to the user. Cloning over the system disk
    /// destroys the running OS: the write lands on every live volume at once, and the next process
    /// to write a page of the DLL cache operates on torn bytes.
    /// </summary>
    public static CloneBlock CheckClone(DiskInfo source, DiskInfo target)
    {
        // Checked first, so cloning a system disk onto itself reports SameDisk, not TargetSystem.
        if (source.Number == target.Number) return CloneBlock.SameDisk;
        // Either flag alone blocks. A disk can hold the boot partition without the Windows volume.
        if (target.IsSystem || target.IsBoot) return CloneBlock.TargetSystem;
        // Checked before the size comparison, so a disk reporting no size is reported as empty,
        // not too small.
        if (target.Size <= 0) return CloneBlock.TargetEmpty;
        // One logical sector size governs both sides: torn reads are aligned to it and the bad-
        // sector map counts in it. Not offered as an override: a 1024-byte read of a 512-addressed
        // device is an IOCTL the driver rejects whole, and reading source[N/2] as target[N] is a
        // copy that completes with half the volume displaced.
        if (source.LogicalSectorSize != target.LogicalSectorSize) return CloneBlock.SectorSizeDiffers;
        // An equal size is allowed. A larger target keeps its extra space beyond the copied bytes.
        if (target.Size < source.Size) return CloneBlock.TargetTooSmall;
        return CloneBlock.None;
    }

    /// <summary>Whether the source needs a read-only snapshot to copy consistently: true for the
    /// disk Windows is running from.</summary>
    public static bool NeedsSnapshot(DiskInfo source) => source.IsSystem || source.IsBoot;

    /// <summary>The mounted NTFS volumes on a disk — the only ones a snapshot can cover.</summary>
    public static IEnumerable<PartitionInfo> SnapshotPartitions(DiskInfo source) =>
        source.Partitions.Where(p => p.VolumePath != null && p.FileSystem.Equals("NTFS", StringComparison.OrdinalIgnoreCase));

    /// <summary>Whether a disk can be taken off-line for an exclusive write: never the disk Windows is running on.</summary>
    public static bool CanTakeOffline(DiskInfo disk) => !disk.IsSystem && !disk.IsBoot;

    /// <summary>The "-FVE-FS-" OEM signature a BitLocker volume's boot sector carries. Cloning one
    /// writes an opaque blob that no analysis understands and that only the source's recovery key
    /// decrypts.</summary>
    public static bool IsBitLocker(ReadOnlySpan<byte> bootSector) =>
        bootSector.Length >= 11 && bootSector.Slice(3, 8).SequenceEqual("-FVE-FS-"u8);

    /// <summary>
    /// Whether <paramref name="path"/> lands on the given disk. Used so an image saved to the drive
    /// being cloned never becomes the clone's own input: it outgrows the target, and reading it
    /// while writing the disk it lives on is reading the clone's output as its source.
    /// </summary>
    public static bool IsOnDisk(string path, DiskInfo disk)
    {
        // GetFullPath resolves a relative path against the current directory first, so "image.bin"
        // is judged by the drive it will actually land on.
        var root = Path.GetPathRoot(Path.GetFullPath(path));
        // Only drive-letter roots such as "C:\" can match. A UNC root like "\\server\share" is
        // treated as not on the disk.
        if (root is not { Length: >= 2 } || root[1] != ':') return false;
        var letter = char.ToUpperInvariant(root[0]);
        // Partitions without a drive letter never match.
        return disk.Partitions.Any(p => p.DriveLetter is char l && l == letter);
    }
}
