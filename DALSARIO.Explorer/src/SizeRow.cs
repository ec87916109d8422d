using System.Windows.Media;
using DALSARIO.Explorer.Core.FileSystem;
using DALSARIO.Explorer.Core.Sizes;
using DALSARIO.Explorer.Shell;

namespace DALSARIO.Explorer;

/// <summary>Eine Zeile im Größen-Balkendiagramm (Unterordner oder Datei).</summary>
public sealed record SizeRow(FolderSize Size, long ParentSize)
{
    public string Name => Size.Name;
    public ImageSource? Icon { get; } = ShellInfo.Icon(Size.FullPath, Size.IsDirectory);
    /// <summary>
    /// A size that is not complete is shown with a leading ≥, marking the figure as a lower bound.
    /// </summary>
    public string SizeText => (Size.IsComplete ? "" : "≥ ") + ByteSize.Format(Size.Size, System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>Anteil am Elternordner, in Prozent (für die Balkenbreite).</summary>
    public double Percent => ParentSize > 0 ? 100.0 * Size.Size / ParentSize : 0;

    /// <summary>
    /// Percent runs from 0 to 100, but P1 multiplies by 100, so it is divided first: 25.0 becomes
    /// 0.25 and is shown as 25.0 %.
    /// </summary>
    public string PercentText => (Percent / 100).ToString("P1", System.Globalization.CultureInfo.CurrentCulture);
    public string FileCountText => Size.FileCount.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>Bei Dateien bleibt die Ordnerzahl leer statt „0".</summary>
    public string FolderCountText => Size.IsDirectory ? Size.FolderCount.ToString("N0", System.Globalization.CultureInfo.CurrentCulture) : "";
}
