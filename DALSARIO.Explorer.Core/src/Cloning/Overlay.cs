using DALSARIO.Explorer.Core.Hex;

namespace DALSARIO.Explorer.Core.Cloning;

/// <summary>
/// Ein Bereich über dem Abbild, von <see cref="Offset"/> bis <see cref="End"/>,
/// dessen Inhalt aus einer eigenen Quelle stammt.
/// </summary>
public sealed record Overlay(long Offset, long Length, IByteSource Source)
{
    /// <summary>
    /// Exclusive: Offset 100 and Length 20 give End 120.
    /// </summary>
    public long End => Offset + Length;
}
