namespace DALSARIO.Explorer.Core.Transfer;

/// <summary>Wie ein nicht zuzuordnender Ast am Ziel heißt.</summary>
public sealed record PlacementNames(string NoDate, string NoCamera)
{
    /// <summary>
    /// These are the default German names for branches that can't be assigned.
    /// </summary>
    public static readonly PlacementNames German = new("Ohne Datum", "Ohne Kameradaten");
}

/// Wie ein Ordner am Ziel ankommt.
/// Ablageart und Ordnernamen getrennt.
public sealed record FolderPlacement(PlacementMode Mode, bool KeepFolderNames = true)
{
    /// <summary>
    /// Structure and folder names are kept unchanged.
    /// </summary>
    public static readonly FolderPlacement Keep = new(PlacementMode.Keep, true);

    /// <summary>
    /// This is true only for the date and camera modes. Keep and any other mode return false.
    /// </summary>
    public bool NeedsMedia => Mode is PlacementMode.ByDate or PlacementMode.ByCamera or PlacementMode.ByCameraAndDate;
}
