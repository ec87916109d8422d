using DALSARIO.Explorer.Core.Cloning;

namespace DALSARIO.Explorer.Core.Benchmark;

/// <summary>How long a read took, or that it failed. Slow and above count as findings.</summary>
public enum ReadClass { Fast, Normal, Slow, VerySlow, Critical, Error }

/// <summary>Full scan reads every block once; Sample spot-checks a spread of blocks.</summary>
public enum ScanMode { Full, Sample }
