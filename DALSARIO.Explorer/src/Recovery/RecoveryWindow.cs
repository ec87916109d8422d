/*
 * Runs a read-only recovery window over a disk or partition byte source. The constructor opens the
 * root source, tries to read it as NTFS, fills the scope and filter boxes, and starts two
 * background channel readers (image details and thumbnails) plus a one-second timer that rebuilds
 * groups when flagged dirty. Picking a scope swaps the source being scanned and resets all
 * results. The NTFS listing, signature carving and recovery share one cancellation source in _cts.
 * Recovery writes the selected files into a chosen folder that must not lie on a drive letter of
 * the scanned disk, then opens that folder.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Dalsario.Design;
using DALSARIO.Explorer.Core.FileSystem;
using DALSARIO.Explorer.Core.Hex;
using DALSARIO.Explorer.Core.Recovery;
using DALSARIO.Explorer.Core.Recovery.Carving;
using DALSARIO.Explorer.Core.Recovery.Ntfs;
using DALSARIO.Explorer.Core.Storage;
using Microsoft.Win32;

namespace DALSARIO.Explorer.Recovery;

public partial class RecoveryWindow : Window
{
    public RecoveryWindow(RecoveryTarget target)
    {
        _target = target;
        _root = target.Open();
        _source = _root;
        // A null result means the source is not readable as NTFS. Later in the constructor that
        // disables the deleted-file scan and switches to the carving tab.
        _volume = NtfsVolume.TryOpen(_root);

        // XAML can raise check and selection events while it loads. CarveFilter_Changed,
        // Thumbs_Changed and FreeOnly_Changed return early while their view or controls are still
        // null.
        InitializeComponent();
        // Runs before any scope selection is handled. BuildScopes sets _scopeLoading itself, so
        // Scope_Changed ignores the initial selection.
        BuildScopes();

        DalsarioTexts texts = DalsarioTexts.Instance;
        Title = texts.Format("Rettung.Fenstertitel", target.Title);
        Heading.Text = target.Title;
        ShowNotice("Dalsario.Hinweis", "Dalsario.Symbol.Hinweis", texts["Rettung.NurLesenTitel"], texts["Rettung.NurLesen"]);
        DeletedEmpty.Text = _volume == null ? texts["Rettung.KeinNtfs"] : texts["Rettung.GeloeschtStart"];
        DeletedScanButton.IsEnabled = _volume != null;
        CarvedEmpty.Text = texts["Rettung.ScanStart"];
        if (_volume == null)
        {
            Tabs.SelectedItem = CarveTab;
        }

        SetStatus(texts["Status.Bereit"]);
        // The list binds to the default view so that Matches filters by kind, minimum size and
        // selected group without copying rows. Once _carvedView is set, CarveFilter_Changed and
        // Group_Changed stop returning early, so selections made below can refresh it.
        _carvedView = CollectionViewSource.GetDefaultView(_carved);
        _carvedView.Filter = o => o is CarvedRow r && Matches(r);
        CarvedList.ItemsSource = _carvedView;
        // Size choices carry a byte threshold and a null key. MinSize reads the threshold from the
        // selected item.
        MinSizeBox.ItemsSource = new[]
        {
            new CarveChoice(null, 0, texts["Rettung.Gliederung.AlleGroessen"]),
            new CarveChoice(null, 10 * 1024, texts.Format("Rettung.Gliederung.Ab", "10 KB")),
            new CarveChoice(null, 100 * 1024, texts.Format("Rettung.Gliederung.Ab", "100 KB")),
            new CarveChoice(null, 1024 * 1024, texts.Format("Rettung.Gliederung.Ab", "1 MB"))
        };
        // Preselects the 10 KB entry, so smaller finds are hidden until the user picks all sizes.
        MinSizeBox.SelectedIndex = 1;
        // Group choices carry only a mode key, which GroupMode and GroupKey read. "camera" is the
        // default and also the fallback when nothing is selected.
        GroupBox.ItemsSource = new[]
        {
            new CarveChoice("camera", 0, texts["Rettung.Gruppe.Kamera"]),
            new CarveChoice("area", 0, texts["Rettung.Gruppe.Bereich"]),
            new CarveChoice("kind", 0, texts["Rettung.Gruppe.Art"]),
            new CarveChoice("size", 0, texts["Rettung.Gruppe.Bildmass"])
        };
        GroupBox.SelectedIndex = 0;
        // Progress callbacks and detail loading only set _groupsDirty. This tick coalesces them,
        // so UpdateGroups runs at most once per second however many rows arrive.
        _groupTimer.Tick += (_, _) =>
        {
            if (_groupsDirty)
            {
                _groupsDirty = false;
                UpdateGroups();
            }
        };
        _groupTimer.Start();
        // Both consumer loops run on the thread pool until _closing is cancelled. UpdateKinds
        // between them fills the kind box with only the "all" entry, because no rows exist yet.
        _ = Task.Run(() => LoadDetailsAsync(_closing.Token));
        UpdateKinds();
        _ = Task.Run(() => LoadThumbnailsAsync(_closing.Token));
        // On close, any running scan or recovery is cancelled, the background loops and the timer
        // are stopped, and the root source is disposed. Slice sources only wrap _root.
        Closed += (_, _) =>
        {
            _cts?.Cancel();
            _closing.Cancel();
            _groupTimer.Stop();
            _root.Dispose();
        };
    }

    // ===================================================================================== Geltungsbereich

    private void BuildScopes()
    {
        DalsarioTexts texts = DalsarioTexts.Instance;
        // The first entry always spans the whole source with Whole set. It is labelled as the
        // whole disk, or as the target partition when the target is one.
        _scopes.Clear();
        _scopes.Add(new ScopeChoice(
            _target.Partition == null
                ? texts.Format("Rettung.Bereich.Ganz", ByteSize.Format(_root.Length, CultureInfo.CurrentCulture))
                : texts.Format("Rettung.Bereich.Partition", PartitionText(_target.Partition)),
            0, _root.Length, Whole: true));
        // Only a whole-disk target lists its partitions as extra scopes. They are sorted by
        // offset, and empty ones or ones ending beyond the readable length are skipped.
        if (_target.Partition == null)
        {
            foreach (PartitionInfo partition in _target.Disk.Partitions
                .Where(p => p.Size > 0 && p.Offset + p.Size <= _root.Length).OrderBy(p => p.Offset))
            {
                _scopes.Add(new ScopeChoice(
                    texts.Format("Rettung.Bereich.Partition", PartitionText(partition)),
                    partition.Offset, partition.Size, Whole: false));
            }
        }

        // _scopeLoading keeps Scope_Changed quiet while the list is rebound. Setting null first
        // forces the combo box to rebuild from the same list instance. The box is enabled only
        // when more than one scope exists.
        _scopeLoading = true;
        ScopeBox.ItemsSource = null;
        ScopeBox.ItemsSource = _scopes;
        ScopeBox.SelectedIndex = 0;
        ScopeBox.IsEnabled = _scopes.Count > 1;
        _scopeLoading = false;
    }

    /// <summary>
    /// Joins drive letter with label, file system and size, e.g. "E: Data · NTFS · 500 GB". An
    /// empty label falls back to a numbered partition name, and Where drops an empty file-system
    /// part.
    /// </summary>
    private static string PartitionText(PartitionInfo partition)
    {
        return string.Join(" · ", new[]
        {
            $"{(partition.DriveLetter is { } letter ? letter + ": " : "")}{(partition.Label.Length > 0 ? partition.Label : DalsarioTexts.Instance.Format("Erfassen.Partition", partition.Number))}",
            partition.FileSystem,
            ByteSize.Format(partition.Size, CultureInfo.CurrentCulture)
        }.Where(s => s.Length > 0));
    }

    private void Scope_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Ignores programmatic changes made while lists are being rebound, and empty selections.
        if (_scopeLoading || ScopeBox.SelectedItem is not ScopeChoice choice)
        {
            return;
        }

        DalsarioTexts texts = DalsarioTexts.Instance;
        // _cts is set only while a scan or recovery runs. The selection is put back to the removed
        // item (or the first scope) under _scopeLoading, so this handler does not re-enter and the
        // running scan keeps its source.
        if (_cts != null)
        {
            // Mitten in einem Scan hilft nur noch abbrechen.
            _scopeLoading = true;
            ScopeBox.SelectedItem = e.RemovedItems.OfType<ScopeChoice>().FirstOrDefault() ?? _scopes[0];
            _scopeLoading = false;
            return;
        }

        // Der ganze Datenträger wird nicht noch einmal umhüllt.
        _source = choice.Whole ? _root : new SliceByteSource(_root, choice.Start, choice.Length);
        // _scopeStart is the slice's offset within _root. OfferPartitionAsync adds it to offsets
        // of partitions found by carving, so that new scopes are again relative to _root.
        _scopeStart = choice.Whole ? 0 : choice.Start;
        // Found partitions that can be opened carry AllFiles, so their NTFS listing shows all
        // files rather than only deleted ones. The tab header and the empty text follow this flag.
        _allFiles = choice.AllFiles;
        // The NTFS volume is reopened on the new source. All results, kind counts and the group
        // selection are then reset, so nothing from the previous scope stays visible.
        _volume = NtfsVolume.TryOpen(_source);
        _deleted = [];
        ApplyDeletedFilter();
        DeletedCard.Visibility = CarveCard.Visibility = Visibility.Collapsed;
        _carved.Clear();
        _kinds.Clear();
        _group = null;
        UpdateKinds();
        UpdateGroups();
        CountText.Text = "";
        DeletedTab.Header = texts[_allFiles ? "Rettung.ReiterAlle" : "Rettung.ReiterGeloescht"];
        DeletedEmpty.Text = _volume == null
            ? texts["Rettung.KeinNtfs"]
            : texts[_allFiles ? "Rettung.AlleStart" : "Rettung.GeloeschtStart"];
        DeletedScanButton.IsEnabled = _volume != null;
        CarvedEmpty.Text = texts["Rettung.ScanStart"];
        Tabs.SelectedItem = _volume == null ? CarveTab : DeletedTab;
        Heading.Text = choice.Whole ? _target.Title : _target.Title + " · " + choice.Text;
        // Resets the free-space hint, which a previous scan may have replaced with its summary.
        FreeOnly_Changed(this, new RoutedEventArgs());
    }

    /// <summary>
    /// Bietet eine in diesem Bereich gefundene Partition als Geltungsbereich an – damit ist sie danach
    /// benannt, geöffnet und durchsuchbar, als wäre sie schon angeschlossen.
    /// </summary>
    private async Task OfferPartitionAsync(IByteSource scanned, long scannedStart, FoundBootSector boot)
    {
        DalsarioTexts texts = DalsarioTexts.Instance;
        FoundPartition? partition;
        try
        {
            // Resolution reads the scanned source, so it runs on the thread pool. Read or argument
            // errors simply drop the offer.
            partition = await Task.Run(() => PartitionFinder.Resolve(scanned, boot));
        }
        catch (Exception exception) when (exception is IOException or ArgumentException or UnauthorizedAccessException)
        {
            return;
        }

        if (partition == null)
        {
            return;
        }

        // partition.Start is relative to the scanned source. Example: scanning a slice that begins
        // 1 GB into the disk and resolving a partition at 200 MB gives 1.2 GB relative to _root.
        long start = scannedStart + partition.Start;
        // When the target is itself a partition, offset 0 is that partition, so it is not offered
        // again.
        if (_scopes.Any(s => !s.Whole && s.Start == start) ||
            (_target.Partition != null && start == 0))
        {
            // Dieselbe Partition haben wir schon – nicht jede erneut anbieten.
            return;
        }

        // Any file system other than NTFS and FAT32 is labelled exFAT.
        string fileSystem = partition.FileSystem switch
        {
            FoundFileSystem.Ntfs => "NTFS",
            FoundFileSystem.Fat32 => "FAT32",
            _ => "exFAT"
        };
        string text = texts.Format("Rettung.Bereich.Gefunden", fileSystem,
            ByteSize.Format(partition.Length, CultureInfo.CurrentCulture),
            ByteSize.Format(start, CultureInfo.CurrentCulture));
        if (partition.FromBackup)
        {
            text += " · " + texts["Rettung.Bereich.Sicherung"];
        }

        if (!partition.CanOpen)
        {
            // Gefunden und durchsuchbar, aber nicht zu öffnen.
            text += " · " + texts["Rettung.Bereich.NurScan"];
        }
        // The fifth argument becomes AllFiles. Choosing an openable found partition therefore
        // lists all of its files.
        _scopes.Add(new ScopeChoice(text, start, partition.Length, false, partition.CanOpen));

        // This runs on the UI thread after the await. The current selection is kept and
        // Scope_Changed is suppressed, so offering a new scope during a scan does not switch
        // sources.
        object? selected = ScopeBox.SelectedItem;
        _scopeLoading = true;
        ScopeBox.ItemsSource = null;
        ScopeBox.ItemsSource = _scopes;
        ScopeBox.SelectedItem = selected;
        ScopeBox.IsEnabled = true;
        _scopeLoading = false;

        ShowNotice("Dalsario.Hinweis.Erfolg", "Dalsario.Symbol.Erfolg", texts["Rettung.PartitionGefundenTitel"],
            texts.Format(partition.CanOpen ? "Rettung.PartitionGefunden" : "Rettung.PartitionGefundenNurScan", text));
    }

    // ===================================================================================== Gelöschte

    private async void DeletedScan_Click(object sender, RoutedEventArgs e)
    {
        // While any operation holds _cts, a click on this button acts as cancel: CancelRunning
        // cancels and returns true, and the running scan's own finally restores the button.
        if (_volume == null || CancelRunning())
        {
            return;
        }

        DalsarioTexts texts = DalsarioTexts.Instance;
        // Start stores the source in _cts and relabels the button. The inner finally's Finish
        // clears _cts, and the outer finally disposes the source.
        CancellationTokenSource cts = Start(DeletedScanButton);
        try
        {
            Stopwatch clock = Stopwatch.StartNew();
            // Shared with the progress closure, so a cancelled scan freezes the bar at the last
            // reported fraction.
            double fraction = 0;
            ShowProgress(DeletedCard, DeletedProgressTitle, texts["Rettung.Fortschritt.Tabelle"]);
            SetStatus(texts["Rettung.Fortschritt.Tabelle"]);
            // A Progress<T> created on the UI thread posts callbacks back to it, so controls are
            // set directly. Example: record 25,000 of 100,000 gives 0.25, shown as 25 %. A record
            // count of 0 gives 0.
            IProgress<NtfsScanProgress> progress = new Progress<NtfsScanProgress>(p =>
            {
                fraction = p.RecordCount <= 0 ? 0 : Math.Min(1, (double)p.Record / p.RecordCount);
                DeletedBar.Value = fraction;
                DeletedPercent.Text = fraction.ToString("P0", CultureInfo.CurrentCulture);
                DeletedProgressText.Text = texts.Format("Rettung.Fortschritt.Eintraege", p.Record, p.RecordCount) +
                    Remaining(clock.Elapsed, fraction);
                DeletedFoundText.Text = texts.Format("Rettung.Fortschritt.Geloescht", p.FoundCount);
            });
            try
            {
                IReadOnlyList<DeletedFile> deleted = await _volume.FindDeletedAsync(progress, cts.Token, _allFiles);
                // Rows replace the previous list entirely. ApplyDeletedFilter then applies the
                // current text and condition filters to them.
                _deleted = deleted.Select(f => new DeletedRow(f)).ToList();
                ApplyDeletedFilter();
                DoneProgress(DeletedProgressTitle, DeletedBar, DeletedPercent, DeletedProgressText, 1,
                    texts.Format("Rettung.Fortschritt.Fertig", Elapsed(clock.Elapsed)));
                DeletedFoundText.Text = texts.Format("Rettung.Fortschritt.Geloescht", deleted.Count);
                SetStatus(texts["Status.Bereit"]);
            }
            catch (OperationCanceledException)
            {
                DoneProgress(DeletedProgressTitle, DeletedBar, DeletedPercent, DeletedProgressText, fraction,
                    texts["Rettung.Fortschritt.TabelleAbgebrochen"]);
                SetStatus(texts["Rettung.Abgebrochen"]);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                ShowNotice("Dalsario.Hinweis.Fehler", "Dalsario.Symbol.Fehler", texts["Rettung.LesefehlerTitel"], exception.Message);
                SetStatus(texts["Status.Bereit"]);
            }
            finally
            {
                Finish(DeletedScanButton, texts["Rettung.SucheStarten"]);
            }
        }
        finally
        {
            cts?.Dispose();
        }
    }

    // ===================================================================================== Suchen

    private async void CarveScan_Click(object sender, RoutedEventArgs e)
    {
        if (CancelRunning())
        {
            return;
        }

        DalsarioTexts texts = DalsarioTexts.Instance;
        using CancellationTokenSource cts = Start(CarveScanButton);
        // Local aliases of the bound collections. Clearing rows also empties the filtered view.
        ObservableCollection<CarvedRow> rows = _carved;
        Dictionary<string, int> kinds = _kinds;
        rows.Clear();
        kinds.Clear();
        // A negative end makes the first find open area 1.
        _areaEnd = -1;
        _areaNumber = 0;
        // The sector size is floored at 512 before it is handed to every row.
        int sectorSize = Math.Max(512, _source.SectorSize);
        // Captured so that callbacks and partition offers use the source and offset the scan
        // started with.
        IByteSource scanned = _source;
        long scannedStart = _scopeStart;
        CarvedEmpty.Text = "";
        IReadOnlyList<ScanRange>? ranges = null;
        long scanTotal = scanned.Length;
        // Free-space mode first computes the unallocated ranges on the thread pool. The scan is
        // then restricted to them, and scanTotal becomes the free byte count shown when the scan
        // finishes.
        if (FreeOnlyBox.IsChecked == true)
        {
            SetStatus(texts["Rettung.Frei.Liest"], -1);
            try
            {
                FreeSpaceResult free = await Task.Run(() => ComputeFree(scanned, cts.Token), cts.Token);
                ranges = free.Ranges;
                scanTotal = free.Free;
                FreeText.Text = FreeSummary(free);
            }
            catch (OperationCanceledException)
            {
                // Cancelling during the free-space phase ends before the progress card is shown.
                Finish(CarveScanButton, texts["Rettung.ScanStarten"]);
                SetStatus(texts["Rettung.Abgebrochen"]);
                return;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
            {
                // On a read error, ranges stays null, so the whole source is scanned and only the
                // hint shows the error.
                FreeText.Text = texts.Format("Rettung.Frei.Fehler", exception.Message);
            }
        }
        Stopwatch clock = Stopwatch.StartNew();
        double fraction = 0;
        long done = 0;
        ShowProgress(CarveCard, CarveProgressTitle, texts["Rettung.Fortschritt.Scan"]);
        SetStatus(texts["Rettung.Fortschritt.Scan"]);
        IProgress<CarveProgress> progress = new Progress<CarveProgress>(p =>
        {
            foreach (CarvedFile file in p.NewFiles)
            {
                // A new area starts at the first find, or when the gap after the furthest-reaching
                // previous find exceeds AreaGap (64 MiB). Example: a 2 MB find at 10 MB, then one
                // at 50 MB (gap 38 MB) share an area. A find at 200 MB opens the next area, named
                // with its offset.
                if (_areaEnd < 0 || file.Offset - _areaEnd > AreaGap)
                {
                    _areaNumber++;
                    _area = texts.Format("Rettung.Gruppe.BereichName", _areaNumber,
                        ByteSize.Format(file.Offset, CultureInfo.CurrentCulture));
                }

                // Max keeps a small find nested inside a larger one from pulling the area end
                // back.
                _areaEnd = Math.Max(_areaEnd, file.Offset + file.Length);
                CarvedRow row = new(file, sectorSize, RequestThumbnail, _area);
                rows.Add(row);
                // Only images are queued for reading camera details and dimensions. The channel is
                // unbounded, so TryWrite does not block the UI thread.
                if (FileCarver.IsImage(file))
                {
                    _detailQueue.Writer.TryWrite(row);
                }

                kinds[file.Kind] = kinds.GetValueOrDefault(file.Kind) + 1;
            }

            // The kind box is refreshed only when this batch brought files. Group rebuilding is
            // left to the timer through _groupsDirty.
            if (p.NewFiles.Count > 0)
            {
                UpdateKinds();
                _groupsDirty = true;
            }

            foreach (FoundBootSector boot in p.NewBootSectors)
            {
                // Fire-and-forget. Each offer resolves on its own and adds a scope when it
                // succeeds.
                _ = OfferPartitionAsync(scanned, scannedStart, boot);
            }

            done = p.Offset;
            // Example: 3 GB read of 12 GB gives 25 %. The speed is bytes read per elapsed second,
            // shown as "…" during the first second.
            fraction = p.Length <= 0 ? 0 : Math.Min(1, (double)p.Offset / p.Length);
            CarveBar.Value = fraction;
            CarvePercent.Text = fraction.ToString("P0", CultureInfo.CurrentCulture);
            string speed = clock.Elapsed.TotalSeconds < 1
                ? "…"
                : ByteSize.Format((long)(p.Offset / clock.Elapsed.TotalSeconds), CultureInfo.CurrentCulture);
            CarveProgressText.Text = texts.Format("Rettung.Fortschritt.Gelesen",
                ByteSize.Format(p.Offset, CultureInfo.CurrentCulture),
                ByteSize.Format(p.Length, CultureInfo.CurrentCulture),
                speed) + Remaining(clock.Elapsed, fraction);
            CarveFoundText.Text = Found(rows.Count, kinds);
            CountText.Text = texts.Format("Rettung.Anzahl", rows.Count);
        });
        try
        {
            // Null ranges means the whole scanned source is read.
            await FileCarver.ScanAsync(scanned, progress, cts.Token, ranges);
            DoneProgress(CarveProgressTitle, CarveBar, CarvePercent, CarveProgressText, 1,
                texts.Format("Rettung.Fortschritt.ScanFertig",
                    ByteSize.Format(scanTotal, CultureInfo.CurrentCulture), Elapsed(clock.Elapsed)));
            SetStatus(texts["Status.Bereit"]);
        }
        catch (OperationCanceledException)
        {
            DoneProgress(CarveProgressTitle, CarveBar, CarvePercent, CarveProgressText, fraction,
                texts.Format("Rettung.Fortschritt.ScanAbgebrochen", ByteSize.Format(done, CultureInfo.CurrentCulture)));
            SetStatus(texts["Rettung.Abgebrochen"]);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            ShowNotice("Dalsario.Hinweis.Fehler", "Dalsario.Symbol.Fehler", texts["Rettung.LesefehlerTitel"], exception.Message);
            DoneProgress(CarveProgressTitle, CarveBar, CarvePercent, CarveProgressText, fraction,
                texts["Rettung.Fortschritt.ScanFehler"]);
            SetStatus(texts["Status.Bereit"]);
        }
        finally
        {
            Finish(CarveScanButton, texts["Rettung.ScanStarten"]);
        }

        // Runs after success, cancellation and read errors alike. Counts, kinds and groups show
        // the final state without waiting for the timer.
        CarveFoundText.Text = Found(rows.Count, kinds);
        UpdateKinds();
        UpdateGroups();
        CarvedEmpty.Text = rows.Count == 0 ? texts["Rettung.NichtsGefunden"] : "";
        CountText.Text = texts.Format("Rettung.Anzahl", rows.Count);
    }

    // ===================================================================================== Filter

    private void DeletedFilter_TextChanged(object sender, TextChangedEventArgs e) => ApplyDeletedFilter();

    private void DeletedFilter_Changed(object sender, RoutedEventArgs e) => ApplyDeletedFilter();

    private void ApplyDeletedFilter()
    {
        // An empty term matches every row. Otherwise the term must occur in the name or the path,
        // ignoring case under the current culture. The "good only" box additionally requires
        // RecoveryCondition.Good.
        string term = DeletedFilter.Text.Trim();
        List<DeletedRow> shown = _deleted.Where(r =>
            (OnlyGoodBox.IsChecked != true || r.File.Condition == RecoveryCondition.Good) &&
            (term.Length == 0 || r.File.Name.Contains(term, StringComparison.CurrentCultureIgnoreCase) ||
             r.File.Path.Contains(term, StringComparison.CurrentCultureIgnoreCase))).ToList();
        // A fresh list is bound on every change instead of a filtered view.
        DeletedList.ItemsSource = shown;
        // The empty text tells "nothing scanned yet" apart from "no row matches the filter". The
        // count shows shown versus all rows.
        DeletedEmpty.Text = shown.Count > 0 ? "" :
            _deleted.Count == 0 ? DalsarioTexts.Instance["Rettung.GeloeschtStart"] : DalsarioTexts.Instance["Rettung.KeineTreffer"];
        CountText.Text = DalsarioTexts.Instance.Format("Rettung.AnzahlVon", shown.Count, _deleted.Count);
    }

    // ===================================================================================== Vorschau

    private async void Carved_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        DalsarioTexts texts = DalsarioTexts.Instance;
        // Each selection change increments the version. After the await, an older decode is
        // discarded, so a slow image cannot overwrite the preview of a later selection.
        int version = ++_previewVersion;
        if (CarvedList.SelectedItem is not CarvedRow row)
        {
            PreviewImage.Source = null;
            PreviewNone.Text = texts["Rettung.Vorschau.Waehlen"];
            PreviewNone.Visibility = Visibility.Visible;
            PreviewTitle.Text = PreviewFacts.Text = "";
            return;
        }

        CarvedFile file = row.File;
        PreviewTitle.Text = $"{file.Kind} · {row.SizeText}";
        PreviewFacts.Text = row.PositionText +
            (CarvedList.SelectedItems.Count > 1 ? "\n" + texts.Format("Rettung.Vorschau.Gewaehlt", CarvedList.SelectedItems.Count) : "");
        PreviewImage.Source = null;
        PreviewNone.Visibility = Visibility.Visible;
        // Non-images only show their extension in upper case, e.g. "PDF".
        if (!FileCarver.IsImage(file))
        {
            PreviewNone.Text = texts.Format("Rettung.Vorschau.KeinBild", file.Extension.ToUpperInvariant());
            return;
        }

        PreviewNone.Text = texts["Rettung.Vorschau.Laedt"];
        (BitmapSource? image, int width, int height) = await Task.Run(() => Decode(file, 640));
        if (version != _previewVersion)
        {
            return;
        }

        PreviewImage.Source = image;
        PreviewNone.Visibility = image == null ? Visibility.Visible : Visibility.Collapsed;
        // The text is always set but stays visible only when decoding failed.
        PreviewNone.Text = texts["Rettung.Vorschau.NichtDarstellbar"];
        if (image != null)
        {
            PreviewTitle.Text = $"{file.Kind} · {width} × {height} · {row.SizeText}";
        }
    }

    // ===================================================================================== Fortschritt

    private static void ShowProgress(Border card, TextBlock title, string text)
    {
        title.Text = text;
        card.Visibility = Visibility.Visible;
    }

    private static void DoneProgress(TextBlock title, ProgressBar bar, TextBlock percent, TextBlock text,
        double fraction, string message)
    {
        title.Text = message;
        bar.Value = fraction;
        percent.Text = fraction.ToString("P0", CultureInfo.CurrentCulture);
        text.Text = "";
    }

    /// <summary>Restzeit aus dem bisherigen Tempo – unterdrückt zu Beginn, wenn die Schätzung täuscht.</summary>
    private static string Remaining(TimeSpan elapsed, double fraction)
    {
        // No estimate under 0.5 %, at completion, or in the first three seconds.
        if (fraction <= 0.005 || fraction >= 1 || elapsed.TotalSeconds < 3)
        {
            return "";
        }

        // Scales the elapsed time by the remaining share. Example: 60 s at 0.25 gives 60 × 0.75 /
        // 0.25 = 180 s, shown as 3 min. Under a minute a fixed "almost done" text is used instead.
        TimeSpan rest = TimeSpan.FromSeconds(elapsed.TotalSeconds * (1 - fraction) / fraction);
        return " · " + (rest.TotalMinutes < 1
            ? DalsarioTexts.Instance["Rettung.Fortschritt.GleichFertig"]
            : DalsarioTexts.Instance.Format("Rettung.Fortschritt.Rest", Elapsed(rest)));
    }

    internal static string Elapsed(TimeSpan span)
    {
        if (span.TotalMinutes < 1)
        {
            return DalsarioTexts.Instance["Rettung.Fortschritt.UnterMinute"];
        }

        // Under an hour the minutes are rounded, e.g. 150 s gives "3 min". From an hour on, the
        // hours are truncated and the minute part padded, e.g. 2 h 5 min gives "2 h 05 min".
        return span.TotalHours < 1
            ? string.Create(CultureInfo.CurrentCulture, $"{(int)Math.Round(span.TotalMinutes)} min")
            : string.Create(CultureInfo.CurrentCulture, $"{(int)span.TotalHours} h {span.Minutes:00} min");
    }

    private static string Found(int count, Dictionary<string, int> kinds)
    {
        DalsarioTexts texts = DalsarioTexts.Instance;
        if (count == 0)
        {
            return texts["Rettung.Fortschritt.NochNichts"];
        }

        // Kinds are ordered by count, descending, e.g. jpg 120 and png 3 give the total followed
        // by "120 jpg · 3 png".
        return texts.Format("Rettung.Fortschritt.Gefunden", count) + " " + string.Join(" · ", kinds
            .OrderByDescending(k => k.Value)
            .Select(k => k.Value.ToString("N0", CultureInfo.CurrentCulture) + " " + k.Key));
    }

    internal static string FormatBytes(long bytes) => ByteSize.Format(bytes, CultureInfo.CurrentCulture);

    /// <summary>
    /// True means the click was used up as a cancel. _cts is cleared later by the cancelled
    /// operation's Finish or finally, not here.
    /// </summary>
    private bool CancelRunning()
    {
        if (_cts == null)
        {
            return false;
        }

        _cts.Cancel();
        return true;
    }

    /// <summary>
    /// The returned source is also stored in _cts. That is how CancelRunning and Scope_Changed
    /// detect a running operation.
    /// </summary>
    private CancellationTokenSource Start(Button button)
    {
        CancellationTokenSource cts = new();
        _cts = cts;
        button.Content = DalsarioTexts.Instance["Rettung.Abbrechen"];
        return cts;
    }

    private void Finish(Button button, string text)
    {
        _cts = null;
        button.Content = text;
    }

    /// <summary>
    /// A null progress hides the status progress bar. Any value shows it.
    /// </summary>
    private void SetStatus(string text, double? progress = null)
    {
        StatusText.Text = text;
        StatusProgress.Visibility = progress.HasValue ? Visibility.Visible : Visibility.Collapsed;
        StatusProgress.Value = progress ?? 0;
    }

    private void ShowNotice(string style, string symbol, string title, string text)
    {
        Notice.Style = (Style)FindResource(style);
        NoticeSymbol.Text = (string)FindResource(symbol);
        NoticeTitle.Text = title;
        NoticeText.Text = text;
        Notice.Visibility = Visibility.Visible;
    }

    // ===================================================================================== Suchbereich

    private DALSARIO.Explorer.Core.Recovery.FreeSpaceResult ComputeFree(DALSARIO.Explorer.Core.Hex.IByteSource scanned, System.Threading.CancellationToken ct)
    {
        // Called on the thread pool. For a whole-disk target scanned as a whole, free space is
        // computed over the disk with every partition's label, offset and size.
        if (scanned == _root && _target.Partition is null)
        {
            var partitions = _target.Disk.Partitions.Select(p => (PartitionText(p), p.Offset, p.Size));
            return DALSARIO.Explorer.Core.Recovery.FreeSpace.ForDisk(scanned, partitions, ct);
        }

        (List<ScanRange> ranges, FreeSpaceSource source) = FreeSpace.ForPartition(scanned, 0);
        long free = ranges.Sum(r => r.Length);
        // The scope label lives in a UI control, so it is read through Dispatcher.Invoke. The
        // target title is used when no scope is selected.
        string text = Dispatcher.Invoke(() => (ScopeBox.SelectedItem as ScopeChoice)?.Text) ?? _target.Title;
        return new FreeSpaceResult(ranges, scanned.Length, free, [(text, source, free)]);
    }

    private static string FreeSummary(FreeSpaceResult free)
    {
        DalsarioTexts texts = DalsarioTexts.Instance;
        // Each part is worded by its source: unknown, space outside any partition, or space known
        // from the file system.
        IEnumerable<string> parts = free.Parts.Select(p => p.Source switch
        {
            FreeSpaceSource.Unknown => texts.Format("Rettung.Frei.Unbekannt", p.Part, ByteSize.Format(p.Free, CultureInfo.CurrentCulture)),
            FreeSpaceSource.Unpartitioned => texts.Format("Rettung.Frei.Ausserhalb", ByteSize.Format(p.Free, CultureInfo.CurrentCulture)),
            _ => texts.Format("Rettung.Frei.Bekannt", p.Part, ByteSize.Format(p.Free, CultureInfo.CurrentCulture))
        });
        return texts.Format("Rettung.Frei.Zusammenfassung", ByteSize.Format(free.Free, CultureInfo.CurrentCulture),
            ByteSize.Format(free.Total, CultureInfo.CurrentCulture)) + " " + string.Join(" · ", parts);
    }

    private bool Matches(CarvedRow row)
    {
        // A row is shown when it passes the kind and size filter and, if a group is selected, its
        // key equals that group.
        return MatchesFilter(row) && (_group == null || GroupKey(row) == _group);
    }

    private bool MatchesFilter(CarvedRow row)
    {
        // With no kind selected, the "all" entry (null key) selected, or a matching kind, only the
        // size decides. Otherwise the row is hidden. Example: with jpg and 10 KB chosen, a 4 KB
        // jpg and a 20 KB png are both hidden.
        return KindBox.SelectedItem is not CarveChoice choice || choice.Key == null || row.File.Kind == choice.Key
            ? row.File.Length >= MinSize
            : false;
    }

    private string GroupMode => (GroupBox.SelectedItem as CarveChoice)?.Key ?? "camera";

    private string GroupKey(CarvedRow row)
    {
        return GroupMode switch
        {
            "area" => row.AreaGroup,
            "kind" => row.File.Kind,
            "size" => row.DimensionGroup,
            _ => row.CameraGroup
        };
    }

    private void UpdateGroups()
    {
        DalsarioTexts texts = DalsarioTexts.Instance;
        string mode = GroupMode;
        string GroupText(IReadOnlyCollection<CarvedRow> rows)
        {
            return texts.Format("Rettung.Gruppe.Fakten", rows.Count,
                ByteSize.Format(rows.Sum(r => r.File.Length), CultureInfo.CurrentCulture));
        }
        // Groups are built from rows that pass kind and size but ignore the current group filter,
        // so every group stays selectable.
        List<CarvedRow> items = [.. _carved.Where(MatchesFilter)];
        List<CarveGroup> groups = items.GroupBy(GroupKey)
            .Select(g =>
            {
                List<CarvedRow> members = g.ToList();
                // Area groups sort by lowest offset padded to 20 digits, so ordinal order equals
                // numeric order. Kind and size groups sort by count, descending: 5 members give
                // 2147483642 and 3 give 2147483644, with ties ordered by key.
                string sort = mode switch
                {
                    "camera" => members[0].CameraSort,
                    "area" => members.Min(r => r.File.Offset).ToString("D20", CultureInfo.InvariantCulture),
                    _ => (int.MaxValue - members.Count).ToString("D10", CultureInfo.InvariantCulture) + g.Key
                };
                return new CarveGroup(g.Key, g.Key, GroupText(members), sort);
            })
            .OrderBy(g => g.Sort, StringComparer.Ordinal).ToList();
        // The "all" entry has a null key and an empty sort key, and always comes first. It counts
        // every filtered row.
        groups.Insert(0, new CarveGroup(null, texts["Rettung.Gruppe.Alle"], GroupText(items), ""));
        // Detached so that rebinding and reselecting do not run GroupList_SelectionChanged and
        // overwrite _group.
        GroupList.SelectionChanged -= GroupList_SelectionChanged;
        GroupList.ItemsSource = groups;
        GroupList.SelectedItem = groups.FirstOrDefault(g => g.Key == _group) ?? groups[0];
        GroupList.SelectionChanged += GroupList_SelectionChanged;
        // If the selected group no longer exists, e.g. after a filter or mode change, the view
        // falls back to all rows.
        if (_group != null && groups.All(g => g.Key != _group))
        {
            _group = null;
            _carvedView?.Refresh();
        }

        // Re-evaluates every row against the active group, because the view does not notice group
        // keys that change after a row was added.
        if (_group != null)
        {
            _carvedView?.Refresh();
        }

        UpdateShown();
    }

    private void GroupList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        _group = (GroupList.SelectedItem as CarveGroup)?.Key;
        _carvedView?.Refresh();
        UpdateShown();
    }

    private void SelectShown_Click(object sender, RoutedEventArgs e)
    {
        // SelectAll on a list bound to the filtered view selects only the rows currently shown,
        // ready for recovery.
        CarvedList.SelectAll();
        CarvedList.Focus();
    }

    private void UpdateKinds()
    {
        DalsarioTexts texts = DalsarioTexts.Instance;
        if (KindBox.IsDropDownOpen)
        {
            return; // nicht unter dem geöffneten Menü austauschen
        }

        string? selected = (KindBox.SelectedItem as CarveChoice)?.Key;
        long min = MinSize;
        // Counts per kind among rows meeting the minimum size, compared with the totals in _kinds.
        // Example: 120 jpg, 90 of them large enough, show as "jpg (90 of 120)". Equal counts show
        // a single number.
        Dictionary<string, int> fitting = _carved.Where(r => r.File.Length >= min)
            .GroupBy(r => r.File.Kind).ToDictionary(g => g.Key, g => g.Count(), StringComparer.Ordinal);
        string ShowCount(int shown, int all)
        {
            return shown == all ? shown.ToString("N0", CultureInfo.CurrentCulture) : texts.Format("Rettung.Gliederung.VonAllen", shown, all);
        }
        List<CarveChoice> items =
        [
            new(null, 0, texts.Format("Rettung.Gliederung.AlleArten", ShowCount(fitting.Values.Sum(), _carved.Count)))
        ];
        items.AddRange(_kinds.OrderByDescending(k => k.Value)
            .Select(k => new CarveChoice(k.Key, 0,
                $"{k.Key} ({ShowCount(fitting.GetValueOrDefault(k.Key), k.Value)})")));
        // Detached so that replacing the items does not trigger a filter refresh and group rebuild
        // mid-update.
        KindBox.SelectionChanged -= CarveFilter_Changed;
        KindBox.ItemsSource = items;
        KindBox.SelectedItem = items.FirstOrDefault(i => i.Key == selected) ?? items[0];
        KindBox.SelectionChanged += CarveFilter_Changed;
        UpdateShown();
    }

    private long MinSize => (MinSizeBox.SelectedItem as CarveChoice)?.MinSize ?? 0;

    private void UpdateShown()
    {
        DalsarioTexts texts = DalsarioTexts.Instance;
        // Counts by enumerating the filtered view, so the cost grows with the number of rows.
        int shown = _carvedView?.Cast<object>().Count() ?? 0;
        if (shown == _carved.Count)
        {
            ShownText.Text = _carved.Count == 0 ? "" : texts.Format("Rettung.Gliederung.AlleAngezeigt", shown);
            return;
        }

        string text = texts.Format("Rettung.Gliederung.Angezeigt", shown, _carved.Count);
        long min = MinSize;
        // Example: 500 found, 320 shown, minimum 10 KB. The text adds how many of the 500 are
        // smaller than 10 KB, since the size filter is the usual reason rows are hidden.
        int small = min <= 0 ? 0 : _carved.Count(r => r.File.Length < min);
        if (small > 0)
        {
            text += " " + texts.Format("Rettung.Gliederung.Kleiner", small, ByteSize.Format(min, CultureInfo.CurrentCulture));
        }

        ShownText.Text = text;
    }

    private void CarveFilter_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Returns while XAML is still loading and the view does not exist yet.
        if (_carvedView == null)
        {
            return;
        }

        _carvedView.Refresh();
        // Only a size change alters the per-kind counts in the kind box. A kind change needs no
        // rebuild there.
        if (Equals(sender, MinSizeBox))
        {
            UpdateKinds();
        }

        UpdateGroups();
    }

    private void Group_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_carvedView == null)
        {
            return;
        }

        // A new grouping mode makes the old group key meaningless, so the selection returns to all
        // rows.
        _group = null;
        _carvedView.Refresh();
        UpdateGroups();
    }

    /// <summary>
    /// Liest die Kamera-Daten der gefundenen Bilder – nicht beim Suchen, sondern nachher, mit niedrigem
    /// Vorrang. Die Gruppen frischt danach der Zeitgeber auf.
    /// </summary>
    private async Task LoadDetailsAsync(CancellationToken ct)
    {
        try
        {
            // Reads the first 128 KiB of each queued image from the current source. Camera data is
            // parsed only for jpg, dimensions for every image. Read errors leave both null.
            await foreach (CarvedRow row in _detailQueue.Reader.ReadAllAsync(ct))
            {
                ExifInfo? exif = null;
                (int Width, int Height)? size = null;
                try
                {
                    byte[] head = FileCarver.ReadStart(_source, row.File, 128 * 1024);
                    exif = row.File.Extension == "jpg" ? ExifReader.Read(head) : null;
                    size = ImageSize.Read(head);
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
                {
                }

                // Applied on the UI thread at background priority. The groups are only flagged
                // dirty, and the timer rebuilds them.
                await Dispatcher.InvokeAsync(() =>
                {
                    row.SetDetails(exif, size);
                    _groupsDirty = true;
                }, DispatcherPriority.Background);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void Thumbs_Changed(object sender, RoutedEventArgs e)
    {
        // Returns while XAML is still loading and the column does not exist yet.
        if (ThumbColumn == null)
        {
            return;
        }

        bool show = ThumbsBox.IsChecked == true;
        ThumbColumn.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        // Taller rows make room for the 96-pixel thumbnails.
        CarvedList.RowHeight = show ? 56 : 26;
    }

    private void RequestThumbnail(CarvedRow row)
    {
        // Passed to every row as a callback. Nothing is queued while thumbnails are switched off.
        if (ThumbsBox.IsChecked == true)
        {
            _thumbQueue.Writer.TryWrite(row);
        }
    }

    private async Task LoadThumbnailsAsync(CancellationToken ct)
    {
        try
        {
            // Decodes one row at a time on this background loop and hands the frozen image to the
            // UI thread. Cancelling _closing ends the loop quietly.
            await foreach (CarvedRow? row in _thumbQueue.Reader.ReadAllAsync(ct))
            {
                (BitmapSource? image, int width, int height) = Decode(row.File, 96);
                await Dispatcher.InvokeAsync(() => row.SetThumbnail(image, width, height));
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>Dekodiert ein Bild hart begrenzt: höchstens <paramref name="width"/> Pixel-Breite.</summary>
    private (BitmapSource? Image, int Width, int Height) Decode(CarvedFile file, int width)
    {
        try
        {
            // AreaGap is passed to ReadAll as the size limit. A null result gives no image.
            byte[]? bytes = FileCarver.ReadAll(_source, file, AreaGap);
            if (bytes == null)
            {
                return (null, 0, 0);
            }

            using MemoryStream stream = new(bytes, false);
            // A first decode reads only the full dimensions. The stream is then rewound for a
            // second decode that scales down only when the image is wider than the limit. Setting
            // just the width keeps the aspect ratio. Example: 4000×3000 at limit 640 gives a
            // 640×480 bitmap but returns 4000 and 3000.
            BitmapFrame frame = BitmapDecoder.Create(stream, BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad).Frames[0];
            BitmapImage bitmap = new();
            stream.Position = 0;
            bitmap.BeginInit();
            bitmap.StreamSource = stream;
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
            if (frame.PixelWidth > width)
            {
                bitmap.DecodePixelWidth = width;
            }

            bitmap.EndInit();
            // Freezing lets the bitmap decoded on a worker thread be used by the UI thread.
            bitmap.Freeze();
            return (bitmap, frame.PixelWidth, frame.PixelHeight);
        }
        catch (Exception exception) when (exception is IOException or NotSupportedException
            or ArgumentException or InvalidOperationException or COMException
            or FileFormatException or OverflowException)
        {
            return (null, 0, 0);
        }
    }

    // ===================================================================================== Wiederherstellen

    private async void DeletedRecover_Click(object sender, RoutedEventArgs e)
    {
        List<DeletedRow> rows = [.. DeletedList.SelectedItems.Cast<DeletedRow>()];
        if (_volume == null || rows.Count == 0)
        {
            return;
        }

        string? folder = ChooseTarget();
        if (folder == null)
        {
            return;
        }

        await RecoverAsync(rows.Count, async (index, ct) =>
        {
            DeletedFile file = rows[index].File;
            // Leading '?' and backslashes are trimmed from the NTFS path so that Path.Combine does
            // not treat it as rooted. WithinFolder throws an IOException if the result escapes the
            // target folder, and RecoverAsync counts that file as failed.
            string folderDir = WithinFolder(folder, Path.Combine(folder, file.Path.TrimStart('?', '\\')));
            Directory.CreateDirectory(folderDir);
            await _volume.RecoverAsync(file, UniquePath(WithinFolder(folder, Path.Combine(folderDir, file.Name))), ct);
        }, folder);
    }

    private async void CarveRecover_Click(object sender, RoutedEventArgs e)
    {
        List<CarvedRow> rows = [.. CarvedList.SelectedItems.Cast<CarvedRow>()];
        if (rows.Count == 0)
        {
            return;
        }

        string? folder = ChooseTarget();
        if (folder == null)
        {
            return;
        }

        await RecoverAsync(rows.Count, async (index, ct) =>
        {
            CarvedFile file = rows[index].File;
            // The layout is extension, then camera when known, then capture year-month. Without
            // metadata the file goes straight into the extension folder.
            string folderDir = Path.Combine(folder, file.Extension.ToUpperInvariant());
            ExifInfo? exif = rows[index].Exif;
            if (exif != null)
            {
                if (exif.Camera is { Length: > 0 })
                {
                    folderDir = Path.Combine(folderDir, SafeFolder(exif.Camera));
                }
            }

            if (rows[index].Taken is { } taken)
            {
                folderDir = Path.Combine(folderDir, taken.ToString("yyyy-MM", CultureInfo.InvariantCulture));
            }

            Directory.CreateDirectory(folderDir);
            // The name comes from the capture time, or else from "Fund_" plus the offset as 12 hex
            // digits, e.g. offset 0x1F400 gives Fund_00000001F400.jpg.
            string name = rows[index].Taken is { } date
                ? date.ToString("yyyy-MM-dd_HHmmss", CultureInfo.InvariantCulture) + "." + file.Extension
                : $"Fund_{file.Offset:X12}.{file.Extension}";
            await FileCarver.ExtractAsync(_source, file, UniquePath(Path.Combine(folderDir, name)), ct);
        }, folder);
    }

    /// <summary>
    /// Schreibt die ausgewählten Dateien nach und öffnet danach den Ordner.
    /// </summary>
    private async Task RecoverAsync(int count, Func<int, CancellationToken, Task> recoverOne, string folder)
    {
        DalsarioTexts texts = DalsarioTexts.Instance;
        using CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(_closing.Token);
        // Linked to _closing so closing the window cancels it, and registered as _cts unless a
        // scan already holds it. The disabled window keeps anything else from starting.
        _cts ??= cts;
        // Files failing with I/O, access or unsupported-path errors are counted and skipped. Other
        // exceptions, including cancellation, leave the loop.
        int failed = 0;
        IsEnabled = false;
        try
        {
            for (int index = 0; index < count; index++)
            {
                // The status bar shows the share already finished, e.g. 0.5 while the 3rd of 4
                // files is written.
                SetStatus(texts.Format("Rettung.WiederherstellenLaeuft", index + 1, count), (double)index / count);
                try
                {
                    await recoverOne(index, cts.Token);
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or NotSupportedException)
                {
                    failed++;
                }
            }
        }
        finally
        {
            // Only clears _cts when this call registered it, so a scan's source is never dropped.
            if (_cts == cts)
            {
                _cts = null;
            }
            IsEnabled = true;
            SetStatus(texts["Status.Bereit"]);
        }

        if (failed == 0)
        {
            ShowNotice("Dalsario.Hinweis.Erfolg", "Dalsario.Symbol.Erfolg", texts["Rettung.ErledigtTitel"],
                texts.Format("Rettung.Erledigt", count, folder));
        }
        else
        {
            ShowNotice("Dalsario.Hinweis.Warnung", "Dalsario.Symbol.Warnung", texts["Rettung.TeilweiseTitel"],
                texts.Format("Rettung.Teilweise", count - failed, count, folder));
        }

        // The folder is opened even after partial failure, so the written files can be checked.
        Process.Start(new ProcessStartInfo("explorer.exe", "\"" + folder + "\"") { UseShellExecute = true })?.Dispose();
    }

    private string? ChooseTarget()
    {
        DalsarioTexts texts = DalsarioTexts.Instance;
        OpenFolderDialog dialog = new() { Title = texts["Rettung.ZielWaehlen"] };
        if (dialog.ShowDialog(this) != true)
        {
            return null;
        }

        string folder = dialog.FolderName;
        // Rejects any folder on a drive letter of one of the scanned disk's partitions, so
        // recovered data is not written onto the source. Paths without a drive letter, such as UNC
        // shares, pass.
        string? root = Path.GetPathRoot(folder);
        char? letter = root is { Length: >= 2 } && root[1] == ':' ? char.ToUpperInvariant(root[0]) : null;
        if (letter != null && _target.Disk.Partitions.Any(p => p.DriveLetter == letter))
        {
            ShowNotice("Dalsario.Hinweis.Fehler", "Dalsario.Symbol.Fehler", texts["Rettung.ZielFalschTitel"],
                texts["Rettung.ZielFalsch"]);
            return null;
        }

        return folder;
    }

    /// <summary>
    /// Replaces characters not valid in file names with '_', then trims spaces and trailing dots.
    /// Example: "Cam/X." gives "Cam_X".
    /// </summary>
    private static string SafeFolder(string name) => new string(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray()).Trim().TrimEnd('.');

    /// <summary>Gibt den vollen Pfad zurück, sofern er im Zielordner liegt.</summary>
    private static string WithinFolder(string folder, string path)
    {
        // Both paths are made absolute and compared ignoring case. The prefix ends in a separator
        // so that "D:\Out2" does not count as inside "D:\Out".
        string basePath = Path.GetFullPath(folder);
        string full = Path.GetFullPath(path);
        string prefix = Path.EndsInDirectorySeparator(basePath) ? basePath : basePath + Path.DirectorySeparatorChar;
        if (!string.Equals(full, basePath, StringComparison.OrdinalIgnoreCase) &&
            !full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            throw new IOException("Der Pfad liegt außerhalb des Zielordners.");
        }

        return full;
    }

    private static string UniquePath(string path)
    {
        // An existing name gets " (2)", " (3)" and so on before the extension, e.g. photo.jpg
        // becomes photo (2).jpg. An existing file is never overwritten.
        if (!File.Exists(path))
        {
            return path;
        }

        string directory = Path.GetDirectoryName(path)!;
        string name = Path.GetFileNameWithoutExtension(path);
        string extension = Path.GetExtension(path);
        for (int index = 2; ; index++)
        {
            string candidate = Path.Combine(directory, $"{name} ({index}){extension}");
            if (!File.Exists(candidate))
            {
                return candidate;
            }
        }
    }

    // ===================================================================================== Rechtes Feld

    private void FreeOnly_Changed(object sender, RoutedEventArgs e)
    {
        // Returns while XAML is still loading. Scope_Changed also calls this directly to reset the
        // hint.
        if (FreeText == null)
        {
            return;
        }

        DalsarioTexts texts = DalsarioTexts.Instance;
        FreeText.Text = texts[FreeOnlyBox.IsChecked == true ? "Rettung.NurFreiHinweis" : "Rettung.AllesHinweis"];
    }
}
