namespace DALSARIO.Explorer.Core.Mail.Pst;

/// <summary>Result of a PST export including skipped errors.</summary>
public sealed record PstCopyResult(
    int Copied, int Failed, int Folders, long Size, IReadOnlyList<string> Errors);
