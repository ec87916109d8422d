using DALSARIO.Explorer.Wipe;

namespace DALSARIO.Explorer.Inventory;

/// <summary>
/// Ein einzelnes Inventarlabel-Format. <see cref="Key"/> ist der offizielle Key
/// (z.&#160;O. „32$18").
/// <see cref="OnPaper"/> markiert die Formate der A4-Label.
/// </summary>
internal sealed record InventoryLabelFormat(string Key, double WidthMm, double HeightMm, bool OnPaper)
{
    /// <summary>Anzeigetext im Dropdown.</summary>
    public string Display => Dalsario.Design.DalsarioTexts.Instance["Inventur.Format." + Key];

    /// <summary>Gleiche Maße als Wipe-<see cref="LabelFormat"/>.</summary>
    public LabelFormat AsWipeFormat
        => new LabelFormat(Key, WidthMm, HeightMm, OnPaper, false);
}
