/*
 * Runs the recovery code over in-memory disks. NtfsVolume finds and restores a deleted file,
 * FileCarver finds PNG and PDF by content, and PartitionFinder places a volume from either boot
 * sector. FreeSpace follows the NTFS bitmap, and DataRuns decodes a run list. MemoryByteSource
 * wraps the byte arrays, so edits to an image array show on the next open.
 */
using System.Buffers.Binary;
using System.Text;
using DALSARIO.Explorer.Core.Hex;
using DALSARIO.Explorer.Core.Recovery;
using DALSARIO.Explorer.Core.Recovery.Carving;
using DALSARIO.Explorer.Core.Recovery.Ntfs;

namespace DALSARIO.Explorer.Tests.Recovery;

public class RecoveryTests
{
    private const int MiB = 1024 * 1024;

    /// <summary>
    /// Seeded, so each test gets the same bytes on every run.
    /// </summary>
    private static byte[] Random(int length, int seed)
    {
        var data = new byte[length];
        new Random(seed).NextBytes(data);
        return data;
    }

    [Fact]
    public async Task DeletedFileIsFoundAndRecoveredByteForByte()
    {
        using var folder = new TempFolder();
        var photo = Random(20000, 1);
        var image = NtfsImage.Create(folder, 16, ("urlaub.jpg", photo), ("notiz.txt", "Hallo"u8.ToArray()));
        var volume = NtfsVolume.TryOpen(new MemoryByteSource(image))!;

        var all = await volume.FindDeletedAsync(null, CancellationToken.None, includeExisting: true);
        // includeExisting lists live files too, which gives the record numbers to edit.
        Assert.Equal(["notiz.txt", "urlaub.jpg"], all.Select(f => f.Name));

        // Clearing the in-use flag (record offset 0x16, bit 0) is what deleting does to the record.
        var record = all.Single(f => f.Name == "urlaub.jpg").RecordNumber;
        // The record's byte position is the MFT start (MftCluster × ClusterSize) plus record ×
        // BytesPerRecord.
        image[volume.Boot.MftCluster * volume.Boot.ClusterSize + record * volume.Boot.BytesPerRecord + 0x16] &= 0xFE;
        // A damaged deleted record, whose first attribute claims only 16 bytes, is passed over.
        var damaged = (int)(volume.Boot.MftCluster * volume.Boot.ClusterSize + all.Single(f => f.Name == "notiz.txt").RecordNumber * volume.Boot.BytesPerRecord);
        image[damaged + 0x16] &= 0xFE;
        // The UInt16 at record offset 20 gives where the first attribute starts.
        var attribute = damaged + BinaryPrimitives.ReadUInt16LittleEndian(image.AsSpan(damaged + 20));
        BinaryPrimitives.WriteInt32LittleEndian(image.AsSpan(attribute + 4), 16);
        BinaryPrimitives.WriteUInt32LittleEndian(image.AsSpan(attribute + 16), 0xFFFFFFFF);
        volume = NtfsVolume.TryOpen(new MemoryByteSource(image))!;
        // Reopened over the edited image, only the cleanly deleted urlaub.jpg may be found.
        var deleted = Assert.Single(await volume.FindDeletedAsync(null, CancellationToken.None));
        Assert.Equal("urlaub.jpg", deleted.Name);

        var target = Path.Combine(folder.Path, "gerettet.jpg");
        await volume.RecoverAsync(deleted, target, CancellationToken.None);
        Assert.Equal(photo, File.ReadAllBytes(target));
    }

    [Fact]
    public async Task CarverFindsPngAndPdfWithTheirLengthsAndExtractsThem()
    {
        using var folder = new TempFolder();
        // The signature and then an empty IEND chunk with its CRC, so the carved length must end
        // right after that CRC.
        byte[] png = [0x89, .. "PNG\r\n\u001a\n"u8, 0, 0, 0, 0, .. "IEND"u8, 0xAE, 0x42, 0x60, 0x82];
        var pdf = Encoding.ASCII.GetBytes("%PDF-1.4\n1 0 obj\n<<>>\nendobj\n%%EOF\n2 0 obj\n<<>>\nendobj\n%%EOF");
        var disk = new byte[2 * MiB];
        png.CopyTo(disk, 64 * 1024);
        pdf.CopyTo(disk, 512 * 1024);
        var source = new MemoryByteSource(disk);

        var found = await FileCarver.ScanAsync(source, null, CancellationToken.None);

        // The PDF runs to its second %%EOF, so its appended update stays in the carved length.
        Assert.Equal([new CarvedFile("png", "PNG", 64 * 1024, png.Length), new CarvedFile("pdf", "PDF", 512 * 1024, pdf.Length)], found);
        foreach (var file in found)
        {
            var type = Directory.CreateDirectory(Path.Combine(folder.Path, file.Extension.ToUpperInvariant())).FullName;
            await FileCarver.ExtractAsync(source, file, Path.Combine(type, "1." + file.Extension), CancellationToken.None);
        }
        Assert.Equal(pdf, File.ReadAllBytes(Path.Combine(folder.Path, "PDF", "1.pdf")));
        Assert.Equal(png, File.ReadAllBytes(Path.Combine(folder.Path, "PNG", "1.png")));
    }

    [Fact]
    public async Task CarverKeepsTwoPdfsBackToBackApart()
    {
        // Each carries an update (two %%EOF), which stays with its own document.
        var pdf = Encoding.ASCII.GetBytes("%PDF-1.4\n1 0 obj\n<<>>\nendobj\n%%EOF\n2 0 obj\n<<>>\nendobj\n%%EOF");
        var disk = new byte[MiB];
        pdf.CopyTo(disk, 0);
        // The pdf is 60 bytes, so zeros fill 60 to 512 between the copies, and each length must
        // end at its own last %%EOF.
        pdf.CopyTo(disk, 512);

        var found = await FileCarver.ScanAsync(new MemoryByteSource(disk), null, CancellationToken.None);

        Assert.Equal([new CarvedFile("pdf", "PDF", 0, pdf.Length), new CarvedFile("pdf", "PDF", 512, pdf.Length)], found);
    }

    [Fact]
    public void LostNtfsPartitionFromPrimaryAndBackupBootSector()
    {
        using var folder = new TempFolder();
        var volume = NtfsImage.Create(folder, 8);
        var disk = new byte[12 * MiB];
        volume.CopyTo(disk, MiB);
        var source = new MemoryByteSource(disk);

        // NTFS keeps a backup boot sector in the volume's last sector. Both positions must resolve
        // to a partition at MiB with the volume's length, with FromBackup set only for the backup.
        foreach (var at in new long[] { MiB, MiB + volume.Length - 512 })
        {
            var boot = PartitionFinder.Detect(disk.AsSpan((int)at, 512), at)!;
            var partition = PartitionFinder.Resolve(source, boot)!;
            Assert.Equal((MiB, volume.Length, at != MiB), (partition.Start, partition.Length, partition.FromBackup));
        }
    }

    [Fact]
    public async Task FreeSpaceOfAnNtfsPartitionFollowsItsBitmap()
    {
        using var folder = new TempFolder();
        var image = NtfsImage.Create(folder, 16, ("gross.bin", Random(3 * MiB, 2)));
        var volume = NtfsVolume.TryOpen(new MemoryByteSource(image))!;
        var file = (await volume.FindDeletedAsync(null, CancellationToken.None, includeExisting: true)).Single();
        var cluster = volume.Boot.ClusterSize;

        // Ranges are expected as disk offsets, with the partition placed at the MiB passed here.
        var (ranges, kind) = FreeSpace.ForPartition(new SliceByteSource(new MemoryByteSource(image), 0, image.Length), MiB);

        Assert.Equal(FreeSpaceSource.Known, kind);
        bool Free(long at) => ranges.Any(r => r.Start <= at && at < r.End);
        // Every cluster the bitmap marks free is offered; the file's 3 MiB of clusters are not.
        Assert.All(Enumerable.Range(0, (int)volume.ClusterCount).Where(c => (volume.ClusterBitmap[c / 8] & 1 << c % 8) == 0),
            c => Assert.True(Free(MiB + (long)c * cluster)));
        Assert.All(file.Data!.Runs, run => Assert.False(Free(MiB + run.Lcn!.Value * cluster)));
        // The free total must stay below the image size less the file's 3 MiB.
        Assert.True(ranges.Sum(r => r.Length) < image.Length - 3 * MiB);

        // Partitions listed past the end of the disk add no free space beyond it.
        var past = FreeSpace.ForDisk(new MemoryByteSource(new byte[MiB]), [("X", 4L * MiB, MiB), ("Y", 8L * MiB, MiB)], CancellationToken.None);
        // The disk holds 1 MiB while the partitions are listed at 4 and 8 MiB. Expected are 1 MiB
        // free overall and a single part, also of 1 MiB.
        Assert.Equal((MiB, MiB), (past.Free, Assert.Single(past.Parts).Free));
    }

    [Fact]
    public void RunListWithASparseRun()
    {
        // 16 clusters at 0x1000, 8 sparse, then 4 clusters 0x20 further on.
        byte[] runs = [0x21, 0x10, 0x00, 0x10, 0x01, 0x08, 0x11, 0x04, 0x20, 0x00];

        // Each header's low nibble counts length bytes and its high nibble counts offset bytes,
        // the offset signed and relative to the previous run. So 0x21 reads length 0x10 and offset
        // 0x1000, 0x01 has no offset bytes and is sparse, and 0x00 ends the list.
        Assert.Equal([new DataRun(0x1000, 16), new DataRun(null, 8), new DataRun(0x1020, 4)], DataRuns.Decode(runs));
    }
}
