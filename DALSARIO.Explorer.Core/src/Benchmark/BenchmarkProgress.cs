/*
 * Progress of one benchmark test: which test, how far along, current throughput.
 */
namespace DALSARIO.Explorer.Core.Benchmark;

public sealed record BenchmarkProgress(BenchmarkTest Test, double Fraction, double CurrentMegabytesPerSecond);
