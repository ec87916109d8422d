using DALSARIO.Explorer.Core.Storage;
using Dalsario.Design;

namespace DALSARIO.Explorer.Storage;

/// <summary>Wie ein Datenträger in Titeln heißt.</summary>
internal static class DiskMapFormatting
{
    /// <summary>Nummer und Name, wie das Klon-Fenster ihn nennt.</summary>
    public static string Name(DiskInfo disk) =>
        DalsarioTexts.Instance.Format("Datentraeger.Titel", disk.Number, disk.FriendlyName);
}
