namespace DALSARIO.Explorer.Core.Benchmark;

/// <summary>
/// Values are implicit and sequential, so inserting a member renumbers every later test.
/// </summary>
public enum BenchmarkTest
{
    SequentialWrite,
    SequentialRead,
    Random4KWrite,
    Random4KRead,
    /// <summary>Random 4K writes with 32 independent requests in flight: the random write
    /// speed of a device the way a workload that overlaps requests sees it, where plain
    /// Random 4K Write measures one request at a time.</summary>
    Random4KWriteQ32,
    /// <summary>The read counterpart of <see cref="Random4KWriteQ32"/>.</summary>
    Random4KReadQ32,
}
