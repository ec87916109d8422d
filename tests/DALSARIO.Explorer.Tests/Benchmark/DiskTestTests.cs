using DALSARIO.Explorer.Core.Benchmark;
using DALSARIO.Explorer.Core.Cloning;

namespace DALSARIO.Explorer.Tests.Benchmark;

public class DiskTestTests
{
    [Fact]
    public async Task SurfaceScanCountsOneErrorAndListsTheSector()
    {
        var source = new MemoryByteSource(new byte[4 * SurfaceScanner.BlockSize]);
        // Sector 3000 starts at byte 3000 * 512 = 1,536,000. The scan must list just that one
        // 512-byte sector, not the whole block around it.
        source.Failing.Add(3000);

        var result = await SurfaceScanner.ScanAsync(source, ScanMode.Full, null, CancellationToken.None);

        Assert.Equal(1, result.Counts[(int)ReadClass.Error]);
        Assert.Equal([new BadRange(3000L * 512, 512)], result.BadSectors);
        Assert.False(result.IsHealthy);
    }

    [Fact]
    public async Task SpeedTestGivesSixResultsAndLeavesNoFile()
    {
        using var folder = new TempFolder();

        var results = await FileBenchmark.RunAsync(folder.Path,
            new BenchmarkOptions(FileSize: 8L * 1024 * 1024, RandomDuration: TimeSpan.FromMilliseconds(100)), null, CancellationToken.None);

        // Enum.GetValues returns the members in declaration order, so this asks for exactly one
        // result per BenchmarkTest member, in that order.
        Assert.Equal(Enum.GetValues<BenchmarkTest>(), results.Select(r => r.Test));
        // The test file the benchmark writes must be gone afterwards, leaving the folder empty.
        Assert.Empty(Directory.EnumerateFileSystemEntries(folder.Path));
    }
}
