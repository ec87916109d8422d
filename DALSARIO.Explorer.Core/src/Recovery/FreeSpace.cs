/*
 * Works out which byte ranges of a disk or partition hold no allocated data. ForDisk takes
 * partitions in offset order, counts the gaps between them as unpartitioned free space, and passes
 * each clipped partition slice to ForPartition. ForPartition tries the NTFS cluster bitmap first,
 * then a FAT32 table turned into the same bitmap form, and otherwise treats the whole partition as
 * free. FromBitmap turns cluster bits into absolute byte ranges, and Merge joins ranges that
 * overlap or lie within MergeGap of each other.
 */
using DALSARIO.Explorer.Core.Hex; using DALSARIO.Explorer.Core.Recovery.Ntfs;
using System.Buffers.Binary;
namespace DALSARIO.Explorer.Core.Recovery;
/// <summary>
/// End is exclusive: ScanRange(100, 50) covers bytes 100 to 149, and End is 150.
/// </summary>
public sealed record ScanRange(long Start, long Length) { public long End => Start + Length; }
public sealed record FreeSpaceResult(IReadOnlyList<ScanRange> Ranges, long Total, long Free,
    IReadOnlyList<(string Part, FreeSpaceSource Source, long Free)> Parts);
public static class FreeSpace
{
    /// Free ranges separated by no more than this gap are merged into a single range.
    public const long MergeGap = 256 * 1024;

    /// Free = bitmap bit 0. Returned ranges are absolute on the source the bitmap was read from.
    public static List<ScanRange> FromBitmap(ReadOnlySpan<byte> bitmap, long clusterCount, int clusterSize, long baseOffset)
    {
        var ranges = new List<ScanRange>();
        // -1 means no free run is open.
        long runStart = -1;
        for (long c = 0; c < clusterCount; c++)
        {
            int byteIdx = (int)(c >> 3);
            // Fast path, taken only at a byte boundary when all eight clusters are inside both the
            // bitmap and clusterCount. With the loop's own increment, c += 7 skips the whole byte.
            if ((c & 7) == 0 && byteIdx < bitmap.Length && c + 8 <= clusterCount)
            {
                byte b = bitmap[byteIdx];
                if (b == 0xFF) { if (runStart >= 0) Add(ranges, baseOffset, runStart, c, clusterSize); runStart = -1; c += 7; continue; }
                if (b == 0x00) { if (runStart < 0) runStart = c; c += 7; continue; }
            }
            // Bits are read least significant first, so cluster 9 is bit 1 of byte 1. Clusters
            // past the end of the bitmap count as used.
            bool used = byteIdx >= bitmap.Length || (bitmap[byteIdx] & (1 << (int)(c & 7))) != 0;
            if (!used && runStart < 0) runStart = c;
            if (used && runStart >= 0) { Add(ranges, baseOffset, runStart, c, clusterSize); runStart = -1; }
        }
        // Closes a run that reaches the last cluster.
        if (runStart >= 0) Add(ranges, baseOffset, runStart, clusterCount, clusterSize);
        return Merge(ranges, MergeGap);
    }

    /// <summary>
    /// Example: baseOffset 1000, from 2, to 5 and clusterSize 4096 give Start 9192 and Length
    /// 12288.
    /// </summary>
    static void Add(List<ScanRange> ranges, long baseOffset, long from, long to, int clusterSize)
        => ranges.Add(new ScanRange(baseOffset + from * clusterSize, (to - from) * clusterSize));

    /// Null → no $Bitmap.
    public static List<ScanRange>? Ntfs(NtfsVolume volume, long baseOffset)
        => volume.ClusterBitmap is { } bm ? FromBitmap(bm, volume.ClusterCount, volume.Boot.ClusterSize, baseOffset) : null;

    /// Null → no usable FAT table.
    public static List<ScanRange>? Fat32(IByteSource partition, long baseOffset)
    {
        var bs = new byte[Math.Max(512, partition.SectorSize)];
        // Bytes 82 to 89 of the boot sector hold the FAT32 type label. A short read or another
        // label means no FAT32 result.
        if (partition.Read(0, bs) < 512 || !bs.AsSpan(82, 8).SequenceEqual("FAT32   "u8)) return null;
        int bps = BinaryPrimitives.ReadUInt16LittleEndian(bs.AsSpan(11));
        int spc = bs[13];
        int reserved = BinaryPrimitives.ReadUInt16LittleEndian(bs.AsSpan(14));
        int fats = bs[16];
        long fatSize = BinaryPrimitives.ReadUInt32LittleEndian(bs.AsSpan(36));
        long totalSec = BinaryPrimitives.ReadUInt32LittleEndian(bs.AsSpan(32));
        if (bps is not (512 or 1024 or 2048 or 4096) || spc == 0 || fats == 0 || fatSize == 0 || totalSec == 0) return null;
        // Example: 32 reserved sectors and 2 FATs of 1000 sectors at 512 bytes give (32 + 2000) *
        // 512 = 1,040,384.
        long dataStart = (reserved + fats * fatSize) * bps;
        int clusterSize = bps * spc;
        long clusterCount = (totalSec * bps - dataStart) / clusterSize;
        if (clusterCount < 0) return null;
        // 32-bit FAT entries; 512 MB cap on the table read (128M clusters — far past any real need).
        long fatBytes = Math.Min(fatSize * bps, (clusterCount + 2) * 4);
        if (fatBytes > 512 * 1024 * 1024) return null;
        // Rounds up to whole sectors: 1000 bytes with 512-byte sectors becomes 1024.
        var fat = new byte[(int)((fatBytes + partition.SectorSize - 1) / Math.Max(1, partition.SectorSize) * Math.Max(1, partition.SectorSize))];
        // Keeps reading until the buffer is full. A read that returns nothing gives null.
        for (int got = 0; got < fat.Length;) { int r = partition.Read((long)reserved * bps + got, fat.AsSpan(got)); if (r <= 0) return null; got += r; }
        var bitmap = new byte[(clusterCount + 7) / 8];
        for (long c = 0; c < clusterCount; c++)
        {
            long o = (c + 2) * 4;
            // Only the low 28 bits are the entry. Any nonzero entry counts as used, and entries
            // past fatBytes are also marked used.
            uint e = o + 4 <= fatBytes ? BinaryPrimitives.ReadUInt32LittleEndian(fat.AsSpan((int)o)) & 0x0FFFFFFF : 0xFFFFFFFF;
            if (e != 0) bitmap[c >> 3] |= (byte)(1 << (int)(c & 7));
        }
        // The bitmap's cluster 0 is FAT cluster 2, the first byte of the data area, so the base is
        // shifted by dataStart.
        return FromBitmap(bitmap, clusterCount, clusterSize, baseOffset + dataStart);
    }

    /// NTFS → FAT32 → assume fully free. The caller records `source` as its confidence label.
    public static (List<ScanRange> Ranges, FreeSpaceSource Source) ForPartition(IByteSource partition, long baseOffset)
    {
        // An NTFS volume without a bitmap falls through to the FAT32 attempt.
        if (NtfsVolume.TryOpen(partition) is { } ntfs && Ntfs(ntfs, baseOffset) is { } r1) return (r1, FreeSpaceSource.Known);
        if (Fat32(partition, baseOffset) is { } r2) return (r2, FreeSpaceSource.Known);
        return ([new ScanRange(baseOffset, partition.Length)], FreeSpaceSource.Unknown);
    }

    /// `partitions` is any list with [Offset, Offset+Length) on `disk`.
    public static FreeSpaceResult ForDisk(IByteSource disk, IEnumerable<(string Part, long Offset, long Length)> partitions, CancellationToken ct)
    {
        var ranges = new List<ScanRange>();
        var parts = new List<(string, FreeSpaceSource, long)>();
        long cursor = 0, freeTotal = 0;
        foreach (var (name, off, len) in partitions.Where(p => p.Length > 0).OrderBy(p => p.Offset))
        {
            ct.ThrowIfCancellationRequested();
            // When partitions overlap, cursor is already past off, so no gap is added.
            long gapEnd = Math.Min(off, disk.Length);
            if (gapEnd > cursor) { ranges.Add(new(cursor, gapEnd - cursor)); freeTotal += gapEnd - cursor; cursor = gapEnd; }
            long end = Math.Min(disk.Length, off + len);
            if (end <= off) continue;
            // Passing off as the base makes the partition's ranges absolute on the disk.
            var (r, src) = ForPartition(new SliceByteSource(disk, off, end - off), off);
            ranges.AddRange(r);
            // This per-partition total is taken before the final merge, so merged gaps are not
            // included.
            parts.Add((name, src, r.Sum(x => x.Length)));
            cursor = Math.Max(cursor, end);
        }
        if (cursor < disk.Length) { ranges.Add(new(cursor, disk.Length - cursor)); freeTotal += disk.Length - cursor; }
        if (freeTotal > 0) parts.Insert(0, ("", FreeSpaceSource.Unpartitioned, freeTotal));
        var merged = Merge(ranges, MergeGap);
        return new FreeSpaceResult(merged, disk.Length, merged.Sum(r => r.Length), parts);
    }

    public static List<ScanRange> Merge(IEnumerable<ScanRange> ranges, long gap)
    {
        var outList = new List<ScanRange>();
        foreach (var r in ranges.Where(r => r.Length > 0).OrderBy(r => r.Start))
        {
            // Joins overlapping or nearby ranges: (0,100) and (200,50) become (0,250). The merged
            // range can therefore cover used bytes up to the gap size.
            if (outList.Count > 0 && r.Start - outList[^1].End <= gap)
            { var p = outList[^1]; outList[^1] = new ScanRange(p.Start, Math.Max(p.End, r.End) - p.Start); }
            else outList.Add(r);
        }
        return outList;
    }
}
