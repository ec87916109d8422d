using System.ComponentModel;
using System.Globalization;
using System.Windows.Media;
using DALSARIO.Explorer.Core.FileSystem;
using DALSARIO.Explorer.Shell;

namespace DALSARIO.Explorer;

/// <summary>
/// Eine Zeile der Dateiliste und eine Kachel der Miniaturansicht. Vorschaubild, Dubletten-Hinweis
/// und die nachgerechnete Ordnergröße kommen später dazu und melden sich bei der Ansicht.
/// </summary>
public sealed class FileRow(FileEntry entry) : INotifyPropertyChanged
{
    private ImageSource? _thumbnail;
    private string? _duplicateHint;
    private bool _sizeIncomplete;

    public event PropertyChangedEventHandler? PropertyChanged;

    public FileEntry Entry { get; private set; } = entry;
    public string Name => Entry.Name;
    public string TypeName => ShellInfo.TypeName(Entry.FullPath, Entry.IsDirectory);
    public ImageSource? Icon => ShellInfo.Icon(Entry.FullPath, Entry.IsDirectory);

    /// <summary>Leer bei Ordnern ohne berechnete Größe; eine unvollständige Größe mit "≥ " davor.</summary>
    public string SizeText => Entry.Size is { } size
        ? (_sizeIncomplete ? "≥ " : "") + ByteSize.Format(size, CultureInfo.CurrentCulture)
        : "";

    public string ModifiedText => Entry.ModifiedAt.LocalDateTime.ToString("g", CultureInfo.CurrentCulture);

    public ImageSource? Thumbnail
    {
        get => _thumbnail;
        set
        {
            _thumbnail = value;
            Changed(nameof(Thumbnail));
            Changed(nameof(HasThumbnail));
        }
    }

    public bool HasThumbnail => _thumbnail is not null;

    /// <summary>Wo die anderen Kopien liegen; null, wenn die Datei keine Dublette ist.</summary>
    public string? DuplicateHint
    {
        get => _duplicateHint;
        set
        {
            _duplicateHint = value;
            Changed(nameof(DuplicateHint));
        }
    }

    /// <summary>Trägt die berechnete Größe eines Ordners ein.</summary>
    public void SetFolderSize(long size, bool incomplete)
    {
        Entry = Entry with { Size = size };
        _sizeIncomplete = incomplete;
        Changed(nameof(Entry));
        Changed(nameof(SizeText));
    }

    private void Changed(string property) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
}
