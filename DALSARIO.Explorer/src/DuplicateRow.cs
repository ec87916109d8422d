using System.ComponentModel;
using DALSARIO.Explorer.Core.Duplicates;
using DALSARIO.Explorer.Core.Protection;

namespace DALSARIO.Explorer;

/// <summary>
/// Eine Kopie in der Dublettenliste. Die erste sichtbare Zeile einer Gruppe trägt deren Überschrift;
/// <see cref="Root"/> ist der durchsuchte Ordner, in dem die Kopie liegt.
/// </summary>
public sealed class DuplicateRow(DuplicateGroup group, DuplicateFile file, string header, bool isFirst, string root)
    : INotifyPropertyChanged
{
    private string _groupHeader = header;
    private bool _isFirstInGroup = isFirst;
    private bool _isMarked;
    private bool _isKept;

    public event PropertyChangedEventHandler? PropertyChanged;

    public DuplicateGroup Group { get; } = group;
    public DuplicateFile File { get; } = file;
    public string Root { get; } = root;
    public string Folder => Path.GetDirectoryName(File.Path) ?? File.Path;
    public string Name => Path.GetFileName(File.Path);

    public string GroupHeader
    {
        get => _groupHeader;
        set => Set(ref _groupHeader, value, nameof(GroupHeader));
    }

    public bool IsFirstInGroup
    {
        get => _isFirstInGroup;
        set => Set(ref _isFirstInGroup, value, nameof(IsFirstInGroup));
    }

    /// <summary>Zum Löschen angekreuzt.</summary>
    public bool IsMarked
    {
        get => _isMarked;
        set => Set(ref _isMarked, value, nameof(IsMarked));
    }

    /// <summary>Liegt unter einem Pfad der Liste "Immer belassen".</summary>
    public bool IsKept
    {
        get => _isKept;
        private set => Set(ref _isKept, value, nameof(IsKept));
    }

    public void RefreshKept(KeepList keep) => IsKept = keep.IsKept(File.Path);

    private void Set<T>(ref T field, T value, string property)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
    }
}
