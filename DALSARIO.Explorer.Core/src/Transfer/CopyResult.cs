namespace DALSARIO.Explorer.Core.Transfer;

/// <summary>How a file got to where it is now. Disjoint, so the dialog can say what the
/// user sees as changed against a result that wrote nothing.</summary>
public enum CopyOutcome { Copied, Renamed, AlreadyThere, Failed }

/// <summary>Copying unit result: the source entry, the target path, the outcome and an error text, if any.</summary>
public sealed record CopyResult(TransferEntry Entry, string? Target, CopyOutcome Outcome, string? Error);
