/*
 * Tests WipeChecker.Check on in-memory disks read in 1 MiB blocks. The sample fraction sets how
 * many blocks are read, and each block read is counted as zero, pattern, random, data or
 * unreadable. Those counts decide the verdict and whether the disk looks wiped.
 */
using DALSARIO.Explorer.Core.Wipe;

namespace DALSARIO.Explorer.Tests.Wipe;

public class WipeCheckerTests
{
    private const int MiB = 1024 * 1024;

    [Fact]
    public void AZeroedDiskLooksWiped()
    {
        var result = WipeChecker.Check(new MemoryByteSource(new byte[20 * MiB]), 1.0, null, CancellationToken.None);

        Assert.Equal(WipeCheckVerdict.Zeros, result.Verdict);
        Assert.True(result.LooksWiped);
        // With a fraction of 1.0 all 20 MiB are read, one block per MiB.
        Assert.Equal((20, 20, 20L * MiB), (result.Blocks, result.ZeroBlocks, result.BytesRead));
        Assert.Empty(result.DataOffsets);
    }

    [Fact]
    public void ADiskWithDataIsFoundWithItsOffsets()
    {
        var bytes = new byte[20 * MiB];
        var text = "Rechnung 2025 Muster Bau GmbH, Beispielgasse 1\n"u8.ToArray();
        // Every even block is filled with repeating text, giving offsets 0, 2, 4 and so on up to
        // 18 MiB.
        for (int block = 0; block < 20; block += 2)
            for (int i = 0; i < MiB; i++) bytes[block * MiB + i] = text[i % text.Length];

        var result = WipeChecker.Check(new MemoryByteSource(bytes), 1.0, null, CancellationToken.None);

        Assert.Equal(WipeCheckVerdict.Data, result.Verdict);
        Assert.False(result.LooksWiped);
        Assert.Equal((10, 10), (result.DataBlocks, result.ZeroBlocks));
        Assert.Equal(Enumerable.Range(0, 10).Select(i => 2L * i * MiB), result.DataOffsets);
    }

    [Fact]
    public void SortsFillPatternsRandomContentAndUnreadableBlocks()
    {
        var bytes = new byte[4 * MiB];
        bytes.AsSpan(0, MiB).Fill(0xFF);
        new Random(7).NextBytes(bytes.AsSpan(MiB, MiB));
        var disk = new MemoryByteSource(bytes);
        // Failing holds 512-byte sector numbers: 3 MiB / 512 = 6144 is the first sector of block
        // 3.
        disk.Failing.Add(3 * MiB / 512);
        var result = WipeChecker.Check(disk, 1.0, null, CancellationToken.None);

        Assert.Equal((1, 1, 1, 1), (result.PatternBlocks, result.RandomBlocks, result.ZeroBlocks, result.UnreadableBlocks));
        Assert.Equal("Sektor nicht lesbar.", result.Error);
        // Only the random block appears in DataOffsets; the 0xFF pattern block at offset 0 does
        // not.
        Assert.Equal([MiB], result.DataOffsets);
    }

    [Fact]
    public void AFewBlocksWithContentStillLookWipedButAnUnreadableDiskDoesNot()
    {
        var bytes = new byte[20 * MiB];
        "GELÖSCHT 2026-03-02"u8.CopyTo(bytes.AsSpan(5 * MiB));

        var mostly = WipeChecker.Check(new MemoryByteSource(bytes), 1.0, null, CancellationToken.None);
        var broken = new MemoryByteSource(bytes);
        // The first sector of each block fails, at block × 2048, so all 20 blocks are unreadable.
        // This source shares its byte array with the first check.
        broken.Failing.UnionWith(Enumerable.Range(0, 20).Select(block => block * (long)MiB / 512));
        var unreadable = WipeChecker.Check(broken, 1.0, null, CancellationToken.None);

        // A single block holding a few bytes of text still counts as MostlyZeros and still looks
        // wiped.
        Assert.Equal((WipeCheckVerdict.MostlyZeros, true), (mostly.Verdict, mostly.LooksWiped));
        Assert.Equal([5L * MiB], mostly.DataOffsets);
        Assert.Equal((WipeCheckVerdict.Unreadable, false, 20), (unreadable.Verdict, unreadable.LooksWiped, unreadable.UnreadableBlocks));
    }

    [Fact]
    public void OnePercentReadsTheStartAndTheMiddle()
    {
        var bytes = new byte[400 * MiB];
        foreach (var block in new[] { 0, 1, 200, 201 }) "Rechnung"u8.CopyTo(bytes.AsSpan(block * MiB));
        // 400 blocks at 0.01 gives 4 reads. The marked offsets show that these are the first two
        // blocks and the two at the middle.
        var result = WipeChecker.Check(new MemoryByteSource(bytes), 0.01, null, CancellationToken.None);

        Assert.Equal(4, result.Blocks);
        Assert.Equal([0L, MiB, 200L * MiB, 201L * MiB], result.DataOffsets);
    }
}
