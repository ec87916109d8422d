namespace DALSARIO.Explorer.Core.Transfer;

public sealed class TransferEntry
{
    public TransferEntry(string path, string relativePath, long length, DateTime modifiedUtc, TransferReason reason)
    {
        Path = path;
        RelativePath = relativePath;
        Length = length;
        ModifiedUtc = modifiedUtc;
        // Lowercased once so the rules can match extensions without caring about case.
        Extension = System.IO.Path.GetExtension(path).ToLowerInvariant();
        OriginalReason = reason;
        // Reason starts as the rule's verdict. Duplicate planning resets copyable entries back to
        // OriginalReason before ruling again.
        Reason = reason;
    }

    public string Path { get; }
    public string RelativePath { get; }
    public long Length { get; }
    public DateTime ModifiedUtc { get; }
    public string Extension { get; }
    public FileKind Kind => TransferRules.KindOf(Extension);

    /// <summary>The rule's own verdict, immutable, so a planning run can always start over.</summary>
    public TransferReason OriginalReason { get; }
    /// <summary>What will actually happen when planning has ruled on duplicates. Never set by hand.</summary>
    public TransferReason Reason { get; internal set; }
    /// <summary>The file this one is a duplicate of: on the target, or a better copy in the scan.</summary>
    public string? DuplicateOf { get; internal set; }
    /// <summary>
    /// Computed on every read, so Decision follows Reason once duplicates have been marked.
    /// </summary>
    public TransferDecision Decision => TransferRules.DecisionOf(Reason);

    /// <summary>Read during planning, only when the preferences ask for it.</summary>
    public MediaInfo? Media { get; internal set; }
}
