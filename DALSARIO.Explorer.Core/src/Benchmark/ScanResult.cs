/*
 * Holds the outcome of a surface scan and derives average speed, total bad bytes and a health
 * verdict from it.
 */
using DALSARIO.Explorer.Core.Cloning;

namespace DALSARIO.Explorer.Core.Benchmark;

/// <summary>Ergebnis des Oberflächentests.</summary>
public sealed record ScanResult(ScanMode Mode, long BytesRead, long Length, TimeSpan Duration,
    IReadOnlyList<long> Counts, IReadOnlyList<BadRange> BadSectors,
    IReadOnlyList<double> SpeedCurve, TimeSpan MaxLatency, bool Cancelled)
{
    /// <summary>
    /// A zero duration yields 0 instead of dividing by zero; speed is in decimal megabytes per
    /// second.
    /// </summary>
    public double AverageMegabytesPerSecond => Duration.TotalSeconds > 0
        ? BytesRead / 1e6 / Duration.TotalSeconds : 0;
    public long BadBytes => BadSectors.Sum(r => r.Length);

    /// <summary>Platte fehlerfrei gelesen (Langsam ist ein Befund, kein Defekt).</summary>
    public bool IsHealthy => BadSectors.Count == 0 && Counts[(int)ReadClass.Error] == 0 && Counts[(int)ReadClass.Critical] == 0;
}
