using DALSARIO.Explorer.Core.Cloning;

namespace DALSARIO.Explorer.Core.Benchmark;

/// <summary>Fortschritt des Oberflächentests.</summary>
public sealed record ScanProgress(long Done, long Total, double MegabytesPerSecond, long Block, ReadClass Class,
    IReadOnlyList<long> Counts);
