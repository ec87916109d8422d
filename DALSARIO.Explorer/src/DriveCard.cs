/*
 * Turns one drive summary into finished display values: a shell-supplied title and icon, a
 * localized kind label, free-of-total space text and a flag for drives at least 90 percent used.
 */
using System.Globalization;
using System.Windows.Media;
using DALSARIO.Explorer.Core.FileSystem;
using DALSARIO.Explorer.Core.Storage;
using DALSARIO.Explorer.Shell;
using Dalsario.Design;

namespace DALSARIO.Explorer;

/// <summary>Ein Laufwerk für die Übersichtskarten: Name, Art und freier Platz als Fertigtext.</summary>
public sealed record DriveCard(DriveSummary Drive)
{
    /// <summary>
    /// Title and Icon are computed once at construction; the other properties are recomputed on
    /// every read.
    /// </summary>
    public string Title { get; } = ShellInfo.DisplayName(Drive.RootPath);
    public ImageSource? Icon { get; } = ShellInfo.IconOfPath(Drive.RootPath);

    /// <summary>Höchstens 10 Prozent frei (Netzlaufwerke ausgenommen).</summary>
    public bool IsAlmostFull => Drive.IsReady && Drive.Kind != DriveKind.Network && Drive.UsedPercent >= 90;

    public string KindText => DalsarioTexts.Instance["Laufwerk.Art." + Drive.Kind];
    /// <summary>
    /// A drive that is not ready gets only the not-ready text, with no sizes.
    /// </summary>
    public string SpaceText => Drive.IsReady
        ? DalsarioTexts.Instance.Format("Laufwerk.Frei", ByteSize.Format(Drive.FreeSpace, CultureInfo.CurrentCulture), ByteSize.Format(Drive.TotalSize, CultureInfo.CurrentCulture))
        : DalsarioTexts.Instance["Laufwerk.NichtBereit"];
    /// <summary>
    /// The file system is appended only for ready drives.
    /// </summary>
    public string DetailText => Drive.IsReady ? $"{KindText} · {Drive.FileSystem}" : KindText;
}
