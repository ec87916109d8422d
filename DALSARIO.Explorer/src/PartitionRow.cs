using System.Globalization;
using System.Windows;
using DALSARIO.Explorer.Core.Storage;
using DALSARIO.Explorer.Core.FileSystem;
using Dalsario.Design;

namespace DALSARIO.Explorer;

/// <summary>
/// Eine Partition im Partitionsfenster - an die Datenträger-Zeile gebunden.
///
/// <paramref name="Partition"/> <c>null</c> ist kein fehlender Eintrag, sondern
/// freier Platz auf dem Datenträger; <paramref name="Region"/> nennt ihn und trägt seine
/// Angebote.
/// </summary>
public sealed record PartitionRow(DiskInfo Disk, PartitionInfo? Partition, FreeRegion? Region)
{
    /// <summary>
    /// Die Angebote zu dieser Zeile. Freier Platz bietet nur Anlegen - <em>wo</em> er liegt,
    /// entscheidet die Regelengine, nicht die Oberfläche.
    /// </summary>
    public IReadOnlyList<StorageTaskKind> Actions { get; } = Partition is not null
        ? PartitionRules.Allowed(Disk, Partition, DiskCard.WindowsRoot)
        : Region is not null && PartitionRules.CanCreate(Disk, Region)
        ? [StorageTaskKind.CreatePartition]
        : Array.Empty<StorageTaskKind>();

    /// <summary>
    /// Eine Partition hat immer Angebote; freier Platz nur, wenn er sich anlegen lässt.
    /// </summary>
    public bool HasActions => Partition is not null || Actions.Count > 0;

    /// <summary>
    /// For free space the values come from Region. With neither, both are 0, so Share falls back to
    /// its 0.02 minimum.
    /// </summary>
    public long Offset => Partition?.Offset ?? Region?.Offset ?? 0;
    /// <summary>
    /// Share uses this size. A 1 GB region on a 1,000 GB disk is 0.001 and is raised to 0.02.
    /// </summary>
    public long Size => Partition?.Size ?? Region?.Size ?? 0;

    /// <summary>
    /// Der Anteil am Datenträger - die Streifen im Karten-Balken. Keine
    /// Partition fällt nicht auf Null: sonst ist genau die unzugeordnete
    /// Zone unsichtbar.
    /// </summary>
    public double Share => Disk.Size <= 0
        ? 0
        : Math.Max(0.02, (double)Size / Disk.Size);

    public string NumberText => Partition?.Number.ToString(CultureInfo.CurrentCulture) ?? "";

    /// <summary>
    /// Without a drive letter this is empty, which also empties BarText and drops the letter from
    /// ToolTipText.
    /// </summary>
    public string LetterText => Partition?.DriveLetter is { } letter
        ? letter + ":"
        : "";

    /// <summary>
    /// Kein Eintrag, sondern freier Platz - die Zeile sagt, was mit ihm geht.
    /// </summary>
    public bool IsUnallocated => Partition is null;

    public string Label => Partition is not null
        ? Partition.Label
        : DalsarioTexts.Instance["Partition.NichtZugeordnet"];

    /// <summary>
    /// The key is built from Role's string form, so every role value needs its own
    /// "Partition.Rolle." text.
    /// </summary>
    public string RoleText => Partition is not null
        ? DalsarioTexts.Instance["Partition.Rolle." + Partition.Role]
        : "";

    public string FileSystem => Partition?.FileSystem ?? "";

    public string SizeText => ByteSize.Format(Size, CultureInfo.CurrentCulture);

    /// <summary>
    /// Unknown free space is left blank rather than shown as zero.
    /// </summary>
    public string FreeText => Partition?.FreeSpace is { } free
        ? ByteSize.Format(free, CultureInfo.CurrentCulture)
        : "";

    /// <summary>Auf dem Balken. Ohne Laufwerksbuchstaben sagt er gar nichts.</summary>
    public string BarText => LetterText.Length > 0 ? LetterText : "";

    /// <summary>Der volle Name am Balkenstück - die Beschriftung allein reicht selten.</summary>
    public string ToolTipText => string.Join(" · ",
        new[] { LetterText, Label, RoleText, FileSystem, SizeText }
            .Where(t => t.Length > 0));
}
