namespace DALSARIO.Explorer.Core.Protection;

/// <summary>One row in the "Keep" list.</summary>
public sealed record KeepEntry(string Path, DateTimeOffset AddedAt);
