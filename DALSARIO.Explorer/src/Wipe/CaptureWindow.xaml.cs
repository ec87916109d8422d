/*
 * Records, by hand, a disk erasure that was done with some other tool, after a read-only sample of
 * the device has been checked. LoadDisksAsync lists the non-system, non-boot disks together with
 * their SMART data and ATA identity. ShowDisk fills the facts panels from the selected row through
 * the same Draft method that later builds the stored record. Check_Click keeps the latest result
 * in _check, keyed by disk number and serial number, and Capture_Click accepts only a matching
 * result that looks wiped. Capture_Click then adds the record to the wipe store, saves a protocol
 * file and opens label printing.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Dalsario.Design;
using Dalsario.Ui;
using DALSARIO.Explorer.Core.Hex;
using DALSARIO.Explorer.Core.Smart;
using DALSARIO.Explorer.Core.Storage;
using DALSARIO.Explorer.Core.Wipe;

namespace DALSARIO.Explorer.Wipe;

/// <summary>
/// Manually records a disk erasure that was carried out elsewhere, as the same kind of record
/// that the program keeps for its own erasures, after the result of a check of the device has
/// been taken.
/// </summary>
public partial class CaptureWindow : Window
{
    /// <summary>
    /// Both stores are created with their default paths when the window is built, and the window
    /// holds them for its whole lifetime.
    /// </summary>
    private readonly WipeStore _store = new(WipeStore.DefaultPath);
    private readonly WipeJobStore _jobs = new(WipeJobStore.DefaultPath);

    /// <summary>
    /// Non-null only while a check is running; Check_Click, LoadDisksAsync and the Closing handler
    /// all test or use it to tell whether a check is in progress.
    /// </summary>
    private CancellationTokenSource? _cts;
    private List<WipeDiskRow> _rows = [];

    /// <summary>The last check result, together with the disk number and serial number it
    /// belongs to.</summary>
    private (int Disk, string Serial, WipeCheckResult Result)? _check;

    /// <summary>Set for the demo display – the disk list is then not read.</summary>
    private bool _demo;

    /// <summary>
    /// The operator comes from the saved settings and falls back to the Windows user name; the date
    /// box starts at today in the current culture's short date format ("d").
    /// </summary>
    public CaptureWindow()
    {
        InitializeComponent();

        var t = DalsarioTexts.Instance;
        Title = t["Erfassen.Titel"];
        var options = UserSettings.Load();
        OperatorBox.Text = options.WipeOperator ?? Environment.UserName;
        DateBox.Text = DateTime.Today.ToString("d");
        // The method box shows localized texts, so Capture_Click stores whatever text is in the
        // box, not a key.
        MethodBox.ItemsSource = new[] { "Erfassen.Verfahren.Nullen", "Erfassen.Verfahren.Zufall", "Erfassen.Verfahren.Hersteller", "Erfassen.Verfahren.Unbekannt" }
            .Select(k => t[k]).ToList();
        MethodBox.SelectedIndex = 0;
        // The job saved in the settings is preselected if it is still open; otherwise LoadJobs
        // falls back to the "no job" entry.
        LoadJobs(options.WipeJob);
        StatusText.Text = t["Status.Bereit"];

        // Closing the window cancels a running check, so the read stops instead of running on
        // after the window is gone.
        Closing += (_, _) => _cts?.Cancel();
        Loaded += async (_, _) => await LoadDisksAsync();
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await LoadDisksAsync();

    /// <summary>
    /// Storage disks rather than volumes – the device is what carries the data, its capacity is
    /// its <i>nominal</i> size (a "500 GB" drive is 466.5 GiB, and a volume label would lie about
    /// exactly that), and its ATA identity names the serial number that is printed on the label.
    /// </summary>
    private async Task LoadDisksAsync()
    {
        // In demo mode the fixed rows from ShowDemoForSnapshot must survive the Loaded event,
        // which would otherwise replace them with real disks.
        if (_demo) return;
        var t = DalsarioTexts.Instance;
        RefreshButton.IsEnabled = false;
        StatusText.Text = t["Loeschen.Liest"];
        try
        {
            // The disk, SMART and identity queries run on a worker thread; only the list and
            // control updates after the await touch the UI.
            var (all, smart, identities) = await Task.Run(async () =>
            {
                var storage = await DiskReader.ReadAsync(CancellationToken.None);
                IReadOnlyList<SmartReport> reports;
                // If SMART cannot be read, the disks are still listed, just without SMART data.
                try { reports = SmartReader.Read(); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Management.ManagementException)
                    { reports = []; }
                // The identity is only asked of the disks that are listed.
                var identityByNumber = storage
                    .Where(d => !d.IsSystem && !d.IsBoot)
                    .ToDictionary(d => d.Number, d => AtaPassThrough.Identify(d.Number));
                return (storage, reports.ToDictionary(r => r.DiskNumber), identityByNumber);
            });
            // The same system/boot filter as the identity query, sorted by disk number, so every
            // row has a matching identity lookup.
            _rows = all.Where(d => !d.IsSystem && !d.IsBoot).OrderBy(d => d.Number)
                .Select(d => new WipeDiskRow(d, identities.GetValueOrDefault(d.Number),
                    smart.GetValueOrDefault(d.Number), WipeBlock.None))
                .ToList();

            // A refresh keeps the selected disk if its number is still listed; otherwise the first
            // disk is selected, or nothing when the list is empty.
            var selected = (DiskBox.SelectedItem as WipeDiskRow)?.Disk.Number;
            DiskBox.ItemsSource = _rows;
            DiskBox.SelectedItem = _rows.FirstOrDefault(r => r.Disk.Number == selected) ?? _rows.FirstOrDefault();
            if (_rows.Count == 0)
                ShowNotice("Dalsario.Hinweis", "Dalsario.Symbol.Hinweis", t["Erfassen.KeinePlatteTitel"], t["Erfassen.KeinePlatte"]);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Management.ManagementException)
        {
            ShowNotice("Dalsario.Hinweis.Fehler", "Dalsario.Symbol.Fehler", t["Loeschen.FehlerTitel"], ex.Message);
        }
        finally
        {
            // Refresh stays disabled if a check is still running when a reload finishes.
            RefreshButton.IsEnabled = _cts is null;
            StatusText.Text = t["Status.Bereit"];
        }
    }

    private void Disk_Changed(object sender, SelectionChangedEventArgs e) => ShowDisk(DiskBox.SelectedItem as WipeDiskRow);

    private void ShowDisk(WipeDiskRow? row)
    {
        var t = DalsarioTexts.Instance;
        // Any progress or result from the previous disk is hidden first; a matching stored result
        // is shown again at the end.
        CheckProgressPanel.Visibility = ResultBox.Visibility = Visibility.Collapsed;
        if (row is null)
        {
            FactsLeft.ItemsSource = FactsRight.ItemsSource = null;
            SmartGrid.ItemsSource = null;
            return;
        }
        var disk = row.Disk;

        // What the record would say – shown now, while the serial number is still to be confirmed.
        var draft = Draft(row, DateTimeOffset.Now, "", null);
        // A USB disk shows its own interface when one is known and the generic adapter text when
        // not; other disks show the bus type reported by Windows.
        var link = draft.Disk.ViaUsb
            ? (draft.Disk.OwnInterface.Length > 0 ? t.Format("Erfassen.UeberUsb", draft.Disk.OwnInterface) : t["Erfassen.UsbAdapter"])
            : disk.BusType;
        var form = WipeLabels.FormFactorText(draft.Disk);
        FactsLeft.ItemsSource = new List<CaptureFact>
        {
            new(t["Loeschen.Bericht.Modell"], row.Model, true),
            new(t["Loeschen.Bericht.Seriennummer"], row.SerialNumber.Length > 0 ? row.SerialNumber : "–", true),
            new(t["Loeschen.Bericht.SeriennummerWindows"], disk.SerialNumber.Trim().Length > 0 ? disk.SerialNumber.Trim() : "–", false),
            new(t["Loeschen.Bericht.Firmware"], row.Identity?.Firmware is { Length: > 0 } fw ? fw : "–", false),
            new(t["Loeschen.Bericht.Anschluss"], link + " · " + row.Media + (form.Length > 0 ? " · " + form : ""), false),
            new(t["Erfassen.Drehzahl"], row.Identity?.RotationRate is { } rpm
                ? (rpm <= 1 ? (rpm == 1 ? t["Erfassen.DrehzahlSsd"] : "–") : $"{rpm:N0} U/min") : "–", false),
        };

        // Disks that still carry partitions are noteworthy – a record about a never-initialised
        // disk is the common, unremarkable case.
        var partitions = disk.Partitions.Count == 0 ? t["Erfassen.KeinePartitionen"]
            : string.Join("\n", disk.Partitions.Select(p => string.Join(" · ",
                new[] { (p.DriveLetter is { } l ? $"{l}: " : "") + (p.Label.Length > 0 ? p.Label : t.Format("Erfassen.Partition", p.Number)),
                    p.FileSystem, WipeReport.Size(p.Size) }.Where(s => s.Length > 0))));
        FactsRight.ItemsSource = new List<CaptureFact>
        {
            new(t["Loeschen.Bericht.Groesse"], WipeReport.NominalSize(disk.Size) + " (" + disk.Size.ToString("N0") + " Bytes)", true),
            new(t["Erfassen.Sektoren"], t.Format("Loeschen.Bericht.Sektoren", disk.LogicalSectorSize), false),
            new(t["Erfassen.Partitionsstil"], disk.Style.ToString().ToUpperInvariant() == "RAW" ? t["Erfassen.Leer"] : disk.Style.ToString().ToUpperInvariant(), false),
            new(t["Erfassen.Partitionen"], partitions, false),
            new(t["Erfassen.Smart"], row.SmartLine, row.Smart?.Assessment is SmartAssessment.Bad),
        };

        // The SMART title and grid are hidden when the disk has no attributes.
        var attributes = row.Smart?.Attributes.Select(a => new SmartAttributeRow(a)).ToList() ?? [];
        SmartGrid.ItemsSource = attributes;
        SmartTitle.Visibility = SmartGrid.Visibility = attributes.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        // A result already taken stays valid while it concerns the same disk and serial number.
        if (_check is { } c && c.Disk == disk.Number && c.Serial == row.SerialNumber)
            ShowResult(c.Result);
    }

    /// <summary>The record as a draft – date, method and evidence come from the caller, so the
    /// same code path produces the sample before a check exists.</summary>
    private static WipeRecord Draft(WipeDiskRow row, DateTimeOffset date, string method, WipeCapture? capture)
    {
        // The record's mark is the label of the first partition whose name starts with the
        // localized mark prefix, ignoring case; with no such partition it is null.
        var disk = row.Disk;
        var label = disk.Partitions.FirstOrDefault(p => p.Label.StartsWith(DalsarioTexts.Instance["Loeschen.Kennzeichen"], StringComparison.OrdinalIgnoreCase))?.Label;

        // Verified is true only when evidence is passed, so the preview draft is never marked as
        // verified.
        return new WipeRecord(
            Id: Guid.NewGuid(), Started: date, Finished: date,
            Customer: "", Reference: "", Operator: "",
            Computer: Environment.MachineName, Tool: "DALSARIO.Explorer " + WipeWindow.AppVersion(),
            Disk: row.RecordedDisk, Smart: row.RecordedSmart!, Target: DalsarioTexts.Instance["Loeschen.Bereich.Datentraeger"],
            Method: method, Verified: capture is not null, Result: WipeResult.Erased,
            WrittenBytes: 0, BadBytes: 0, Mark: label!,
            JobId: null, Capture: capture);
    }

    // === Reading the disk ======================================================

    /// <summary>The read share of the selected option, as a fraction of the disk.</summary>
    private double Share => Share1.IsChecked == true ? 0.01 : Share100.IsChecked == true ? 1.0 : 0.10;

    /// <summary>Reads the chosen share of the disk and sorts what it finds; a second click while it
    /// runs cancels it.</summary>
    private async void Check_Click(object sender, RoutedEventArgs e)
    {
        var t = DalsarioTexts.Instance;
        // The same button starts and cancels a check: while _cts exists, a click only requests
        // cancellation.
        if (_cts is not null) { _cts.Cancel(); return; }
        if (DiskBox.SelectedItem is not WipeDiskRow row) return;
        var disk = row.Disk;

        _cts = new CancellationTokenSource();
        // Disk selection, refresh and capture are locked while reading, so the result stored
        // afterwards belongs to the disk that was read.
        RefreshButton.IsEnabled = DiskBox.IsEnabled = CaptureButton.IsEnabled = false;
        CheckButtonText.Text = t["Setup.Abbrechen"];
        ResultBox.Visibility = Visibility.Collapsed;
        CheckBar.Value = 0;
        CheckProgressText.Text = "";
        CheckProgressPanel.Visibility = Visibility.Visible;
        var progress = new Progress<WipeCheckProgress>(p =>
        {
            // The bar runs from 0 to 1, for example 50 of 200 blocks gives 0.25; a total of 0
            // gives 0.
            CheckBar.Value = p.Total > 0 ? (double)p.Done / p.Total : 0;
            CheckProgressText.Text = $"{p.Done:N0} / {p.Total:N0} · {WipeReport.Size(p.BytesRead)}";
        });
        try
        {
            // Read only: the check never writes to the disk it judges.
            using var source = Cloning.CloneWindow.OpenDisk(disk, writable: false);
            var result = await WipeChecker.CheckAsync(source, Share, progress, _cts.Token);
            // The result is tied to disk number and serial number, so Capture_Click and ShowDisk
            // can reject it for any other device.
            _check = (disk.Number, row.SerialNumber, result);
            ShowResult(result);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ShowNotice("Dalsario.Hinweis.Fehler", "Dalsario.Symbol.Fehler", t["Loeschen.FehlerTitel"], ex.Message);
        }
        finally
        {
            // Clearing _cts in finally returns the button to its start state whether the check
            // finished, was cancelled or failed.
            _cts.Dispose();
            _cts = null;
            CheckProgressPanel.Visibility = Visibility.Collapsed;
            CheckButtonText.Text = t["Erfassen.StartPruefung"];
            RefreshButton.IsEnabled = DiskBox.IsEnabled = CaptureButton.IsEnabled = true;
        }
    }

    private async void Capture_Click(object sender, RoutedEventArgs e)
    {
        var t = DalsarioTexts.Instance;
        if (DiskBox.SelectedItem is not WipeDiskRow row) return;
        // A capture needs a check of exactly this disk and serial number; a result for a previous
        // device in the same slot is refused.
        if (_check is null || _check.Value.Disk != row.Disk.Number || _check.Value.Serial != row.SerialNumber)
        { ShowNotice("Dalsario.Hinweis.Warnung", "Dalsario.Symbol.Warnung", t["Erfassen.ErstPruefenTitel"], t["Erfassen.ErstPruefen"]); return; }
        if (!_check.Value.Result.LooksWiped)
        { ShowNotice("Dalsario.Hinweis.Fehler", "Dalsario.Symbol.Fehler", t["Erfassen.NichtGeloeschtTitel"], t["Erfassen.NichtGeloescht"]); return; }

        // The date of the erasure must be given and may not lie in the future.
        if (!DateTime.TryParse(DateBox.Text.Trim(), System.Globalization.CultureInfo.CurrentCulture,
                System.Globalization.DateTimeStyles.AllowWhiteSpaces, out var date)
            || date.Date > DateTime.Today || date.Year < 1990)
        {
            ShowNotice("Dalsario.Hinweis.Warnung", "Dalsario.Symbol.Warnung", t["Erfassen.DatumFalschTitel"], t["Erfassen.DatumFalsch"]);
            DateBox.Focus();
            return;
        }

        var job = JobBox.SelectedItem as JobChoice;
        // The erasure time is set to noon of the given day, taking the local offset, since the
        // form asks only for a date.
        var when = new DateTimeOffset(date.Date.AddHours(12));

        var result = _check.Value.Result;
        // Data and random blocks are counted together as the blocks with content.
        var capture = new WipeCapture(DateTimeOffset.Now, result.Share, result.Blocks,
            result.DataBlocks + result.RandomBlocks, result.Verdict, NoteBox.Text.Trim());

        // An empty method box falls back to the unknown-method text.
        var method = MethodBox.Text.Trim().Length > 0 ? MethodBox.Text.Trim() : t["Erfassen.Verfahren.Unbekannt"];
        var record = Draft(row, when, method, capture) with
        {
            Customer = CustomerBox.Text.Trim(), Reference = job?.Job?.Number ?? "",
            Operator = OperatorBox.Text.Trim(), JobId = job?.Job?.Id,
        };

        WipeRecord created;
        // Add receives a one-element list and returns the stored records; element 0 is this record
        // with its assigned display number.
        try { created = _store.Add([record], new Workstation(Workstation.DefaultPath).Letter)[0]; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ShowNotice("Dalsario.Hinweis.Fehler", "Dalsario.Symbol.Fehler", t["Loeschen.FehlerTitel"],
                t.Format("Loeschen.Fehler.Liste", ex.Message));
            return;
        }

        // The operator is saved only after the record is stored, so a failed capture leaves the
        // settings as they were.
        var options = UserSettings.Load();
        options.WipeOperator = OperatorBox.Text.Trim();
        options.Save();

        var message = t.Format("Erfassen.Erfasst", created.DisplayNumber);
        try
        {
            // The protocol goes to the configured wipe folder or, if none is set, to a named
            // folder under My Documents.
            var folder = options.WipeFolder ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), t["Loeschen.OrdnerName"]);
            var name = t.Format("Erfassen.Dateiname", created.DisplayNumber, created.Customer.Length > 0 ? " " + JobsWindow.SafeName(created.Customer) : "");
            var pdf = await WipeReport.SaveAsync(WipeReport.Protocol([created]), Path.Combine(folder, JobsWindow.SafeName(name) + ".html"));
            // SaveAsync returns a PDF path or null; with null, the message points at the HTML
            // file.
            message += " " + t.Format(pdf is null ? "Loeschen.ProtokollHtml" : "Loeschen.ProtokollPdf", pdf ?? Path.Combine(folder, name + ".html"));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A failed protocol save only extends the message, because the record itself is
            // already stored.
            message += " " + t.Format("Loeschen.Fehler.Protokoll", ex.Message);
        }
        ShowNotice("Dalsario.Hinweis.Erfolg", "Dalsario.Symbol.Erfolg", t["Erfassen.ErfasstTitel"], message);

        // The label immediately – the drive goes into the out-tray with exactly this number.
        new LabelPrintWindow([created]) { Owner = this }.ShowDialog();
    }

    // === Jobs ===================================================================

    private sealed record JobChoice(WipeJob? Job, string Customer, string Text);

    private void LoadJobs(Guid? select)
    {
        var t = DalsarioTexts.Instance;
        WipeJobData data;
        try { data = _jobs.Load(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        { data = new WipeJobData([], []); }

        // The first entry is always "no job", so the job box never starts empty, even when the job
        // file cannot be read.
        var choices = new List<JobChoice> { new(null, "", t["Erfassen.OhneAuftrag"]) };
        // Only open jobs are offered, newest first, each shown as number and customer, with empty
        // parts left out.
        choices.AddRange(data.Jobs.Where(j => j.Status == WipeJobStatus.Open).OrderByDescending(j => j.Created)
            .Select(j => new JobChoice(j, data.CustomerName(j),
                string.Join(" · ", new[] { j.Number, data.CustomerName(j) }.Where(s => s.Length > 0)))));
        JobBox.ItemsSource = choices;
        JobBox.SelectedItem = choices.FirstOrDefault(i => i.Job is not null && i.Job.Id == select) ?? choices[0];
    }

    /// <summary>A job pins the customer – and, while it is chosen, the person carrying it out.</summary>
    private void Job_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (JobBox.SelectedItem is not JobChoice choice) return;
        // With a job chosen, the customer box is locked to the job's customer; "no job" empties it
        // and unlocks it.
        CustomerBox.IsEnabled = choice.Job is null;
        CustomerBox.Text = choice.Customer;
        // A job with no operator leaves the operator as typed.
        if (choice.Job?.Operator is { Length: > 0 } op) OperatorBox.Text = op;
    }

    // === Register ===============================================================

    private void List_Click(object sender, RoutedEventArgs e) => new WipeListWindow { Owner = this }.Show();

    /// <summary>
    /// Style and symbol are resource keys; FindResource throws if either key is missing.
    /// </summary>
    private void ShowNotice(string style, string symbol, string title, string text)
    {
        Notice.Style = (Style)FindResource(style);
        NoticeSymbol.Text = (string)FindResource(symbol);
        NoticeTitle.Text = title;
        NoticeText.Text = text;
        Notice.Visibility = Visibility.Visible;
    }

    /// <summary>Shows a finished check without reading anything, for screenshots; in normal
    /// operation a check result only comes from a live run.</summary>
    internal void ShowDemoForSnapshot(bool data)
    {
        // Setting _demo first stops LoadDisksAsync from replacing these fixed rows when the window
        // loads.
        _demo = true;
        var disk = new DiskInfo(2, "JMicron Generic", "USB", MediaKind.Unknown, PartitionStyle.Gpt,
            500_107_862_016, false, false, false, DiskHealth.Healthy,
            [new PartitionInfo(1, 'F', 1_048_576, 500_105_764_864, PartitionRole.Data, false, false, "GELÖSCHT 2025-03-14", "NTFS", null, null)],
            512, "152D00539000");
        var smart = new SmartReport(2, 31, 44, 28_904, 3_120, null, null, null, false,
            [new(1, 200, 200, 0, 51), new(5, 200, 200, 0, 140), new(9, 61, 61, 28_904, 0),
             new(12, 97, 97, 3_120, 0), new(194, 112, 98, 31, 0), new(197, 200, 200, 0, 0),
             new(198, 100, 253, 0, 0), new(199, 200, 200, 0, 0)]);
        var identity = new AtaIdentity("WDC WD5000AAKX-00ERMA0", "WD-WCAV2K384712", "15.01H15",
            null, 7200, 3, "SATA");
        _rows = [new WipeDiskRow(disk, identity, smart, WipeBlock.None)];
        DiskBox.ItemsSource = _rows;
        DiskBox.SelectedItem = _rows[0];

        // One tenth of the drive read back, with data found or without.
        var result = data
            ? new WipeCheckResult(0.10, 47_700, 31_402, 0, 0, 16_298, 0, null,
                [1048576, 2097152, 5242880], 50_017_000_000L, WipeCheckVerdict.Data)
            : new WipeCheckResult(0.10, 47_700, 47_697, 0, 0, 3, 0, null, [0, 1048576, 3222274048], 50_017_000_000L, WipeCheckVerdict.Zeros);
        // Storing the result with the demo serial makes ShowDisk and Capture_Click treat it like a
        // live check.
        _check = (2, _rows[0].SerialNumber, result);
        ShowResult(result);

        DateBox.Text = new DateTime(2025, 3, 14).ToString("d");
        // When the environment variable is "1", the form scrolls to its end once the dispatcher is
        // idle, after layout has run.
        if (Environment.GetEnvironmentVariable("DALSARIO_EXPLORER_SNAPSHOT_SCROLL") == "1")
            Dispatcher.BeginInvoke(Form.ScrollToEnd, DispatcherPriority.ApplicationIdle);
    }

    private void ShowResult(WipeCheckResult result)
    {
        var t = DalsarioTexts.Instance;
        // Zeros shows success, MostlyZeros and Unreadable show a warning, and every other verdict
        // shows an error.
        var (style, symbol) = result.Verdict switch
        {
            WipeCheckVerdict.Zeros
                => ("Dalsario.Hinweis.Erfolg", "Dalsario.Symbol.Erfolg"),
            WipeCheckVerdict.MostlyZeros or WipeCheckVerdict.Unreadable
                => ("Dalsario.Hinweis.Warnung", "Dalsario.Symbol.Warnung"),
            _ => ("Dalsario.Hinweis.Fehler", "Dalsario.Symbol.Fehler"),
        };
        ResultBox.Style = (Style)FindResource(style);
        ResultSymbol.Text = (string)FindResource(symbol);
        // The title and text keys are built from the verdict's enum name, so each verdict needs
        // its own pair of entries in the texts.
        ResultTitle.Text = t["Erfassen.Urteil." + result.Verdict];
        ResultText.Text = t["Erfassen.UrteilText." + result.Verdict];
        var text = t.Format("Erfassen.Ergebnis", result.Share.ToString("P0"), result.Blocks,
            WipeReport.Size(result.BytesRead), result.ZeroBlocks, result.PatternBlocks,
            result.DataBlocks + result.RandomBlocks, result.UnreadableBlocks);
        // At most the first eight data offsets are listed, each formatted as a size.
        if (result.DataOffsets.Count > 0)
            text += "\n" + t.Format("Erfassen.Fundstellen", string.Join(", ", result.DataOffsets.Take(8).Select(o => WipeReport.Size(o))));
        ResultFacts.Text = text;
        ResultBox.Visibility = Visibility.Visible;
    }
}
