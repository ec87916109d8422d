using DALSARIO.Explorer.Core.Storage;

namespace DALSARIO.Explorer.Storage;

/// <summary>Wie ein Datenträger in Titeln heißt.</summary>
internal static class DiskMapFormatting
{
    /// <summary>Der Name allein; der Aufrufer setzt die Nummer davor.</summary>
    public static string Name(DiskInfo disk) => disk.FriendlyName;
}
