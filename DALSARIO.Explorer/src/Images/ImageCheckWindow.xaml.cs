/*
 * Scans a folder, and optionally its subfolders, for image files, checks each one with
 * ImageChecker.Check, and lists the results with a preview so that damaged or small images can be
 * marked and deleted. The scan runs on background threads with up to four workers, which only put
 * rows into a ConcurrentQueue and raise a counter. A DispatcherTimer drains that queue on the UI
 * thread through Flush, which adds the rows to the shared collection and refreshes the view, the
 * progress and the summary. _cts is both the cancellation source and the flag that a scan is
 * running: the start button turns into cancel, deleting is refused, and the empty-list texts are
 * held back while it is set.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using DALSARIO.Explorer.Core.FileSystem;
using DALSARIO.Explorer.Core.Images;
using DALSARIO.Explorer.Shell;
using Dalsario.Design;

namespace DALSARIO.Explorer.Images;

/// <summary>
/// Überprüft die Bilder eines Ordners auf Schäden und löscht auf Wunsch
/// die markierten.
/// </summary>
public partial class ImageCheckWindow : Window
{
    /// <summary>
    /// Base folder for the relative folder shown in each row; it is also the fallback when a file
    /// has no directory name.
    /// </summary>
    private readonly string _root;
    /// <summary>
    /// Fragt die Schreibsperre erst, wenn geändert werden soll.
    /// </summary>
    private readonly Func<bool> _changesAllowed;
    /// <summary>
    /// Holds every result row. Rows are subscribed to Row_PropertyChanged in Flush and unsubscribed
    /// again when AfterDelete removes them.
    /// </summary>
    private readonly ObservableCollection<ImageCheckRow> _rows = new();
    /// <summary>
    /// Filtered and sorted view over _rows that the list shows; marking and the empty message work
    /// on this view, while counting works on _rows.
    /// </summary>
    private readonly ListCollectionView _view;
    /// <summary>
    /// Not null only while RunAsync is running, because RunAsync sets it to null in its finally
    /// block.
    /// </summary>
    private CancellationTokenSource? _cts;
    // Geprüft und gefunden werden an verschiedenen Stellen gezählt: das
    // Zeichnen liest den Zähler, während gerade parallel gezählt wird —
    // deshalb hier eine Zahl, die gleichzeitig gelesen und erhöht werden darf.
    private int _checked;
    /// <summary>
    /// Stays 0 while files are still being enumerated, so Flush shows no percentage before the
    /// count is known and never divides by zero.
    /// </summary>
    private int _total;

    // 0 = aus. Kein "ist klein, wenn kürzer als X": ein Foto in Porträtformat
    // zählt nach seiner längeren Seite, also so wie man es im Bildbetrachter
    // sieht.
    private static readonly int[] SmallLimits = { 0, 200, 400, 640, 1024 };

    public ImageCheckWindow(string folder, Func<bool> changesAllowed)
    {
        InitializeComponent();
        _root = folder;
        _changesAllowed = changesAllowed;

        var t = DalsarioTexts.Instance;
        Title = t["Bildpruefung.Titel"];
        FolderText.Text = folder;

        // The entries follow SmallLimits index for index, and SmallLimit reads the limit back by
        // SelectedIndex, so both lists must keep the same order.
        SmallBox.ItemsSource = SmallLimits
            .Select(l => l == 0 ? t["Bildpruefung.KleinAus"] : t.Format("Bildpruefung.KleinPixel", l))
            .ToList();
        // Index 2 selects the 400 pixel limit. Setting it here can already fire Small_Changed,
        // before _view exists, which is why that handler checks for null.
        SmallBox.SelectedIndex = 2;

        // The filter reads the checkbox again on every Refresh, so Filter_Click only has to call
        // Refresh. With the box unchecked every row passes.
        _view = new ListCollectionView(_rows) { Filter = o => !(OnlyProblemsBox.IsChecked ?? false) || ((ImageCheckRow)o).IsProblem };
        _view.SortDescriptions.Add(new SortDescription(nameof(ImageCheckRow.SortKey), ListSortDirection.Ascending));
        // With live sorting off, new rows and changed verdicts take their place only on an
        // explicit Refresh, which Flush and the other handlers call.
        _view.IsLiveSorting = false;
        Results.ItemsSource = _view;

        ShowPreview(null);
        UpdateSummary();
        SetStatus(t["Status.Bereit"], null);

        // Closing the window stops a running scan; RunAsync then ends through its cancellation
        // branch.
        Closing += (_, _) => _cts?.Cancel();
        // Beim Öffnen gleich prüfen.
        Loaded += async (_, _) => await RunAsync();
    }

    /// <summary>
    /// Die gewählte Grenze für "zu klein". 0 heißt: gar nicht erst suchen.
    /// </summary>
    private int SmallLimit => SmallLimits[Math.Max(0, SmallBox.SelectedIndex)];

    // --- Suche ---

    private async void Start_Click(object sender, RoutedEventArgs e)
    {
        // Während der Suche heißt der Knopf "Abbrechen".
        if (_cts is not null)
        {
            // Only requests the stop; RunAsync's finally block restores the button and clears
            // _cts.
            _cts.Cancel();
            return;
        }
        await RunAsync();
    }

    /// <summary>
    /// The results of any earlier run are thrown away before a new scan starts.
    /// </summary>
    private async Task RunAsync()
    {
        var t = DalsarioTexts.Instance;
        _rows.Clear();
        Notice.Visibility = System.Windows.Visibility.Collapsed;
        _checked = 0;
        _total = 0;

        // The source is disposed when RunAsync returns, which comes after the finally block has
        // already set _cts to null.
        using var cts = new CancellationTokenSource();
        _cts = cts;

        StartText.Text = t["Bildpruefung.Abbrechen"];
        // The box stays locked during a scan because the recursive setting is read only once,
        // below.
        SubfoldersBox.IsEnabled = false;

        var recursive = SubfoldersBox.IsChecked ?? false;
        // The limit is taken once here, and every Flush during this run uses it.
        var limit = SmallLimit;

        // Die Prüfung läuft im Hintergrund für sich; die Ergebnisse landen über
        // diese Warteschlange hier und werden vom Zeitgeber im Fenster eingesammelt.
        var found = new ConcurrentQueue<ImageCheckRow>();
        // Background priority on this window's Dispatcher, so Flush always runs on the UI thread
        // and may touch _rows and the controls, which the workers never do.
        var timer = new System.Windows.Threading.DispatcherTimer(TimeSpan.FromMilliseconds(250), System.Windows.Threading.DispatcherPriority.Background, (_, _) => Flush(found, limit), Dispatcher);
        timer.Start();
        // A progress of -1 shows a running bar with no percentage while the files are still being
        // listed.
        SetStatus(t["Bildpruefung.Sucht"], -1);

        try
        {
            // Enumeration runs off the UI thread. The total is known only once the whole list is
            // finished.
            var files = await Task.Run(() => FindImages(_root, recursive, cts.Token), cts.Token);
            _total = files.Count;

            // Each worker checks one file, enqueues its row and then raises _checked with
            // Interlocked, because the UI thread reads the counter at the same time.
            await Parallel.ForEachAsync(files,
                new ParallelOptions { MaxDegreeOfParallelism = 4, CancellationToken = cts.Token },
                (file, ct) =>
                {
                    ct.ThrowIfCancellationRequested();
                    var result = ImageChecker.Check(file.FullName);
                    // For a file directly in the root, GetRelativePath returns ".".
                    var relative = Path.GetRelativePath(_root, file.DirectoryName ?? _root);
                    found.Enqueue(new ImageCheckRow(file.FullName, relative, file.Length, file.LastWriteTimeUtc, result));
                    Interlocked.Increment(ref _checked);
                    return ValueTask.CompletedTask;
                });
        }
        catch (OperationCanceledException)
        {
            // The notice tells how far the scan got, for example 120 of 500. The rows that are
            // already checked stay in the list.
            ShowNotice("Dalsario.Hinweis", "Dalsario.Symbol.Hinweis", t["Bildpruefung.AbgebrochenTitel"],
                t.Format("Bildpruefung.AbgebrochenText", _checked, _total));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Catches errors such as a root folder that has vanished or can't be read. Unreadable
            // entries below the root are already skipped by IgnoreInaccessible.
            ShowNotice("Dalsario.Hinweis.Fehler", "Dalsario.Symbol.Fehler", t["Bildpruefung.FehlerTitel"], ex.Message);
        }
        finally
        {
            // The timer is stopped first and Flush runs once more, so rows queued after the last
            // tick are not lost.
            timer.Stop();
            Flush(found, limit);
            // Cleared before UpdateSummary, so that call can now show the end-of-scan texts such
            // as "no images" or "all good".
            _cts = null;
            UpdateSummary();
            // A first row is selected only when nothing is selected yet, so a selection made
            // during the scan is kept.
            if (Results.SelectedItem is null && _view.Count > 0)
            {
                Results.SelectedIndex = 0;
            }
            StartText.Text = t["Bildpruefung.Starten"];
            SubfoldersBox.IsEnabled = true;
            SetStatus(t["Status.Bereit"], null);
        }
    }

    /// <summary>
    /// Sammelt die Bilddateien. Systemdateien und Stellvertreter-Ordner
    /// (Reparse-Punkte) werden übersprungen, damit eine Datei nicht doppelt auftaucht.
    /// </summary>
    private static List<FileInfo> FindImages(string root, bool recursive, CancellationToken ct)
    {
        // Skipping reparse points keeps the walk from following linked folders, so the same file
        // does not turn up twice.
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = recursive,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.System | FileAttributes.ReparsePoint
        };

        var files = new List<FileInfo>();
        foreach (var info in new DirectoryInfo(root).EnumerateFiles("*", options))
        {
            // Cancelling is checked for each entry, which stops long walks through large trees.
            ct.ThrowIfCancellationRequested();
            // Only the file name decides here; the contents are read later by ImageChecker.Check.
            if (ImageChecker.IsImage(info.Name))
            {
                files.Add(info);
            }
        }
        return files;
    }

    /// <summary>Holt die fertigen Ergebnisse aus der Warteschlange ins Fenster.</summary>
    private void Flush(ConcurrentQueue<ImageCheckRow> found, int limit)
    {
        var changed = false;
        while (found.TryDequeue(out var row))
        {
            // The small flag is set before the row is added, so the filter, the sort and the
            // summary count see it at once.
            row.IsSmall = IsSmall(row, limit);
            row.PropertyChanged += Row_PropertyChanged;
            _rows.Add(row);
            changed = true;
        }
        if (changed)
        {
            // Refresh is called only when rows were added, because each Refresh sorts and filters
            // the whole view again.
            _view.Refresh();
        }

        // For example, 50 of 200 files checked gives 0.25 as the progress value.
        if (_cts is not null && _total > 0)
        {
            var t = DalsarioTexts.Instance;
            SetStatus(t.Format("Bildpruefung.Prueft", _checked, _total), (double)_checked / _total);
        }
        UpdateSummary();
    }

    /// <summary>
    /// The longer side decides. With a limit of 400, an image of 300×500 is not small (500 ≥ 400)
    /// but one of 300×350 is. A width of 0 or a limit of 0 never counts as small.
    /// </summary>
    private static bool IsSmall(ImageCheckRow row, int limit) =>
        limit > 0 && row.Result.Width > 0 && Math.Max(row.Result.Width, row.Result.Height) < limit;

    // --- Anzeige, Filter, Auswahl ---

    private void Small_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Kommt schon beim Aufbauen des Fensters, ehe alles da ist.
        if (_view is null)
        {
            return;
        }
        // The current selection is applied to all rows, including those hidden by the filter.
        foreach (var row in _rows)
        {
            row.IsSmall = IsSmall(row, SmallLimit);
        }
        _view.Refresh();
        UpdateSummary();
    }

    private void Filter_Click(object sender, RoutedEventArgs e)
    {
        _view.Refresh();
        UpdateSummary();
    }

    private void Row_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only a change of the mark matters here, since it changes the marked count and whether
        // the delete buttons are enabled.
        if (e.PropertyName == nameof(ImageCheckRow.IsMarked))
        {
            UpdateMarked();
        }
    }

    private void UpdateSummary()
    {
        var t = DalsarioTexts.Instance;
        // An empty collection shows "no images" only once the scan is over; while it runs, nothing
        // is shown.
        if (_rows.Count == 0)
        {
            SummaryText.Text = "";
            EmptyText.Text = _cts is null ? t["Bildpruefung.KeineBilder"] : "";
            UpdateMarked();
            return;
        }

        SummaryText.Text = t.Format("Bildpruefung.Zusammenfassung",
            _rows.Count, Count(ImageVerdict.Good), _rows.Count(r => r.IsSmall),
            Count(ImageVerdict.Flawed), Count(ImageVerdict.Damaged) + Count(ImageVerdict.MostlyLost), Count(ImageVerdict.Unreadable),
            Count(ImageVerdict.Unchecked));

        // Eine leere Liste kann erwartet sein — nach der Suche heißt sie
        // "Alles in Ordnung".
        EmptyText.Text = _view.Count == 0 && _cts is null ? t["Bildpruefung.AllesGut"] : "";
        UpdateMarked();

        // Counts over all rows, not only the visible ones. Damaged and MostlyLost are added
        // together into one figure above.
        int Count(ImageVerdict v) => _rows.Count(r => r.Result.Verdict == v);
    }

    /// <summary>
    /// These marking actions only add marks, so marks that are already set stay in place.
    /// </summary>
    private void MarkLost_Click(object sender, RoutedEventArgs e) => Mark(r => r.Result.Verdict is ImageVerdict.Damaged or ImageVerdict.MostlyLost);
    private void MarkUnreadable_Click(object sender, RoutedEventArgs e) => Mark(r => r.Result.Verdict == ImageVerdict.Unreadable);
    private void MarkSmall_Click(object sender, RoutedEventArgs e) => Mark(r => r.IsSmall);
    private void MarkNone_Click(object sender, RoutedEventArgs e)
    {
        // Clears marks on every row, including rows the filter hides, unlike Mark.
        foreach (var row in _rows)
        {
            row.IsMarked = false;
        }
    }

    /// <summary>Setzt das Häkchen bei allen angezeigten Zeilen, auf die die Regel zutrifft.</summary>
    private void Mark(Func<ImageCheckRow, bool> rule)
    {
        // Goes through the view, so rows hidden by "only problems" are not marked.
        foreach (var row in _view.Cast<ImageCheckRow>().Where(rule))
        {
            row.IsMarked = true;
        }
    }

    private void UpdateMarked()
    {
        // Counts the marks over all rows, hidden ones too, and adds up their file sizes for the
        // text.
        var marked = _rows.Where(r => r.IsMarked).ToList();
        MarkedText.Text = marked.Count == 0
            ? ""
            : DalsarioTexts.Instance.Format("Bildpruefung.Markiert", marked.Count, ByteSize.Format(marked.Sum(r => r.Length), System.Globalization.CultureInfo.CurrentCulture));
        RecycleButton.IsEnabled = PermanentButton.IsEnabled = marked.Count > 0;
    }

    // --- Löschen ---

    /// <summary>
    /// Nimmt die zu löschenden Bilder — falls es denn einen Sinn hat und der
    /// Ordner frei gegeben ist. Gibt sonst null zurück.
    /// </summary>
    private List<ImageCheckRow>? MarkedForDelete()
    {
        var marked = _rows.Where(r => r.IsMarked).ToList();
        // Nothing is deleted while a scan is running, because the rows are still changing then.
        if (marked.Count == 0 || _cts is not null)
        {
            return null;
        }
        // Erst hier, wo wirklich gelöscht werden soll.
        return _changesAllowed() ? marked : null;
    }

    private void Recycle_Click(object sender, RoutedEventArgs e)
    {
        var marked = MarkedForDelete();
        if (marked is null)
        {
            return;
        }
        // After the shell call, every marked file that no longer exists counts as removed,
        // whatever the dialog did with the others.
        ShellOperations.Delete(this, marked.Select(r => r.Path).ToList(), false);
        AfterDelete(marked, marked.Where(r => !File.Exists(r.Path)).ToList(), false);
    }

    private void Permanent_Click(object sender, RoutedEventArgs e)
    {
        var marked = MarkedForDelete();
        if (marked is null)
        {
            return;
        }
        var t = DalsarioTexts.Instance;
        // The default button is No. Underscores are taken out of the text before it is used as the
        // box title.
        var answer = MessageBox.Show(this, t.Format("Bildpruefung.EndgueltigFrage", marked.Count, ByteSize.Format(marked.Sum(r => r.Length), System.Globalization.CultureInfo.CurrentCulture)),
            t["Bildpruefung.Endgueltig"].Replace("_", "", StringComparison.Ordinal), MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
        if (answer != MessageBoxResult.Yes)
        {
            return;
        }

        var removed = new List<ImageCheckRow>();
        foreach (var row in marked)
        {
            try
            {
                // A file is skipped when it is gone, its size differs, or its write time is more
                // than 2 seconds off. For example, a file found at 12:00:00 and now dated 12:00:03
                // is kept.
                var info = new FileInfo(row.Path);
                // Nur löschen, was auch noch so ist, wie es gefunden worden ist.
                if (!info.Exists || info.Length != row.Length || Math.Abs((info.LastWriteTimeUtc - row.ModifiedUtc).TotalSeconds) > 2)
                {
                    continue;
                }
                // The read-only flag is cleared first, because deleting a read-only file fails.
                if (info.IsReadOnly)
                {
                    info.IsReadOnly = false;
                }
                info.Delete();
                removed.Add(row);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        // Files that were skipped or that failed stay in the list and are reported as not deleted.
        AfterDelete(marked, removed, true);
    }

    /// <summary>
    /// Only the rows actually removed leave the list. The notice turns into a warning as soon as
    /// fewer files were deleted than were marked.
    /// </summary>
    private void AfterDelete(List<ImageCheckRow> marked, List<ImageCheckRow> removed, bool permanently)
    {
        var t = DalsarioTexts.Instance;
        foreach (var row in removed)
        {
            row.PropertyChanged -= Row_PropertyChanged;
            _rows.Remove(row);
        }
        _view.Refresh();
        UpdateSummary();
        // The selection may have moved to another row, or to none, after rows were removed.
        ShowPreview(Results.SelectedItem as ImageCheckRow);

        var size = ByteSize.Format(removed.Sum(r => r.Length), System.Globalization.CultureInfo.CurrentCulture);
        var text = t.Format(permanently ? "Bildpruefung.GeloeschtEndgueltig" : "Bildpruefung.GeloeschtPapierkorb", removed.Count, size);
        if (removed.Count < marked.Count)
        {
            text += " " + t.Format("Bildpruefung.NichtGeloescht", marked.Count - removed.Count);
        }
        ShowNotice(removed.Count < marked.Count ? "Dalsario.Hinweis.Warnung" : "Dalsario.Hinweis.Erfolg",
            removed.Count < marked.Count ? "Dalsario.Symbol.Warnung" : "Dalsario.Symbol.Erfolg",
            t["Bildpruefung.GeloeschtTitel"], text);
    }

    /// <summary>Ein Doppelklick öffnet das Bild.</summary>
    private void Results_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // The check covers files deleted or moved since the scan.
        if (Results.SelectedItem is ImageCheckRow row && File.Exists(row.Path))
        {
            ShellOperations.Open(row.Path);
        }
    }

    // --- Vorschau ---

    private void Results_SelectionChanged(object sender, SelectionChangedEventArgs e) =>
        ShowPreview(Results.SelectedItem as ImageCheckRow);

    /// <summary>
    /// Zeigt das Bild verkleinert, dazu was damit ist — und wo der Schaden anfängt.
    ///
    /// Das Bild wird beim Laden ganz eingelesen, damit die Datei danach nicht
    /// geöffnet bleibt und weiter gelöscht werden kann.
    /// </summary>
    private void ShowPreview(ImageCheckRow? row)
    {
        var t = DalsarioTexts.Instance;
        // Reset first, so a failed load does not leave the previous image or its damage mark on
        // screen.
        PreviewImage.Source = null;
        DamageShade.Visibility = DamageLine.Visibility = System.Windows.Visibility.Collapsed;

        if (row is null)
        {
            PreviewTitle.Text = "";
            PreviewInfo.Text = "";
            PreviewEmpty.Text = t["Bildpruefung.VorschauLeer"];
            return;
        }

        PreviewTitle.Text = row.Name;
        PreviewEmpty.Text = "";
        var lines = new List<string>
        {
            row.VerdictText + " · " + t.Format("Bildpruefung.ErhaltenText", row.IntactText),
            row.PixelText + " · " + row.SizeText
        };
        if (row.ReasonText.Length > 0)
        {
            lines.Add(row.ReasonText);
        }
        lines.Add(row.Path);
        PreviewInfo.Text = string.Join("\n", lines);

        try
        {
            var bitmap = new System.Windows.Media.Imaging.BitmapImage();
            // The sharing flags let other programs write to or delete the file while it is being
            // read. Because of OnLoad, the pixels are read in full before the stream is closed at
            // the end of the try block.
            using var stream = new FileStream(row.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            bitmap.BeginInit();
            bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bitmap.CreateOptions = System.Windows.Media.Imaging.BitmapCreateOptions.IgnoreColorProfile;
            // Only the width is set, so the height is scaled to keep the image's proportions.
            bitmap.DecodePixelWidth = 600;
            bitmap.StreamSource = stream;
            bitmap.EndInit();
            // Freezing makes the bitmap read-only.
            bitmap.Freeze();

            PreviewImage.Source = bitmap;
            // The element gets the decoded pixel size, which keeps the damage overlay below in the
            // same coordinates.
            PreviewImage.Width = bitmap.PixelWidth;
            PreviewImage.Height = bitmap.PixelHeight;

            // Wo es bricht: was bis dahin steht, ist in Ordnung.
            // Die Höhe wird mit der Höhe des Vorschaubildes umgerechnet — das Foto
            // kann selbst größer sein als die verkleinerte Vorschau.
            if (row.Result.IntactRows is { } intact && row.Result.Height > 0 && intact < row.Result.Height && row.Result.Problem != ImageProblem.None)
            {
                // For example, a photo 3000 rows high with 1500 intact rows and a preview 450
                // pixels high puts the break at 225.
                var intactOnScreen = bitmap.PixelHeight * (double)intact / row.Result.Height;
                DamageLine.Width = DamageShade.Width = bitmap.PixelWidth;
                // The line sits 1.5 pixels above the break so it lies over the boundary, and it is
                // clamped at 0 at the top edge.
                DamageLine.Margin = new System.Windows.Thickness(0, Math.Max(0, intactOnScreen - 1.5), 0, 0);
                DamageShade.Margin = new System.Windows.Thickness(0, intactOnScreen, 0, 0);
                // The shade covers everything from the break down to the bottom edge.
                DamageShade.Height = Math.Max(0, bitmap.PixelHeight - intactOnScreen);
                DamageShade.Visibility = DamageLine.Visibility = System.Windows.Visibility.Visible;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException
            or InvalidOperationException or ArgumentException or System.Runtime.InteropServices.COMException
            or FileFormatException)
        {
            // The text details stay visible; only the picture is replaced by the note.
            PreviewEmpty.Text = t["Bildpruefung.KeineVorschau"];
        }
    }

    // --- Fußzeile ---

    private void SetStatus(string text, double? progress)
    {
        StatusText.Text = text;
        // Null hides the bar, a negative value shows it running with no end, and any other value
        // is passed on as the fraction done.
        StatusProgress.Visibility = progress is null ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        StatusProgress.IsIndeterminate = progress is < 0;
        StatusProgress.Value = progress is null or < 0 ? 0 : progress.Value;
    }

    private void ShowNotice(string style, string symbol, string title, string text)
    {
        Notice.Style = (Style)FindResource(style);
        NoticeSymbol.Text = (string)FindResource(symbol);
        NoticeTitle.Text = title;
        NoticeText.Text = text;
        // The notice stays visible until RunAsync hides it again at the start of the next scan.
        Notice.Visibility = System.Windows.Visibility.Visible;
    }
}
