using System.Windows;

namespace DALSARIO.Explorer.Wipe;

/// <summary>
/// Eine Tatsache zum Abgang, wie sie in die Zeile ging - und ob sie
/// hervorgehoben wird.
/// </summary>
public sealed record CaptureFact(string Name, string Value, bool Important = false)
{
    /// <summary>Was wichtig ist, springt ins Auge.</summary>
    public FontWeight Weight => Important ? FontWeights.SemiBold : FontWeights.Normal;
}
