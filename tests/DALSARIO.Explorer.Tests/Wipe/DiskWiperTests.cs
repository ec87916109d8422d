/*
 * Runs DiskWiper against an in-memory byte source. It checks a full zero-and-verify pass, and that
 * a source refusing writes surfaces as WipeRefusedException.
 */
using DALSARIO.Explorer.Core.Wipe;

namespace DALSARIO.Explorer.Tests.Wipe;

public class DiskWiperTests
{
    [Fact]
    public async Task OverwritesEverythingWithZerosAndVerifies()
    {
        // Three 4096-byte blocks plus a 512-byte tail, filled with 0xAB so that any byte the wiper
        // misses, including the short last block, stays nonzero.
        var disk = new MemoryByteSource(Enumerable.Repeat((byte)0xAB, 3 * 4096 + 512).ToArray());

        var outcome = await DiskWiper.WipeAsync(disk, verify: true, null, CancellationToken.None, blockSize: 4096);

        Assert.All(disk.Data, b => Assert.Equal(0, b));
        Assert.True(outcome.Complete);
        Assert.True(outcome.Verified);
        Assert.Equal(disk.Length, outcome.VerifiedBytes);
        Assert.Equal(0, outcome.BadBytes);
    }

    [Fact]
    public void ADiskThatRefusesWritesIsReportedAsRefused()
    {
        var disk = new MemoryByteSource(new byte[8192]) { RefuseWrites = true };

        var refused = Assert.Throws<WipeRefusedException>(() => DiskWiper.Wipe(disk, true, null, CancellationToken.None, 4096));
        Assert.Equal(0, refused.WrittenBytes);
    }
}
