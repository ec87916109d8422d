using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using DALSARIO.Explorer.Core.FileSystem;
using DALSARIO.Explorer.Core.Transfer;

namespace DALSARIO.Explorer.Transfer;

/// <summary>
/// Leitform der Vorschaulisten: Reihen hängen als Eigenschaften am
/// Datenkontext und melden ihre Änderungen.
/// </summary>
public abstract class TransferRowBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void Set<T>(
        ref T field, T value, [CallerMemberName] string name = null!)
    {
        // Equal values raise no PropertyChanged.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return;
        }
        field = value;
        Changed(name);
    }

    protected void Changed(string name) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

/// <summary>Datei im Umfang, als Reihe für zwei gerahmte Listenformen.</summary>
public sealed class TransferFileRow : TransferRowBase
{
    private string root;

    private Action changed;

    private bool _isSelected;

    public TransferFileRow(
        TransferEntry entry, string root, Action changed)
    {
        this.root = root;
        this.changed = changed;
        // A row starts selected only when the scan decided to move its file.
        _isSelected = entry.Decision == TransferDecision.Keep;
        Entry = entry;
    }

    public TransferEntry Entry { get; }

    public string RelativePath => Entry.RelativePath;

    public string SizeText => ByteSize.Format(
        Entry.Length, CultureInfo.CurrentCulture);

    /// <summary>Ob die Regeln die Datei für nützlich halten, unabhängig von der Auswahl.</summary>
    public bool Useful => Entry.Decision == TransferDecision.Keep;

    public string ModifiedText =>
        Entry.ModifiedUtc.ToLocalTime().ToString(
            "g", CultureInfo.CurrentCulture);

    /// <summary>
    /// Fundort: relativ, wenn das Original im Umfang liegt, sonst der volle Pfad.
    /// </summary>
    public string DuplicateText
    {
        get
        {
            string? duplicate = Entry.DuplicateOf;

            // With no duplicate the text is empty. For root C:\Data, an original at
            // C:\Data\a\b.txt shows as a\b.txt.
            return duplicate is null ? ""
                : TransferScanner.IsInside(duplicate, root)
                    ? Path.GetRelativePath(root, duplicate)
                    : duplicate;
        }
    }

    /// <summary>
    /// Die Auswahl der Datei; jede Änderung wird an den Besitzer gemeldet.
    /// </summary>
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected == value)
            {
                return;
            }
            _isSelected = value;
            Changed(nameof(IsSelected));
            // Every change through this setter reaches the owner callback; bulk changes go through
            // SetQuietly instead.
            changed();
        }
    }

    /// <summary>Setzt die Auswahl, ohne den Besitzer zu benachrichtigen.</summary>
    internal void SetQuietly(bool value)
    {
        if (_isSelected == value)
        {
            return;
        }
        // PropertyChanged is still raised so that bound checkboxes update, but the owner callback
        // is left to the caller.
        _isSelected = value;
        Changed(nameof(IsSelected));
    }
}

/// <summary>
/// Ein Umfang: eine Entscheidung für alle seine Dateien.
/// </summary>
public abstract class TransferSetRow : TransferRowBase
{
    private Action changed;

    private bool? _isChecked;
    private string _facts = "";

    protected TransferSetRow(
        IReadOnlyList<TransferFileRow> files, Action changed)
    {
        this.changed = changed;
        Files = files;
        // Summed once here; selection changes later never alter Bytes.
        Bytes = files.Sum(f => f.Entry.Length);
    }

    public IReadOnlyList<TransferFileRow> Files { get; }

    /// <summary>Gesamtgröße aller Dateien des Umfangs.</summary>
    public long Bytes { get; }

    /// <summary>
    /// Drei Zustände: alles, nichts, die Aufteilung. Der angezeigte Zustand
    /// wird in <see cref="Refresh"/> aus der Auswahl der Dateien gebildet.
    /// </summary>
    public bool? IsChecked
    {
        get => _isChecked;
        set
        {
            // Both true and null select every file; only false clears them.
            bool select = value != false;
            foreach (TransferFileRow file in Files)
            {
                // Quiet updates avoid one owner callback per file, and the single call below
                // follows instead. _isChecked itself changes only in Refresh.
                file.SetQuietly(select);
            }
            changed();
        }
    }

    /// <summary>Anzahl und Größe der Dateien des Umfangs, bei Teilauswahl auch die gewählten.</summary>
    public string Facts
    {
        get => _facts;
        private set => Set(ref _facts, value);
    }

    /// <summary>
    /// Bildet Haken und Zählung aus der Auswahl der Dateien neu.
    /// </summary>
    public void Refresh()
    {
        int marked = 0;
        long markedBytes = 0;
        foreach (TransferFileRow file in Files)
        {
            if (file.IsSelected)
            {
                marked++;
                markedBytes += file.Entry.Length;
            }
        }
        // No marked file gives false, and so does an empty set; all marked gives true; anything
        // else gives null.
        bool? check = marked == 0 ? false
            : marked == Files.Count ? true : null;
        if (_isChecked != check)
        {
            _isChecked = check;
            Changed(nameof(IsChecked));
        }

        // With 3 of 10 files marked, the line uses Umzug.FaktenGewaehlt with 3, 10, the marked
        // volume and the total; otherwise it shows only the count and the total.
        Dalsario.Design.DalsarioTexts t = Dalsario.Design.DalsarioTexts.Instance;

        string Volume(long bytes) =>
            ByteSize.Format(bytes, CultureInfo.CurrentCulture);

        // Bei teilweiser Auswahl zeigt die Zeile Auswahl und Gesamtstand.
        Facts = marked == 0 || marked == Files.Count
            ? t.Format("Umzug.Fakten", Files.Count, Volume(Bytes))
            : t.Format(
                "Umzug.FaktenGewaehlt",
                marked, Files.Count, Volume(markedBytes), Volume(Bytes));
    }
}

/// <summary>Der Grund als Gruppe: Entscheidung sichtbar, Beschreibung aufklappbar.</summary>
public sealed class TransferGroupRow : TransferSetRow
{
    public TransferGroupRow(
        TransferReason reason,
        IReadOnlyList<TransferFileRow> files, Action changed)
        : base(files, changed)
    {
        Reason = reason;
    }

    public TransferReason Reason { get; }

    /// <summary>Die Entscheidung, an der die Gruppenüberschrift hängt.</summary>
    public TransferDecision Decision => TransferRules.DecisionOf(Reason);

    public string Name => Dalsario.Design.DalsarioTexts.Instance[
        "Umzug.Grund." + Reason.ToString()];

    public string Description => Dalsario.Design.DalsarioTexts.Instance[
        "Umzug.Grund." + Reason + ".Text"];

    /// <summary>
    /// Sammelschlüssel für <see cref="SectionNameConverter"/>:
    /// Gruppenwert vor dem Namen.
    /// </summary>
    public string Section =>
        $"{(int)Decision}|{Dalsario.Design.DalsarioTexts.Instance["Umzug.Entscheidung." + Decision]}";
}

/// <summary>
/// Eine Dateiart als Umfang: ihr Anteil am Volumen des Scans.
/// </summary>
public sealed class TransferKindRow : TransferSetRow
{
    public TransferKindRow(
        string extension, FileKind kind,
        IReadOnlyList<TransferFileRow> files,
        double share, Action changed)
        : base(files, changed)
    {
        Extension = extension;
        Kind = kind;

        // Der Balken trägt den Anteil am Gesamtvolumen, auch wenn die Zeile
        // nur die einzelne Dateiart führt.
        Share = new GridLength(Math.Max(share, 0.002), GridUnitType.Star);
        // The floor of 0.002 keeps a sliver of bar for tiny kinds. Rest is clamped at 0 because
        // GridLength rejects negative values. A share of 0.25 gives 0.25* against 0.75*.
        Rest = new GridLength(Math.Max(1 - share, 0), GridUnitType.Star);
    }

    /// <summary>Die Endung der Art.</summary>
    public string Extension { get; }

    public FileKind Kind { get; }

    /// <inheritdoc cref="TransferGroupRow.Section"/>
    public string Section =>
        $"{(int)Kind}|{Dalsario.Design.DalsarioTexts.Instance["Umzug.Art." + Kind]}";

    public GridLength Share { get; }

    public GridLength Rest { get; }
}

/// <summary>Ein Ordner des im Hauptbereich gezeigten Daten-Baums.</summary>
public sealed class TransferFolderRow : TransferRowBase
{
    private bool _isExpanded;
    private string _facts = "";

    public TransferFolderRow(
        string folder, string name, int depth, TransferFolderRow? parent)
    {
        Folder = folder;
        Name = name;
        Depth = depth;
        Parent = parent;
    }

    /// <summary>Wurzel ist der leere Ordner.</summary>
    public string Folder { get; }

    public string Name { get; }

    /// <summary>
    /// Each level indents by 20, so depth 3 starts 60 in.
    /// </summary>
    public int Depth { get; }

    public TransferFolderRow? Parent { get; }

    /// <summary>Unterordner des kompletten Vorrats, auch zugeklappte.</summary>
    public List<TransferFolderRow> Children { get; } = [];

    /// <summary>Dateien des kompletten Vorrats, auch zugeklappte.</summary>
    public List<TransferFileRow> Files { get; } = [];

    /// <summary>Der Einzug nach der Tiefe des Ordners.</summary>
    public Thickness Indent => new(Depth * 20, 0, 0, 0);

    /// <summary>
    /// Auf- oder zugeklappt; meldet auch Symbol und Schaltertext neu.
    /// </summary>
    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            if (_isExpanded == value)
            {
                return;
            }
            _isExpanded = value;

            // Glyph and ToggleText are derived from IsExpanded, so they are re-raised with it.
            Changed(nameof(IsExpanded));
            Changed(nameof(Glyph));
            Changed(nameof(ToggleText));
        }
    }

    public string Glyph => IsExpanded ? "\uE70D" : "\uE76C";

    public string ToggleText => Dalsario.Design.DalsarioTexts.Instance[
        IsExpanded ? "Umzug.AblageZuklappen" : "Umzug.AblageAufklappen"];

    /// <summary>
    /// Hidden rather than Collapsed keeps the toggle's space, so rows with and without children
    /// line up.
    /// </summary>
    public Visibility ToggleVisibility =>
        Children.Count > 0 ? Visibility.Visible : Visibility.Hidden;

    public string Facts
    {
        get => _facts;
        private set => Set(ref _facts, value);
    }

    /// <summary>
    /// Zählt die Dateien des Ordners und nennt dazu seine Ablage, sofern
    /// eine gesetzt ist.
    /// </summary>
    public void Refresh(TransferPlacement placement)
    {
        Dalsario.Design.DalsarioTexts t = Dalsario.Design.DalsarioTexts.Instance;

        // Counts only this row's own Files; the files of child folders are not added.
        long bytes = Files.Sum(f => f.Entry.Length);
        string facts = t.Format(
            "Umzug.Fakten", Files.Count, ByteSize.Format(
                bytes, CultureInfo.CurrentCulture));

        FolderPlacement? own = placement.Get(Folder);
        // The root, with an empty Folder, names its placement only when it differs from Keep;
        // other folders name any placement of their own.
        if (own is not null && (Folder.Length > 0 || own.Mode != PlacementMode.Keep))
        {
            facts += " · " + t["Umzug.Ablage." + own.Mode];
        }

        Facts = facts;
    }
}

/// <summary>
/// Eine Auswahlmöglichkeit der Ablage: der Wert und sein Text.
/// </summary>
public sealed record PlacementOption(PlacementMode? Mode, string Text);

/// <summary>Eine Zeile der Ablagevorschau.</summary>
public sealed record PlacementPreviewRow(
    string Source, string Target, string DateSource);

/// <summary>
/// Trennt Sammelschlüssel am ersten <c>|</c>: vorn der Wert, hinten der Name.
/// </summary>
/// <remarks>
/// Ein Wert ohne Trennstrich bleibt unverändert.
/// </remarks>
public sealed class SectionNameConverter : System.Windows.Data.IValueConverter
{
    public object Convert(
        object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A missing '|' gives -1, and the value passes through unchanged. Only the first '|'
        // splits, so "1|A|B" becomes "A|B".
        if (value is string text && text.IndexOf('|') is >= 0 and var cut)
        {
            return text[(cut + 1)..];
        }
        return value;
    }

    public object ConvertBack(
        object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
