namespace DALSARIO.Explorer.Core.Storage;

/// <summary>
/// Which work is coherent on a given volume - the rules that keep the
/// surface offering only enabled actions. Pure.
/// </summary>
public static class PartitionRules
{
    /// <summary>
    /// That is 34,359,738,368 bytes.
    /// </summary>
    public const long Fat32MaxSize = 32L * 1024 * 1024 * 1024; // 32 GiB limit of format.com

    public const int MaxLabelLength = 32;
    /// <summary>
    /// FAT-family labels are limited to 11 characters.
    /// </summary>
    public const int MaxFatLabelLength = 11;

    /// <summary>
    /// The operations coherent on this volume: drive-letter assignment,
    /// format and deletion only where the volume is not protected; labels
    /// on volumes with a file system outside the system roles; resize on
    /// NTFS/ReFS outside the system roles.
    /// </summary>
    public static IReadOnlyList<StorageTaskKind> Allowed(DiskInfo disk, PartitionInfo partition,
        string? windowsRoot)
    {
        // An offline disk offers no action at all.
        if (disk.IsOffline) return [];
        bool protectedVolume = IsProtected(partition, windowsRoot);
        bool hasFileSystem = partition.FileSystem.Length > 0;
        var actions = new List<StorageTaskKind>();
        if (!protectedVolume && !IsWindows(partition, windowsRoot))
        {
            actions.Add(StorageTaskKind.SetDriveLetter);
        }
        // A volume without a file system has no label to set.
        if (hasFileSystem && !IsSystemRole(partition))
        {
            actions.Add(StorageTaskKind.SetLabel);
        }
        // Resize excludes only the system roles, so the running Windows volume can still be
        // resized.
        if (!IsSystemRole(partition)
            && ResizableFileSystems.Contains(partition.FileSystem, StringComparer.OrdinalIgnoreCase))
        {
            actions.Add(StorageTaskKind.ResizePartition);
        }
        // The order of entries here is the order the actions are returned in.
        if (!protectedVolume)
        {
            actions.Add(StorageTaskKind.FormatVolume);
            actions.Add(StorageTaskKind.DeletePartition);
        }
        return actions;
    }

    /// <summary>Free manual partition creation from a clicked free block.</summary>
    public static bool CanCreate(DiskInfo disk, FreeRegion region) =>
        !disk.IsOffline && region.Size >= DiskLayout.MinimumFreeSize
        && (disk.Style == PartitionStyle.Gpt
            || (disk.Style == PartitionStyle.Mbr && disk.Partitions.Count < 4));

    /// <summary>Raw media can be initialized empty.</summary>
    public static bool CanInitialize(DiskInfo disk) =>
        !disk.IsOffline && disk.Style == PartitionStyle.Raw && disk.Partitions.Count == 0;

    /// <summary>
    /// True for volumes whose removal breaks the system: EFI, recovery and
    /// reserved roles, and the running Windows volume.
    /// </summary>
    public static bool IsProtected(PartitionInfo partition, string? windowsRoot) =>
        IsSystemRole(partition) || IsWindows(partition, windowsRoot);

    /// <summary>
    /// Reserved/EFI/recovery roles - never safe to offer drive-letter
    /// assignment, format, or deletion.
    /// </summary>
    private static bool IsSystemRole(PartitionInfo partition) => partition.Role is
        PartitionRole.EfiSystem or PartitionRole.Reserved or PartitionRole.Recovery;

    /// <summary>
    /// The running Windows volume: the boot flag, or the given Windows root
    /// path.
    /// </summary>
    private static bool IsWindows(PartitionInfo partition, string? windowsRoot) =>
        partition.IsBoot
        || (partition.RootPath is { } root && windowsRoot is not null
            && string.Equals(root, windowsRoot, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Format's validation before execution: the file system must be one
    /// offered, FAT32 is refused above 32 GiB, and the label must suit the
    /// file system.
    /// </summary>
    public static StorageError? CheckFormat(string? fileSystem, string? label, long size)
    {
        // A null file system returns no error and skips every check, the label check included.
        if (fileSystem is null) return null;
        if (!FormatFileSystems.Contains(fileSystem, StringComparer.OrdinalIgnoreCase))
        {
            return StorageError.InvalidInput;
        }
        // Exactly 32 GiB passes; one byte more is refused.
        if (string.Equals(fileSystem, "FAT32", StringComparison.OrdinalIgnoreCase)
            && size > Fat32MaxSize)
        {
            return StorageError.InvalidInput;
        }
        return CheckLabel(fileSystem, label);
    }

    /// <summary>Label length/charset alone, for the label and manual-create paths.</summary>
    public static StorageError? CheckLabel(string? fileSystem, string? label)
    {
        // A null or empty label always passes.
        if (string.IsNullOrEmpty(label)) return null;
        // Any name containing "FAT" takes the 11-character limit, so FAT32 and exFAT both do; a
        // null file system gets 32.
        int limit = fileSystem?.Contains("FAT", StringComparison.OrdinalIgnoreCase) == true
            ? MaxFatLabelLength : MaxLabelLength;
        return label.Length <= limit && label.IndexOfAny(['\\', '/', ':', '*', '?', '"', '<', '>', '|']) < 0
            ? null : StorageError.InvalidInput;
    }

    /// <summary>
    /// The file systems offered for format, compared case-insensitively.
    /// </summary>
    public static readonly string[] FormatFileSystems = ["NTFS", "exFAT", "FAT32"];
    private static readonly string[] ResizableFileSystems = ["NTFS", "ReFS"];
}
