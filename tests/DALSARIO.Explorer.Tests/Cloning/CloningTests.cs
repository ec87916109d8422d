using System.Buffers.Binary;
using DALSARIO.Explorer.Core.Cloning;
using DALSARIO.Explorer.Core.Storage;

namespace DALSARIO.Explorer.Tests.Cloning;

public class CloningTests
{
    private const int MiB = 1024 * 1024;

    private static byte[] Pattern(int length)
    {
        var data = new byte[length];
        // The fixed seed 7 gives the same bytes in every run.
        new Random(7).NextBytes(data);
        return data;
    }

    [Fact]
    public void AllocationMapCopiesAForeignPartitionWhole()
    {
        var disk = new MemoryByteSource(Pattern(40 * MiB));

        // Random content shows no known file system, so the partition (38 MiB at 1 MiB) is copied
        // whole. The bytes outside it are copied too, so the total equals the full 40 MiB disk.
        var plan = AllocationMap.Build(disk, [(MiB, 38L * MiB)]);

        Assert.False(Assert.Single(plan.Partitions).UsedOnly);
        Assert.Equal(disk.Length, plan.TotalBytes);
    }

    [Fact]
    public void AllocationMapCopiesOnlyTheUsedClustersOfAnNtfsPartition()
    {
        using var folder = new TempFolder();
        var volume = NtfsImage.Create(folder, 32);
        var data = new byte[34 * MiB];
        // The volume sits at 1 MiB, matching the partition start passed to Build.
        volume.CopyTo(data, MiB);

        var plan = AllocationMap.Build(new MemoryByteSource(data), [(MiB, volume.Length)]);

        var partition = Assert.Single(plan.Partitions);
        Assert.True(partition.UsedOnly);
        // A fresh volume uses few clusters: at least one byte is copied, but no more than a
        // quarter of the volume.
        Assert.InRange(partition.CopyBytes, 1, volume.Length / 4);
        Assert.True(plan.TotalBytes < data.Length / 2);
    }

    [Fact]
    public async Task CopyReportsExactlyTheUnreadableSectorAndCompareFindsOneByte()
    {
        var source = new MemoryByteSource(Pattern(8 * MiB));
        // Sector 5000 starts at byte 5000 * 512 = 2,560,000.
        source.Failing.Add(5000);
        var target = new MemoryByteSource(new byte[8 * MiB]);
        ByteRange[] all = [new(0, source.Length)];

        var copy = await DiskCopier.CopyAsync(source, target, all, new CopyOptions(), null, CancellationToken.None);

        Assert.Equal([new BadRange(5000L * 512, 512)], copy.BadRanges);
        // The unreadable sector is left as zeros in the target.
        Assert.All(target.Data.AsSpan(5000 * 512, 512).ToArray(), b => Assert.Equal(0, b));
        // Zeroing the source sector and clearing the failure makes both sides equal, so the
        // flipped byte at 3 MiB + 17 = 3,145,745 is the only difference.
        source.Failing.Clear();
        source.Data.AsSpan(5000 * 512, 512).Clear();
        target.Data[3 * MiB + 17] ^= 0xFF;
        var check = await DiskCopier.CompareAsync(source, target, all, new CopyOptions(), null, CancellationToken.None);
        Assert.Equal(3L * MiB + 17, check.FirstDifference);
    }

    [Fact]
    public async Task ForensicImageInThreePartsHashesRecordAndReport()
    {
        using var folder = new TempFolder();
        var source = new MemoryByteSource(Pattern(5 * MiB));
        ByteRange[] all = [new(0, source.Length)];
        var path = Path.Combine(folder.Path, "beweis.img");

        IReadOnlyList<string> paths;
        CopyResult copy;
        // With 2 MiB parts, 5 MiB splits into 2 + 2 + 1 MiB, named .001 to .003 in place of .img.
        using (var image = ImageFile.Create(path, source.Length, 2 * MiB))
        {
            paths = image.Paths;
            copy = await DiskCopier.CopyAsync(source, image, all, new CopyOptions(Hash: true), null, CancellationToken.None);
        }
        Assert.Equal(["beweis.001", "beweis.002", "beweis.003"], paths.Select(Path.GetFileName));
        CopyResult check;
        using (var image = ImageFile.Open(paths))
            check = await DiskCopier.CopyAsync(image, null, [new(0, image.Length)], new CopyOptions(Hash: true), null, CancellationToken.None);
        Assert.NotNull(copy.Hashes);
        Assert.Equal(copy.Hashes, check.Hashes);

        var disk = new DiskInfo(3, "Testplatte", "USB", MediaKind.Hdd, PartitionStyle.Mbr, source.Length, false, false, false,
            DiskHealth.Healthy, [], 512, "SN1");
        var record = new ForensicRecord("DALSARIO.Explorer", "1.0", "PC", "Linux", new ForensicCase("A-1", "B-2", "Prüfer", "Test"),
            new ForensicSource(3, "Testplatte", "SN1", "USB", source.Length, 512, "Mbr", false),
            [.. paths.Select(p => Path.GetFileName(p))], 2 * MiB, DateTimeOffset.Now, DateTimeOffset.Now, copy.Hashes!,
            copy.BadRanges, check.Hashes);
        var back = ForensicRecord.FromJson(record.ToJson());
        // Comparing the JSON text of the round trip checks that every field survives it.
        Assert.Equal(record.ToJson(), back.ToJson());
        // Verified holds because the check hashes passed in equal the copy hashes.
        Assert.True(back.Verified);
        Assert.Contains(copy.Hashes!.Sha256, ForensicReportText.Build(record, disk));
    }

    [Theory]
    [InlineData(MiB)]
    [InlineData(8 * 512)] // less than the table spans: the old backup header lies inside the new entries
    public void GptBackupMovesToTheEndOfAGrownDisk(int growth)
    {
        // 4096 sectors of 512 bytes make a 2 MiB disk.
        const int sectors = 4096;
        var data = new byte[sectors * 512];
        // 128 entries of 128 bytes take 16 KiB, which is 32 sectors.
        var entries = new byte[128 * 128];
        // The non-zero fill makes a moved or lost entry table visible byte for byte.
        entries.AsSpan().Fill(0x5A);
        "data"u8.CopyTo(entries.AsSpan(0));
        // The first entry's starting LBA goes at offset 32 and its ending LBA at offset 40.
        BinaryPrimitives.WriteUInt64LittleEndian(entries.AsSpan(32), 2048);
        BinaryPrimitives.WriteUInt64LittleEndian(entries.AsSpan(40), 4000);
        // The primary header sits at LBA 1 with its entries at LBA 2.
        WriteGpt(data, 1, sectors - 1, 2, entries);
        // The backup header sits at LBA 4095 with its entries at 4095 - 32 = 4063, right before
        // it.
        WriteGpt(data, sectors - 1, 1, sectors - 33, entries);
        var grown = new byte[data.Length + growth];
        data.CopyTo(grown, 0);
        var disk = new MemoryByteSource(grown);

        Assert.True(GptLayout.MoveBackupToEnd(disk));

        // For MiB growth: 4096 + 2048 = 6144 sectors, so the last LBA is 6143 and the entries
        // belong at 6111.
        var last = grown.Length / 512 - 1;
        var backup = grown.AsSpan(last * 512, 512).ToArray();
        Assert.True(GptLayout.IsValidHeader(backup));
        Assert.Equal((ulong)last, BinaryPrimitives.ReadUInt64LittleEndian(backup.AsSpan(24)));
        // The entry table must end directly before the new backup header.
        Assert.Equal(entries, grown.AsSpan((last - 32) * 512, entries.Length).ToArray());
    }

    private static void WriteGpt(byte[] disk, long lba, long other, long entriesLba, byte[] entries)
    {
        var header = new byte[512];
        "EFI PART"u8.CopyTo(header);
        // Revision 1.0, followed by a header size of 92 bytes.
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(8), 0x00010000);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(12), 92);
        // Offset 24 holds this header's own LBA; offset 32 holds the other header's LBA.
        BinaryPrimitives.WriteUInt64LittleEndian(header.AsSpan(24), (ulong)lba);
        BinaryPrimitives.WriteUInt64LittleEndian(header.AsSpan(32), (ulong)other);
        BinaryPrimitives.WriteUInt64LittleEndian(header.AsSpan(40), 34);
        // Last usable LBA: for 4096 sectors this is 4062, one before the backup entries at 4063.
        BinaryPrimitives.WriteUInt64LittleEndian(header.AsSpan(48), (ulong)(disk.Length / 512 - 34));
        BinaryPrimitives.WriteUInt64LittleEndian(header.AsSpan(72), (ulong)entriesLba);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(80), 128);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(84), 128);
        // The entries CRC must be in place before Seal computes over the 92-byte header.
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(88), Crc32.Compute(entries));
        GptLayout.Seal(header, 92);
        header.CopyTo(disk, lba * 512);
        entries.CopyTo(disk, entriesLba * 512);
    }
}
