/*
 * Outcome of one finished benchmark test, with throughput, IOPS, average latency, bytes and
 * duration; two properties sort the test into sequential or random and read or write.
 */
namespace DALSARIO.Explorer.Core.Benchmark;

public sealed record BenchmarkResult(
    BenchmarkTest Test,
    double MegabytesPerSecond,
    double Iops,
    TimeSpan AverageLatency,
    long Bytes,
    TimeSpan Duration)
{
    public bool IsSequential => Test is BenchmarkTest.SequentialWrite or BenchmarkTest.SequentialRead;
    public bool IsRead => Test is BenchmarkTest.SequentialRead or BenchmarkTest.Random4KRead
                               or BenchmarkTest.Random4KReadQ32;
}
