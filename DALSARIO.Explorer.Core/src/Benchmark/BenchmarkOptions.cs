namespace DALSARIO.Explorer.Core.Benchmark;

/// <param name="FileSize">Größe der Messdatei in Byte.</param>
/// <param name="RandomDuration">Laufzeit je Random-Test; <c>null</c> = 5 Sekunden je Test.</param>
public sealed record BenchmarkOptions(
    long FileSize = 1024L * 1024 * 1024,
    int SequentialBlock = 1024 * 1024,
    int RandomBlock = 4096,
    TimeSpan? RandomDuration = null)
{
    /// <summary>
    /// Defaults are a 1 GiB file, 1 MiB sequential blocks and 4 KiB random blocks.
    /// </summary>
    public TimeSpan RandomTime => RandomDuration ?? TimeSpan.FromSeconds(5);
}
