using DALSARIO.Explorer.Core.Protection;

namespace DALSARIO.Explorer;

/// <summary>Eine Zeile der Liste "Immer belassen".</summary>
public sealed record KeepRow(KeepEntry Entry);
