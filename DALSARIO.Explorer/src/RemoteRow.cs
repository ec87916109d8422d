/*
 * Formats a remote entry's size and modification time as text for the current culture.
 */
using System.Globalization;
using DALSARIO.Explorer.Core.FileSystem;
using DALSARIO.Explorer.Core.Remote;

namespace DALSARIO.Explorer;

/// <summary>Eine Zeile der Fernansicht; Ordner zeigen keine Größe.</summary>
public sealed record RemoteRow(RemoteEntry Entry)
{
    public string SizeText => Entry.IsDirectory ? "" : ByteSize.Format(Entry.Size, CultureInfo.CurrentCulture);

    /// <summary>
    /// Converted to local time, shown as short date plus short time.
    /// </summary>
    public string ModifiedText => Entry.ModifiedAt.LocalDateTime.ToString("g", CultureInfo.CurrentCulture);
}
