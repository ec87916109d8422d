namespace DALSARIO.Explorer.Core.Transfer;

/// <param name="Root">The full path the scan started from.</param>
public sealed record TransferScan(
    string Root,
    SourceLayout Layout,
    IReadOnlyList<TransferEntry> Entries,
    IReadOnlyList<string> DeniedFolders);

/// <summary>
/// While listing, TotalFiles and TotalBytes stay 0 because the totals are not known until the walk
/// ends.
/// </summary>
public sealed record TransferProgress(
    TransferPhase Phase,
    long Files,
    long Bytes,
    long TotalFiles,
    long TotalBytes,
    string Current);
