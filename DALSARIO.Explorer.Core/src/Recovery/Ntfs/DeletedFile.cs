namespace DALSARIO.Explorer.Core.Recovery.Ntfs;

/// <summary>Một file đã xoá nhưng vẫn còn nguyên trong Master File Table.</summary>
public sealed record DeletedFile(
    long RecordNumber,
    string Name,
    string Path,
    long Size,
    DateTimeOffset? ModifiedAt,
    RecoveryCondition Condition,
    MftData? Data);

/// <summary>
/// Record out of RecordCount gives the scan position.
/// </summary>
public sealed record NtfsScanProgress(long Record, long RecordCount, int FoundCount);
