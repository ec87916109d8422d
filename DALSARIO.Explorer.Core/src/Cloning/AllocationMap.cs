using DALSARIO.Explorer.Core.Hex;
using DALSARIO.Explorer.Core.Recovery.Ntfs;

namespace DALSARIO.Explorer.Core.Cloning;

/// <summary>One span of the source device, relative to its start.</summary>
/// <param name="Offset">Byte offset from the start of the device.</param>
/// <param name="Length">Span length in bytes.</param>
public readonly record struct ByteRange(long Offset, long Length)
{
    /// <summary>Byte just past the span's end.</summary>
    public long End => Offset + Length;
}

/// <summary>Per-partition account of what the map decided.</summary>
/// <param name="Offset">Partition offset on the source device.</param>
/// <param name="Size">Partition size.</param>
/// <param name="UsedOnly">True when the bitmap was readable (the win); false for raw copy.</param>
/// <param name="CopyBytes">Bytes this partition contributes to the copy plan.</param>
public sealed record PartitionPlan(long Offset, long Size, bool UsedOnly, long CopyBytes);

/// <summary>
/// What needs reading from the source to reproduce it. Ranges are merged and
/// sector-aligned: an unaligned read of a direct device fails, and a copy plan
/// that cannot be executed is worthless.
/// </summary>
public sealed record CopyPlan(
    IReadOnlyList<ByteRange> Ranges, long DiskLength, IReadOnlyList<PartitionPlan> Partitions)
{
    /// <summary>Copy everything: no table, nothing understandable, or user opt-out.</summary>
    public static CopyPlan Full(long diskLength)
        => new([new ByteRange(0, diskLength)], diskLength, []);

    /// <summary>Bytes the plan asks for.</summary>
    public long TotalBytes => Ranges.Sum(r => r.Length);
}

/// <summary>
/// Builds the copy plan. Partitions whose allocation cannot be read are copied
/// whole, so the feature fails toward correctness, not toward saving bytes.
/// </summary>
public static class AllocationMap
{
    public const long MiB = 1 << 20;

    /// <summary>Gaps between partitions up to this long are copied; longer ones are skipped.</summary>
    public const long SmallGap = 16 * MiB;

    /// <summary>Ranges closer than this merge into one read.</summary>
    public const long MergeGap = 1 * MiB;

    /// <summary>
    /// Builds the plan. Each partition is opened as a slice and, if it reads as
    /// NTFS, its own cluster bitmap decides which clusters are copied.
    /// </summary>
    public static CopyPlan Build(IByteSource disk, IReadOnlyList<(long Offset, long Size)> partitions,
        CancellationToken ct = default)
    {
        var diskLength = disk.Length;
        var ranges = new List<ByteRange>();
        var parts = new List<PartitionPlan>();
        // Zero-size entries and those starting past the disk end are dropped. The loop below
        // depends on ascending offsets.
        var inside = partitions.Where(p => p.Size > 0 && p.Offset < diskLength)
            .OrderBy(p => p.Offset).ToList();

        if (inside.Count == 0)
        {   // no partition table at all: the whole disk is treated as one volume
            parts.Add(AddPartition(disk, 0, diskLength, ranges, ct));
            return new CopyPlan(Normalize(ranges, Math.Max(1, disk.SectorSize), diskLength), diskLength, parts);
        }

        ranges.Add(new ByteRange(0, inside[0].Offset));   // MBR, gap to first partition
        long coveredEnd = inside[0].Offset;

        foreach (var p in inside)
        {
            var offset = p.Offset;
            // The size is clamped to the disk end: a 200 MiB partition at 900 MiB on a 1000 MiB
            // disk yields 100 MiB.
            var size = Math.Min(p.Size, diskLength - offset);
            ct.ThrowIfCancellationRequested();
            // Gaps longer than SmallGap are skipped, apart from the final MiB added next.
            if (offset > coveredEnd && offset - coveredEnd <= SmallGap)
                ranges.Add(new ByteRange(coveredEnd, offset - coveredEnd));
            // The MiB just before each partition
            var tail = Math.Min(MiB, offset);
            // This range is copied even when the gap before it is skipped. A partition at 512 KiB
            // gets the 512 KiB from 0.
            ranges.Add(new ByteRange(offset - tail, tail));
            parts.Add(AddPartition(disk, offset, size, ranges, ct));
            // Max keeps coveredEnd from moving back when a partition ends inside an earlier one.
            coveredEnd = Math.Max(coveredEnd, offset + p.Size);
        }
        if (coveredEnd < diskLength && diskLength - coveredEnd <= SmallGap)
            ranges.Add(new ByteRange(coveredEnd, diskLength - coveredEnd));
        // The disk's final MiB is always included. A disk under 1 MiB is copied from 0 in full.
        ranges.Add(new ByteRange(Math.Max(0, diskLength - MiB), Math.Min(MiB, diskLength)));

        return new CopyPlan(Normalize(ranges, Math.Max(1, disk.SectorSize), diskLength), diskLength, parts);
    }

    /// <summary>Sorted, merged, clipped — no overlaps, everything inside <paramref name="length"/>.</summary>
    public static IReadOnlyList<ByteRange> Normalize(IEnumerable<ByteRange> ranges, int sectorSize,
        long length)
    {
        var outRanges = new List<ByteRange>();
        // Empty ranges are dropped. Sorting by offset is what lets each range merge only with the
        // last output range.
        foreach (var r in ranges.Where(r => r.Length > 0).OrderBy(r => r.Offset))
        {
            var offset = Math.Max(0L, r.Offset / sectorSize * sectorSize);
            // The start rounds down, the end rounds up, and then the end is clipped to length.
            // With 512-byte sectors, 1000..1500 becomes 512..1536.
            var end = Math.Min(length, ((r.End + sectorSize - 1) / sectorSize) * sectorSize);
            if (end <= offset) continue;
            // Ranges within MergeGap are joined, so up to 1 MiB of unrequested bytes between them
            // is read too.
            if (outRanges.Count > 0 && offset <= outRanges[^1].End + MergeGap)
            {
                var last = outRanges[^1];
                // Max is needed because a later-starting range may end before the current merged
                // end.
                outRanges[^1] = new ByteRange(last.Offset, Math.Max(last.End, end) - last.Offset);
            }
            else outRanges.Add(new ByteRange(offset, end - offset));
        }
        return outRanges;
    }

    /// <summary>One partition: its own used runs if it reads as NTFS, else all of it.</summary>
    private static PartitionPlan AddPartition(IByteSource disk, long offset, long size,
        List<ByteRange> ranges, CancellationToken ct)
    {
        var volume = TryOpenNtfs(new SliceByteSource(disk, offset, size));
        var bitmap = volume?.ClusterBitmap;
        if (bitmap is null)
        {
            ranges.Add(new ByteRange(offset, size));     // raw copy — the honest fallback
            return new PartitionPlan(offset, size, false, size);
        }
        var cluster = volume!.Boot.ClusterSize;
        // The count is limited by the slice so that no run reaches past the partition end.
        var clusters = Math.Min(volume.ClusterCount, size / cluster);
        long copy = 0;
        foreach (var run in UsedRuns(bitmap, clusters, ct))
        {
            // Cluster runs become byte ranges: with 4096-byte clusters, run (10, 3) is 12288 bytes
            // at offset + 40960.
            ranges.Add(new ByteRange(offset + run.Offset * cluster, run.Count * cluster));
            copy += run.Count * cluster;
        }
        // Bytes past the last whole cluster are copied as they are. 1,000,000 bytes at 4096 per
        // cluster leaves 576.
        var slack = size - clusters * cluster;            // backup boot sectors, volume end
        if (slack > 0) { ranges.Add(new ByteRange(offset + clusters * cluster, slack)); copy += slack; }
        return new PartitionPlan(offset, size, true, copy);
    }

    /// <summary>
    /// Opening MUST fail gracefully: a partition whose boot signature lies — or a
    /// slice carved to the table's possibly-bogus size — is raw-copied whole,
    /// never a copy-aborting throw.
    /// </summary>
    private static NtfsVolume? TryOpenNtfs(IByteSource slice)
    {
        // Only these exception types lead to a raw copy. Any other exception still propagates.
        try { return NtfsVolume.TryOpen(slice); }
        catch (Exception ex) when (ex is IOException or ArgumentException or IndexOutOfRangeException)
        { return null; }
    }

    /// <summary>Maximal runs of set bits, as cluster index + count. Bitmap-order, bounded by <paramref name="clusters"/>.</summary>
    internal static IEnumerable<(long Offset, long Count)> UsedRuns(byte[] bitmap, long clusters,
        CancellationToken ct)
    {
        const int PollEveryClusters = 1 << 20;
        long runStart = -1;
        for (long c = 0; c < clusters;)
        {
            var at = c / 8;
            if (at >= bitmap.Length) { if (runStart >= 0) break; runStart = c; break; }
            // A whole byte of uniform bits moves eight clusters at once — NTFS
            // bitmaps are long uniform runs, so this is the hot path.
            if (c % 8 == 0 && c + 8 <= clusters && (bitmap[at] == 0 || bitmap[at] == 0xFF))
            {
                var full = bitmap[at] == 0xFF;
                if (full && runStart < 0) runStart = c;
                if (!full && runStart >= 0) { yield return (runStart, c - runStart); runStart = -1; }
                c += 8;
                // Cancellation is polled once per 2^20 clusters rather than on every byte.
                if ((c & (PollEveryClusters - 1)) == 0) ct.ThrowIfCancellationRequested();
                continue;
            }
            // Bits run least significant first: cluster 10 is bit 2 of byte 1.
            bool bit = (bitmap[at] & (1 << (int)(c % 8))) != 0;
            if (bit && runStart < 0) runStart = c;
            if (!bit && runStart >= 0) { yield return (runStart, c - runStart); runStart = -1; }
            c++;
        }
        // A run still open at the end is closed at the cluster limit.
        if (runStart >= 0) yield return (runStart, clusters - runStart);
    }
}

/// <summary>A span of the device no pass could read cleanly.</summary>
/// <param name="Offset">Byte offset from the start of the device.</param>
/// <param name="Length">Span length in bytes.</param>
/// <param name="Partition">Containing partition, or null for disk-level metadata.</param>
/// <param name="Files">Files the span reaches, best effort.</param>
public sealed record BadSpot(long Offset, long Length, int? Partition, IReadOnlyList<string> Files);
