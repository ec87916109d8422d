namespace DALSARIO.Explorer.Core.Duplicates;

/// <summary>Why one chosen copy was not deleted.</summary>
public enum DeleteFailureReason
{
    /// <summary>The file is already gone.</summary>
    Missing,
    /// <summary>Something replaced the file between choosing it and deleting it.</summary>
    Changed,
    /// <summary>It is the last of its duplicate group. No group is ever emptied at once,
    /// so deleting by a selection that covers a whole group cannot lose the only copy.</summary>
    LastCopy,
    /// <summary>Windows refused, most often because the file is in use.</summary>
    Failed,
}
