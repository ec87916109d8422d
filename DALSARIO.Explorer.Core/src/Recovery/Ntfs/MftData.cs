namespace DALSARIO.Explorer.Core.Recovery.Ntfs;

/// <summary>
///   What we learned about <c>$MFT::$DATA</c> from record 0: either a resident blob or where the
///   non‑resident extents live.
/// </summary>
public sealed record MftData(byte[]? Resident, IReadOnlyList<DataRun> Runs, long Size, bool IsCompressed = false);
