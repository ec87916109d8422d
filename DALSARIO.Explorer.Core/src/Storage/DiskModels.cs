using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using Microsoft.Win32.SafeHandles;

namespace DALSARIO.Explorer.Core.Storage;

/// <summary>Describes a physical disk, not just its volumes.</summary>
public sealed record DiskInfo(
    int Number,
    string FriendlyName,
    string BusType,
    MediaKind Media,
    PartitionStyle Style,
    long Size,
    bool IsSystem,
    bool IsBoot,
    bool IsOffline,
    DiskHealth Health,
    IReadOnlyList<PartitionInfo> Partitions,
    int LogicalSectorSize = 512,
    string SerialNumber = "")
{
    /// <summary>Space represented in <see cref="Size"/> but not covered by any partition entry.</summary>
    public long UnallocatedSize => Math.Max(0, Size - Partitions.Sum(p => p.Size));
}

/// <summary>Describes one entry in the disk's partition table.</summary>
public sealed record PartitionInfo(
    int Number,
    char? DriveLetter,
    long Offset,
    long Size,
    PartitionRole Role,
    bool IsBoot,
    bool IsHidden,
    string Label,
    string FileSystem,
    long? FreeSpace,
    string? VolumePath = null)
{
    /// <summary>Returns null for partitions without a mounted drive letter.</summary>
    public string? RootPath => DriveLetter is { } letter ? $"{letter}:\\" : null;
}

/// <summary>A contiguous run of unallocated space on the disk.</summary>
public sealed record FreeRegion(long Offset, long Size);

public static class DiskLayout
{
    /// <summary>1 MiB alignment boundary.</summary>
    public const long MiB = 1024 * 1024;

    /// <summary>Minimum useful unpartitioned span before the app will offer it as free space.</summary>
    public const long MinimumFreeSize = 16L * 1024 * 1024;

    /// <summary>Returns MiB-aligned free regions: from 1 MiB up to the first partition, gaps between partitions, and from the last partition to the disk end; GPT disks keep their final MiB reserved.</summary>
    public static IReadOnlyList<FreeRegion> FreeRegions(DiskInfo disk)
    {
        // Other partition styles and non-positive sizes yield no regions.
        if (disk.Style is not (PartitionStyle.Mbr or PartitionStyle.Gpt) || disk.Size <= 0)
            return [];

        // GPT keeps its backup header at the end of the disk; leave the last MiB alone.
        long end = disk.Size - (disk.Style == PartitionStyle.Gpt ? MiB : 0);
        var regions = new List<FreeRegion>();
        long cursor = MiB; // space before 1 MiB is never offered
        foreach (var p in disk.Partitions.OrderBy(p => p.Offset))
        {
            // If a partition starts before the cursor, the span is empty or negative, and Add
            // drops it.
            Add(regions, cursor, Math.Min(p.Offset, end));
            // Max keeps the cursor from moving backwards when partitions overlap or nest.
            cursor = Math.Max(cursor, p.Offset + p.Size);
        }
        Add(regions, cursor, end);
        return regions;
    }

    /// <summary>Free bytes immediately after <paramref name="partition"/> before the next allocation, or 0 if something else follows directly.</summary>
    public static long FreeAfter(DiskInfo disk, PartitionInfo partition)
    {
        long end = partition.Offset + partition.Size;
        // Regions start on a MiB boundary, so one that directly follows the partition starts less
        // than 1 MiB past its end. Regions come back in offset order, so this finds the nearest
        // one.
        var region = FreeRegions(disk).FirstOrDefault(r => r.Offset >= end && r.Offset - end < MiB);
        // The alignment padding counts as free here. For example, a partition ending at 100.5 MiB
        // followed by a region from 101 to 200 MiB gives 99.5 MiB.
        return region is null ? 0 : region.Offset + region.Size - end;
    }

    private static void Add(List<FreeRegion> regions, long from, long to)
    {
        long aligned = AlignUp(from), limit = AlignDown(to);
        // Alignment shrinks the span inward, and anything left under 16 MiB is skipped.
        if (limit - aligned >= MinimumFreeSize)
            regions.Add(new(aligned, limit - aligned));
    }

    private static long AlignUp(long value) => (value + MiB - 1) / MiB * MiB;
    private static long AlignDown(long value) => value / MiB * MiB;
}
