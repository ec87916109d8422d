using DALSARIO.Explorer.Core.Hex;
using DALSARIO.Explorer.Core.Recovery.Ntfs;

namespace DALSARIO.Explorer.Core.Cloning;

/// <summary>
/// Translates a copy's bad ranges into what the user should do about them — the NTFS files that
/// live in them. A bad sector in free space matters less than one under <c>NTUSER.DAT</c>, and a
/// page of "Bad sector at 0x3f7a0000000" tells nobody anything; "Documents\Letter.docx" does.
///
/// One bounded lookup per partition resolves every range in it at once, never the whole
/// volume: the locator is for a handful of errors on a report screen, not a browser.
/// </summary>
public static class BadSpotLocator
{
    /// <summary>How many clusters to map per partition. A copy with 10k bad sectors is already a
    /// lost cause; resolving files for all of them would cost minutes for nothing the user reads.</summary>
    public const int MaxClusters = 4096;

    /// <summary>
    /// Resolve each bad range to the files overlapping it. <paramref name="disk"/> holds the
    /// partition layout; a range outside every partition, or in clusters no file claims, gets no
    /// file names.
    /// </summary>
    public static IReadOnlyList<BadSpot> Locate(
        IByteSource disk, IReadOnlyList<(int Number, long Offset, long Length)> partitions,
        IReadOnlyList<BadRange> bad, CancellationToken ct)
    {
        var spots = new List<BadSpot>();
        // The nullable cast makes "no partition" a null key. Without it FirstOrDefault would
        // return (0, 0, 0), which looks like a real partition numbered 0.
        foreach (var group in bad.GroupBy(b =>
            partitions.Cast<(int, long, long)?>().FirstOrDefault(p =>
                b.Offset >= p!.Value.Item2 && b.Offset < p.Value.Item2 + p.Value.Item3)))
        {
            // Ranges outside every partition are still reported, with no partition number and no
            // files, so none drop out of the report.
            if (group.Key is not { } partition) { spots.AddRange(group.Select(b => new BadSpot(b.Offset, b.Length, null, []))); continue; }
            var volume = TryOpen(new SliceByteSource(disk, partition.Item2, partition.Item3));
            IReadOnlyDictionary<long, string> files = new Dictionary<long, string>();
            // When the slice does not open as NTFS, files stays empty and every range gets an
            // empty file list.
            var cluster = volume?.Boot.ClusterSize ?? 1;
            if (volume != null)
            {
                // Distinct clusters, capped: a badly damaged MFT can have thousands of bad ranges,
                // and each cluster costs a lookup.
                var clusters = group.SelectMany(b => Clusters(b, partition.Item2, cluster))
                    .Distinct().Take(MaxClusters).ToList();
                // A read failure during the lookup keeps the empty map, so the ranges are still
                // listed, only without names.
                try { files = volume.FilesAt(clusters, ct); }
                catch (IOException) { }
            }
            // Each range walks all of its own clusters, including any cut off by the cap. Those
            // clusters, and clusters no file claims, give null, which OfType drops.
            spots.AddRange(group.Select(b => new BadSpot(b.Offset, b.Length, partition.Item1,
                Clusters(b, partition.Item2, cluster).Select(c => files.GetValueOrDefault(c)!).OfType<string>().Distinct().ToList())));
        }
        // Grouping orders ranges by partition, so sorting by offset restores disk order.
        return spots.OrderBy(s => s.Offset).ToList();
    }

    private static IEnumerable<long> Clusters(BadRange bad, long partitionOffset, long clusterSize)
    {
        // Both ends are inclusive, counted from the partition start. Example: partition at
        // 1,048,576, cluster size 4096, range at 1,056,768 of length 512 gives 8192/4096 = 2 and
        // 8703/4096 = 2, so just cluster 2.
        var first = (bad.Offset - partitionOffset) / clusterSize;
        var last = (bad.Offset + bad.Length - 1 - partitionOffset) / clusterSize;
        for (var c = first; c <= last; c++) yield return c;
    }

    private static NtfsVolume? TryOpen(IByteSource slice)
    {
        // A malformed boot sector surfaces as one of these exceptions and is treated as "not NTFS"
        // instead of failing the whole report.
        try { return NtfsVolume.TryOpen(slice); }
        catch (Exception ex) when (ex is IOException or ArgumentException or IndexOutOfRangeException) { return null; }
    }
}
