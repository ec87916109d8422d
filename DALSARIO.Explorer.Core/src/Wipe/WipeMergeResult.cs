namespace DALSARIO.Explorer.Core.Wipe;

/// <summary>
/// List result: the records actually added, the number of skipped rows and the numbers found as duplicates.
/// </summary>
public sealed record WipeMergeResult(IReadOnlyList<WipeRecord> Added, int Skipped, IReadOnlyList<string> DuplicateNumbers);
