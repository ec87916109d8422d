/*
 * Lets the user pick cleanup areas, shows their measured sizes, then cleans the chosen areas one
 * after another and can finish by filling a drive's free space or retrimming it. The constructor
 * builds one row per area from saved settings, and Loaded fills the drive list and starts a
 * measurement. Start_Click checks and confirms the choice, saves it and hands off to RunAsync,
 * which afterwards either measures again or closes the window. _cts is the shared "run in
 * progress" flag: while it is set, totals stay frozen, fill controls are disabled and closing
 * turns into a cancel request. _demo blocks measuring so fixed snapshot figures survive.
 */
using System.IO;
using System.Management;
using System.Windows;
using System.Windows.Controls;
using Dalsario.Design;
using DALSARIO.Explorer.Core.Cleanup;
using DALSARIO.Explorer.Core.Setup;
using DALSARIO.Explorer.Core.Storage;
using DALSARIO.Explorer.Hardware;
using DALSARIO.Explorer.Wipe;

namespace DALSARIO.Explorer.PcCleanup;

public partial class PcCleanupWindow
{
    /// <summary>
    /// Used only when no area list is saved at all; a saved empty string parses to an empty array,
    /// so an empty selection stays empty instead of reverting to these.
    /// </summary>
    private static readonly CleanupArea[] DefaultAreas =
        [CleanupArea.UserTemp, CleanupArea.WindowsTemp,
         CleanupArea.RecycleBin, CleanupArea.UpdateDownloads, CleanupArea.ComponentStore];

    private readonly CleanupPaths _paths = CleanupPaths.Current();
    private readonly UserSettings _settings = UserSettings.Load();
    /// <summary>
    /// One row per CleanupArea value, built once in the constructor and shared by measuring,
    /// running, saving and the demo.
    /// </summary>
    private readonly List<CleanupAreaRow> _rows;
    /// <summary>
    /// Non-null exactly while RunAsync is working; it is created there and cleared in its finally
    /// block.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Set when the user confirms cancelling by closing the window, so RunAsync closes it once the
    /// run has unwound.
    /// </summary>
    private bool _closeWhenDone;
    private bool _demo;

    public PcCleanupWindow()
    {
        InitializeComponent();
        DalsarioTexts t = DalsarioTexts.Instance;
        Title = t["Aufraeumen.Titel"];

        CleanupArea[] chosen = ParseAreas(_settings.CleanupAreas) ?? DefaultAreas;
        // Every enum value gets a row; an area counts as selected only if it appears in the parsed
        // settings.
        _rows = Enum.GetValues<CleanupArea>().Select(a => new CleanupAreaRow(a, chosen.Contains(a))).ToList();
        AreaList.ItemsSource = _rows;
        foreach (CleanupAreaRow row in _rows)
        {
            row.PropertyChanged += (_, e) =>
            {
                // During a run the totals are not recalculated on selection changes, since rows
                // are not selectable then anyway.
                if (e.PropertyName == nameof(CleanupAreaRow.IsSelected) && _cts is null)
                {
                    UpdateTotal();
                }
            };
        }

        // Freiraum-Befüllung ist Kür. Die SSD-Frage gilt je Lauf.
        FillBox.IsChecked = _settings.CleanupFill;
        FillSsdBox.IsChecked = false;

        SetStatus(t["Status.Bereit"]);
        Closing += OnClosing;
        // Drives are loaded before measuring; LoadDrives also deletes leftover fill folders, so
        // their space is not counted.
        Loaded += async (_, _) =>
        {
            LoadDrives();
            await MeasureAsync();
        };
    }

    /// <summary>
    /// Returns null only for null input; names that do not parse are dropped, so
    /// "UserTemp,Foo,RecycleBin" yields UserTemp and RecycleBin.
    /// </summary>
    private static CleanupArea[]? ParseAreas(string? text) =>
        text?.Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(s => Enum.TryParse(s, out CleanupArea a) ? (CleanupArea?)a : null)
            .OfType<CleanupArea>()
            .ToArray();

    // -- Zählen ---------------------------------------------------------------

    private async void Measure_Click(object sender, RoutedEventArgs e) => await MeasureAsync();

    /// <summary>Misst jedes Thema.</summary>
    private async Task MeasureAsync()
    {
        // In demo mode the snapshot values set by ShowDemoForSnapshot must not be overwritten.
        if (_demo)
        {
            return;
        }
        DalsarioTexts t = DalsarioTexts.Instance;
        MeasureButton.IsEnabled = false;
        // A progress value of -1 makes SetStatus show an indeterminate bar.
        SetStatus(t["Aufraeumen.Berechnet"], -1);
        foreach (CleanupAreaRow row in _rows)
        {
            // The component store is never measured, so its Bytes stay 0 and it adds nothing to either total.
            row.SizeText = row.Area == CleanupArea.ComponentStore ? t["Aufraeumen.GroesseUnbekannt"] : "…";
        }

        // Areas are measured sequentially on the thread pool, each with its own current UTC time,
        // and without a cancellation token.
        foreach (CleanupAreaRow row in _rows.Where(r => r.Area != CleanupArea.ComponentStore))
        {
            DateTime now = DateTime.UtcNow;
            CleanupResult r = await Task.Run(() => row.Area == CleanupArea.RecycleBin
                ? RecycleBin.Measure()
                : PcCleaner.Measure(row.Area, _paths, now, CancellationToken.None));
            row.Bytes = r.Bytes;
            row.SizeText = SizeText(r);
        }

        UpdateTotal();
        // Only re-enabled when no cleanup run is active at this point.
        MeasureButton.IsEnabled = _cts is null;
        SetStatus(t["Status.Bereit"]);
    }

    /// <summary>
    /// The first figure sums the selected rows and the second sums all rows; with 1 GB selected and
    /// 2 GB unselected they read 1 GB and 3 GB.
    /// </summary>
    private void UpdateTotal() =>
        TotalText.Text = DalsarioTexts.Instance.Format("Aufraeumen.Gesamt",
            WipeReport.Size(_rows.Where(r => r.IsSelected).Sum(r => r.Bytes)), WipeReport.Size(_rows.Sum(r => r.Bytes)));

    /// <summary>
    /// A result with zero files shows the "empty" text regardless of its byte count.
    /// </summary>
    private static string SizeText(CleanupResult result) =>
        result.Files == 0
            ? DalsarioTexts.Instance["Aufraeumen.Leer"]
            : DalsarioTexts.Instance.Format("Aufraeumen.Groesse", WipeReport.Size(result.Bytes), result.Files.ToString("N0"));

    // -- Laufwerke ------------------------------------------------------------

    private void LoadDrives()
    {
        DalsarioTexts t = DalsarioTexts.Instance;
        // Maps drive letters to media kind; if disk reading fails the map stays empty, so every
        // drive shows "?" and is treated as not an SSD.
        Dictionary<char, MediaKind> kinds = new();
        try
        {
            // Blocks the UI thread until the disk query finishes.
            foreach (DiskInfo disk in DiskReader.ReadAsync().GetAwaiter().GetResult())
            {
                foreach (char letter in disk.Partitions.Select(p => p.DriveLetter).OfType<char>())
                {
                    kinds[letter] = disk.Media;
                }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ManagementException)
        {
        }

        List<DriveChoice> choices = [];
        // Only fixed and removable drives are offered; drives that are not ready or throw I/O or
        // access errors are left out.
        foreach (DriveInfo drive in DriveInfo.GetDrives().Where(d =>
                     d.DriveType is DriveType.Fixed or DriveType.Removable))
        {
            try
            {
                if (!drive.IsReady)
                {
                    continue;
                }
                // Reste eines früheren Laufs nie als Nachbarn mitzählen.
                FreeSpaceFiller.Remove(Path.Combine(drive.RootDirectory.FullName, "DALSARIO-Freiraum"));

                char letter = char.ToUpperInvariant(drive.Name[0]);
                bool ssd = kinds.GetValueOrDefault(letter) == MediaKind.Ssd;
                // Falls back to the file system name when the volume has no label.
                string label = drive.VolumeLabel.Length > 0 ? drive.VolumeLabel : drive.DriveFormat;
                choices.Add(new DriveChoice(
                    drive.RootDirectory.FullName,
                    t.Format("Aufraeumen.LaufwerkZeile", letter, label, WipeReport.Size(drive.AvailableFreeSpace),
                        WipeReport.Size(drive.TotalSize), kinds.GetValueOrDefault(letter) switch
                        {
                            MediaKind.Hdd => "HDD",
                            MediaKind.Ssd => "SSD",
                            _ => "?"
                        }), ssd, drive.AvailableFreeSpace));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
            }
        }

        DriveBox.ItemsSource = choices;
        // Preference order: the drive saved last time, then the drive holding the Windows folder,
        // then the first listed.
        DriveBox.SelectedItem = choices.FirstOrDefault(d => d.Root.Equals(_settings.CleanupFillDrive, StringComparison.OrdinalIgnoreCase))
            ?? choices.FirstOrDefault(d => d.Root.Equals(Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)), StringComparison.OrdinalIgnoreCase))
            ?? choices.FirstOrDefault();
        UpdateFillControls();
    }

    private void Fill_Changed(object sender, RoutedEventArgs e) => UpdateFillControls();
    private void Drive_Changed(object sender, SelectionChangedEventArgs e) => UpdateFillControls();

    /// <summary>Die SSD-Frage gibt es nur für ein Laufwerk davon. Für HDDs fehlt sie ganz.</summary>
    private void UpdateFillControls()
    {
        // Guards against calls while the named controls are still null.
        if (DriveBox is null || FillSsdBox is null)
        {
            return;
        }
        // Drive choice and SSD checkbox are usable only while filling is ticked and no run is
        // active.
        bool fill = FillBox.IsChecked == true && _cts is null;
        bool ssd = DriveBox.SelectedItem is DriveChoice d && d.IsSsd;
        DriveBox.IsEnabled = fill;
        // The SSD checkbox and its hint appear only when the selected drive was detected as an
        // SSD.
        FillSsdBox.Visibility = ssd ? Visibility.Visible : Visibility.Collapsed;
        SsdHint.Visibility = FillSsdBox.Visibility;
        FillSsdBox.IsEnabled = fill;
    }

    // -- Starten --------------------------------------------------------------

    private async void Start_Click(object sender, RoutedEventArgs e)
    {
        DalsarioTexts t = DalsarioTexts.Instance;
        StartError.Visibility = Visibility.Collapsed;
        List<CleanupAreaRow> areas = _rows.Where(r => r.IsSelected).ToList();
        // A drive is part of the job only when filling is ticked.
        DriveChoice? drive = FillBox.IsChecked == true ? DriveBox.SelectedItem as DriveChoice : null;
        // Filling alone without any area is allowed; only an empty job is rejected.
        if (areas.Count == 0 && drive is null)
        {
            StartError.Text = t["Aufraeumen.Fehler.NichtsGewaehlt"];
            StartError.Visibility = Visibility.Visible;
            return;
        }

        // SSD-Schalter gilt pro Lauf, nicht merken. Beim nächsten Mal wäre er wieder aus.
        bool overwrite = drive is not null && (!drive.IsSsd || FillSsdBox.IsChecked == true);

        List<string> lines = areas.Select(r => "• " + r.Title).ToList();
        if (drive is not null)
        {
            // HDDs are always overwritten; an SSD is overwritten only if its checkbox is ticked,
            // otherwise it is only retrimmed.
            lines.Add("• " + t.Format(overwrite ? "Aufraeumen.Frage.Fuellen" : "Aufraeumen.Frage.Trim",
                drive.Root.TrimEnd('\\')));
        }
        // No is the default button, and anything other than Yes cancels the start.
        if (MessageBox.Show(this, t.Format("Aufraeumen.Frage", string.Join("\n", lines)), t["Aufraeumen.Titel"],
                MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }

        // Settings are saved only after the user confirms.
        SaveSettings();
        await RunAsync(areas, drive, overwrite);
    }

    private async Task RunAsync(List<CleanupAreaRow> areas, DriveChoice? drive, bool overwrite)
    {
        DalsarioTexts t = DalsarioTexts.Instance;
        // _cts must be set before SetBusy so UpdateFillControls sees the run as active.
        _cts = new CancellationTokenSource();
        CancellationToken ct = _cts.Token;
        SetBusy(true);
        Notice.Visibility = Visibility.Collapsed;

        long freed = 0;
        int skipped = 0;
        List<string> problems = [];
        string fillText = "";
        try
        {
            for (int i = 0; i < areas.Count; i++)
            {
                CleanupAreaRow row = areas[i];
                ct.ThrowIfCancellationRequested();
                // Progress is the share of areas already finished, e.g. 0, 0.33 and 0.67 for three
                // areas; Math.Max avoids dividing by zero when only filling was chosen.
                SetStatus(t.Format("Aufraeumen.Laeuft", row.Title), (double)i / Math.Max(1, areas.Count));
                row.SizeText = t["Aufraeumen.Loescht"];
                try
                {
                    CleanupResult r = await CleanAreaAsync(row, ct);
                    freed += r.Bytes;
                    skipped += r.Skipped;
                    row.SizeText = t.Format("Aufraeumen.Freigegeben", WipeReport.Size(r.Bytes))
                                   + (r.Skipped > 0 ? " · " + t.Format("Aufraeumen.Uebersprungen", r.Skipped) : "");
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException or SetupToolException)
                {
                    // Eine nicht löschbare Datei ist kein Abbruch.
                    row.SizeText = t["Aufraeumen.Fehlgeschlagen"];
                    // Collected errors are appended to the final notice, which then uses the
                    // warning style; cancellation is not caught here and ends the whole run.
                    problems.Add(row.Title + ": " + e.Message);
                }
            }

            if (drive is not null)
            {
                ct.ThrowIfCancellationRequested();
                // Filling or trimming runs only after all areas are done.
                fillText = overwrite ? await FillAsync(drive, ct) : await TrimAsync(drive, ct);
            }
            string text = t.Format("Aufraeumen.Fertig.Text", WipeReport.Size(freed))
                          + (skipped > 0 ? " " + t.Format("Aufraeumen.Fertig.Uebersprungen", skipped) : "")
                          + (fillText.Length > 0 ? " " + fillText : "")
                          + (problems.Count > 0 ? " " + string.Join(" ", problems) : "");
            ShowNotice(problems.Count > 0 ? "Dalsario.Hinweis.Warnung" : "Dalsario.Hinweis.Erfolg",
                problems.Count > 0 ? "Dalsario.Symbol.Warnung" : "Dalsario.Symbol.Erfolg",
                t["Aufraeumen.Fertig.Titel"], text);
        }
        catch (OperationCanceledException)
        {
            // Reports the bytes freed by areas that finished before the cancellation.
            ShowNotice("Dalsario.Hinweis", "Dalsario.Symbol.Hinweis", t["Aufraeumen.Abgebrochen.Titel"],
                t.Format("Aufraeumen.Abgebrochen.Text", WipeReport.Size(freed)));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or SetupToolException)
        {
            // Reached by errors outside the per-area catch, for example from filling or trimming.
            ShowNotice("Dalsario.Hinweis.Fehler", "Dalsario.Symbol.Fehler", t["Aufraeumen.Fehler.Titel"], e.Message);
        }
        finally
        {
            // Clearing _cts before SetBusy(false) lets UpdateFillControls enable the fill controls
            // again.
            _cts.Dispose();
            _cts = null;
            SetBusy(false);
            SetStatus(t["Status.Bereit"]);
        }

        // A close requested during the run was held back by OnClosing and is carried out here.
        if (_closeWhenDone)
        {
            Close();
        }
        else
        {
            // Measures again so the rows show what is left after cleaning.
            await MeasureAsync();
        }
    }

    private async Task<CleanupResult> CleanAreaAsync(CleanupAreaRow row, CancellationToken ct)
    {
        DalsarioTexts t = DalsarioTexts.Instance;
        switch (row.Area)
        {
            case CleanupArea.RecycleBin:
                return await Task.Run(RecycleBin.Empty, ct);

            case CleanupArea.ComponentStore:
                // The component store is cleaned through DISM; its progress fraction is shown as a
                // whole percent, e.g. 0.456 becomes 45.
                ToolRunner runner = new(Path.Combine(Path.GetTempPath(), "DALSARIO-Aufraeumen.log"));
                Progress<double> dismProgress = new(p =>
                    row.SizeText = t.Format("Aufraeumen.Prozent", (int)(p * 100)));
                await runner.DismAsync("/Online /Cleanup-Image /StartComponentCleanup", dismProgress, ct);
                // Freed space is unknown here, so the result reports zero bytes and files.
                return new CleanupResult(row.Area, 0, 0, 0);

            default:
                DateTime now = DateTime.UtcNow;
                Progress<long> deleted = new(b => row.SizeText = t.Format("Aufraeumen.LoeschtBytes", WipeReport.Size(b)));
                // All other areas report deleted bytes through the progress callback while
                // PcCleaner deletes.
                return await Task.Run(() => PcCleaner.Clean(row.Area, _paths, now, deleted, ct), ct);
        }
    }

    /// <summary>Den freien Platz vollschreiben und danach alles restlos zurückgeben.</summary>
    private async Task<string> FillAsync(DriveChoice drive, CancellationToken ct)
    {
        DalsarioTexts t = DalsarioTexts.Instance;
        FillProgressPanel.Visibility = Visibility.Visible;
        DateTime started = DateTime.UtcNow;
        Progress<FillProgress> progress = new(p =>
        {
            // Speed is only computed after the first second; e.g. 4 GB written of 10 GB after 100
            // s gives 40 MB/s and a remaining time of 0:02:30.
            double value = p.Total > 0 ? (double)p.Written / p.Total : 0;
            FillProgressBar.Value = value;
            double seconds = (DateTime.UtcNow - started).TotalSeconds;
            double speed = seconds > 1 ? p.Written / seconds : 0;
            TimeSpan? rest = speed > 0 ? TimeSpan.FromSeconds((p.Total - p.Written) / speed) : null;
            FillProgressText.Text = t.Format("Aufraeumen.FuelltText", WipeReport.Size(p.Written), WipeReport.Size(p.Total),
                WipeReport.Size((long)speed), rest is { } r ? r.ToString(@"h\:mm\:ss", System.Globalization.CultureInfo.InvariantCulture) : "–");
            SetStatus(t.Format("Aufraeumen.Fuellt", drive.Root.TrimEnd('\\')), value);
        });

        FillOutcome outcome;
        try
        {
            outcome = await FreeSpaceFiller.FillAsync(drive.Root, progress, ct);
        }
        finally
        {
            // The panel is hidden even when filling fails or is cancelled.
            FillProgressPanel.Visibility = Visibility.Collapsed;
        }
        return t.Format("Aufraeumen.Fertig.Gefuellt", WipeReport.Size(outcome.Written), drive.Root.TrimEnd('\\'));
    }

    private async Task<string> TrimAsync(DriveChoice drive, CancellationToken ct)
    {
        DalsarioTexts t = DalsarioTexts.Instance;
        SetStatus(t.Format("Aufraeumen.Trimmt", drive.Root.TrimEnd('\\')), -1);
        ToolRunner runner = new(Path.Combine(Path.GetTempPath(), "DALSARIO-Aufraeumen.log"));
        // The drive letter is the first character of the root path.
        await runner.PowerShellAsync($"Optimize-Volume -DriveLetter {drive.Root[0]} -ReTrim", ct);
        return t.Format("Aufraeumen.Fertig.Trim", drive.Root.TrimEnd('\\'));
    }

    private void SetBusy(bool busy)
    {
        foreach (CleanupAreaRow row in _rows)
        {
            row.CanSelect = !busy;
        }
        StartButton.IsEnabled = !busy;
        MeasureButton.IsEnabled = !busy;
        FillBox.IsEnabled = !busy;
        CancelButton.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        // AskCancel disables the button, so it is re-enabled here for the next run.
        CancelButton.IsEnabled = true;
        UpdateFillControls();
    }

    private void SaveSettings()
    {
        // Loads the stored settings again and changes only the three cleanup fields before saving.
        UserSettings s = UserSettings.Load();
        // Stored as comma-separated enum names, the format ParseAreas reads back.
        s.CleanupAreas = string.Join(",", _rows.Where(r => r.IsSelected).Select(r => r.Area));
        s.CleanupFill = FillBox.IsChecked == true;
        s.CleanupFillDrive = (DriveBox.SelectedItem as DriveChoice)?.Root;
        s.Save();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => AskCancel();

    /// <summary>
    /// Returns true when nothing is running or cancellation was confirmed, false when the user
    /// declined; it only requests cancellation and does not wait for the run to stop.
    /// </summary>
    private bool AskCancel()
    {
        if (_cts is null)
        {
            return true;
        }
        DalsarioTexts t = DalsarioTexts.Instance;
        if (MessageBox.Show(this, t["Aufraeumen.AbbrechenFrage"], t["Setup.Abbrechen"],
                MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return false;
        }
        _cts?.Cancel();
        CancelButton.IsEnabled = false;
        return true;
    }

    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_cts is null)
        {
            return;
        }
        // The close is always held back during a run; after confirmation RunAsync closes the
        // window once it has finished.
        e.Cancel = true;
        if (AskCancel())
        {
            _closeWhenDone = true;
        }
    }

    // -- Anzeige --------------------------------------------------------------

    private void SetStatus(string text, double? progress = null)
    {
        // A null progress hides the bar, a negative value makes it indeterminate, and other values
        // are shown directly.
        StatusText.Text = text;
        StatusProgress.Visibility = progress is null ? Visibility.Collapsed : Visibility.Visible;
        StatusProgress.IsIndeterminate = progress is < 0;
        StatusProgress.Value = progress >= 0 ? progress.Value : 0;
    }

    private void ShowNotice(string style, string symbol, string title, string text)
    {
        Notice.Style = (Style)FindResource(style);
        NoticeSymbol.Text = (string)FindResource(symbol);
        NoticeTitle.Text = title;
        NoticeText.Text = text;
        Notice.Visibility = Visibility.Visible;
    }

    internal void ShowDemoForSnapshot()
    {
        // Setting _demo also stops the measurement started by Loaded from replacing these figures.
        _demo = true;
        long[] bytes = [1_830_000_000, 412_000_000, 96_000_000, 2_140_000_000, 640_000_000,
                        3_900_000_000, 1_250_000_000, 870_000_000, 52_000_000, 0];
        int[] files = [18_412, 2_311, 14, 6, 211, 1_204, 3_877, 41_022, 96, 0];
        foreach (CleanupAreaRow row in _rows)
        {
            // The numeric enum value indexes both ten-element arrays.
            int i = (int)row.Area;
            row.Bytes = bytes[i];
            // Bytes are set for every row, including the component store, even though that row
            // shows the "unknown size" text.
            row.SizeText = row.Area == CleanupArea.ComponentStore
                ? DalsarioTexts.Instance["Aufraeumen.GroesseUnbekannt"]
                : SizeText(new CleanupResult(row.Area, bytes[i], files[i], 0));
        }
        UpdateTotal();
    }
}
