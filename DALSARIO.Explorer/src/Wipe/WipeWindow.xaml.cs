/*
 * Lets an operator choose disks, overwrite them, and then record the results, save a protocol,
 * optionally mark each erased disk with an NTFS volume, and print labels. The constructor restores
 * the saved settings and loads customers and jobs. The Loaded event reads the disks off the UI
 * thread into rows that WipeRules has checked. Start_Click validates the form, asks for
 * confirmation, saves the settings and hands a RunOptions snapshot to RunAsync, which wipes the
 * chosen rows one after another. While a run is active, _cts is non-null, and AskCancel, OnClosing
 * and LoadDisksAsync all check it. The static members at the end write sample files and a demo
 * view for screenshots.
 */
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Dalsario.Design;
using DALSARIO.Explorer.Core.Cloning;
using DALSARIO.Explorer.Core.Hex;
using DALSARIO.Explorer.Core.Smart;
using DALSARIO.Explorer.Core.Storage;
using DALSARIO.Explorer.Core.Wipe;

namespace DALSARIO.Explorer.Wipe;

/// <summary>Datenträger löschen: Auswahl der Platten, Überschreiben mit wahlweiser Prüfung, anschließend Protokoll, Kennzeichnung und Etiketten.</summary>
public partial class WipeWindow : Window
{
    private readonly WipeStore _store = new(WipeStore.DefaultPath);
    private readonly WipeJobStore _jobs = new(WipeJobStore.DefaultPath);
    private readonly UserSettings _settings = UserSettings.Load();
    /// <summary>
    /// Non-null only between the start and the end of RunAsync; AskCancel, OnClosing and the
    /// refresh button state all rely on that.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Set when the user confirmed cancelling while closing; RunAsync then closes the window once
    /// its cleanup has run.
    /// </summary>
    private bool _closeWhenDone;
    /// <summary>
    /// Path of the protocol from the last run that saved one: the PDF if SaveAsync produced one,
    /// otherwise the HTML file.
    /// </summary>
    private string? _lastProtocol;
    private List<WipeDiskRow> _rows = [];
    /// <summary>
    /// Set by ShowDemoForSnapshot so that a later LoadDisksAsync does not replace the fixed demo
    /// rows with real disks.
    /// </summary>
    private bool _demo;

    public WipeWindow()
    {
        InitializeComponent();
        var t = DalsarioTexts.Instance;
        Title = t["Loeschen.Titel"];
        // Falls back to the Windows account name when no operator was stored.
        OperatorBox.Text = _settings.WipeOperator ?? Environment.UserName;
        FolderBox.Text = _settings.WipeFolder ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            t["Loeschen.OrdnerName"]);
        VerifyBox.IsChecked = _settings.WipeVerify;
        MarkBox.IsChecked = _settings.WipeMark;
        LabelBox.IsChecked = _settings.WipePrintLabels;
        var printers = WipeLabels.Printers();
        PrinterBox.ItemsSource = printers;
        // A stored printer is reused only if it is still among the installed printers; otherwise
        // WipeLabels.Preferred chooses one, possibly none.
        PrinterBox.SelectedItem = printers.Contains(_settings.WipePrinter ?? "") ? _settings.WipePrinter : WipeLabels.Preferred(printers);
        LabelFormatBox.ItemsSource = WipeLabels.Formats;
        // An unknown or missing stored key falls back to the first format, so Formats must hold at
        // least one entry.
        LabelFormatBox.SelectedItem = WipeLabels.Formats.FirstOrDefault(f => f.Key == _settings.WipeLabelFormat) ?? WipeLabels.Formats[0];
        // Subscribed only after the initial selection, so restoring the stored format does not run
        // PrinterFor and override the restored printer.
        LabelFormatBox.SelectionChanged += LabelFormat_Changed;
        // With no printer to select, label printing starts switched off.
        if (PrinterBox.SelectedItem is null) LabelBox.IsChecked = false;
        try
        {
            // Customer suggestions come from earlier records: empty names are dropped, and names
            // that differ only in case are merged and sorted. If the store cannot be read or
            // parsed, the list simply stays empty.
            CustomerBox.ItemsSource = _store.Load().Select(r => r.Customer).Where(c => c.Length > 0).Distinct(StringComparer.CurrentCultureIgnoreCase)
                .OrderBy(c => c, StringComparer.CurrentCultureIgnoreCase).ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException) { }
        // Reselects the job used last time, if it is still open.
        LoadJobs(_settings.WipeJob);
        // The protocol buttons only appear after a run has saved a protocol.
        NoticeButtons.Visibility = Visibility.Collapsed;
        SetStatus(t["Status.Bereit"]);
        Closing += OnClosing;
        // Disks are read once the window is shown, not in the constructor, so the window appears
        // before the slow disk query finishes.
        Loaded += async (_, _) => await LoadDisksAsync();
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await LoadDisksAsync();

    /// <summary>
    /// Reads the disks, SMART data and ATA identities on a worker thread, then builds one row per
    /// disk with its block reason. Any IO, access or WMI error is shown in the notice area instead
    /// of the list.
    /// </summary>
    private async Task LoadDisksAsync()
    {
        if (_demo) return;
        var t = DalsarioTexts.Instance;
        RefreshButton.IsEnabled = false;
        // A negative progress value makes SetStatus show an indeterminate bar.
        SetStatus(t["Loeschen.Liest"], -1);
        try
        {
            // Captured on the UI thread before Task.Run because BusyPaths reads the folder text
            // box.
            var busyNow = BusyPaths();
            var (disks, smart, identities) = await Task.Run(async () =>
            {
                var disks = await DiskReader.ReadAsync(CancellationToken.None);
                IReadOnlyList<SmartReport> smart;
                // A SMART failure only leaves the rows without SMART data; it does not stop the
                // listing.
                try { smart = SmartReader.Read(); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Management.ManagementException) { smart = Array.Empty<SmartReport>(); }
                // ATA identify is sent only to disks that are neither system nor boot disks; the
                // others later get a null identity through GetValueOrDefault.
                var identities = disks.Where(d => !d.IsSystem && !d.IsBoot).ToDictionary(d => d.Number, d => AtaPassThrough.Identify(d.Number));
                return (disks, smart.ToDictionary(r => r.DiskNumber), identities);
            });
            // Rows are ordered by disk number, and each carries the WipeRules verdict against the
            // paths that must not be touched.
            _rows = disks.OrderBy(d => d.Number)
                .Select(d => new WipeDiskRow(d, identities.GetValueOrDefault(d.Number), smart.GetValueOrDefault(d.Number), WipeRules.Check(d, busyNow))).ToList();
            DiskList.ItemsSource = _rows;
            // The empty text appears when no row is selectable, even if the list shows rows such
            // as the system disk.
            EmptyText.Visibility = _rows.Any(r => r.CanSelect) ? Visibility.Collapsed : Visibility.Visible;
            EmptyText.Text = t["Loeschen.KeineDatentraeger"];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Management.ManagementException)
        {
            ShowNotice("Dalsario.Hinweis.Fehler", "Dalsario.Symbol.Fehler", t["Loeschen.FehlerTitel"], ex.Message);
        }
        finally
        {
            // Refresh stays disabled while a wipe is running.
            RefreshButton.IsEnabled = _cts is null;
            SetStatus(t["Status.Bereit"]);
        }
    }

    /// <summary>Pfade, die nicht angetastet werden dürfen: das eigene Programm, der Temp-Ordner, der Protokollordner, die Liste selbst.</summary>
    private string[] BusyPaths() => [Environment.ProcessPath ?? "", AppContext.BaseDirectory, Path.GetTempPath(), FolderBox.Text.Trim(), WipeStore.DefaultPath];

    /// <summary>
    /// The dialog starts in the current folder only if that folder exists.
    /// </summary>
    private void Folder_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog();
        if (Directory.Exists(FolderBox.Text)) dialog.InitialDirectory = FolderBox.Text;
        if (dialog.ShowDialog(this) == true) FolderBox.Text = dialog.FolderName;
    }

    /// <summary>
    /// Prints a single label built from a fixed sample disk and the current form values, so the
    /// operator can check printer and format before a run.
    /// </summary>
    private void TestLabel_Click(object sender, RoutedEventArgs e)
    {
        var t = DalsarioTexts.Instance;
        // Both a printer and a format are needed; otherwise the error appears under the start
        // button and nothing prints.
        if (PrinterBox.SelectedItem is not string printer || LabelFormatBox.SelectedItem is not LabelFormat format) { ShowFieldError(t["Loeschen.Fehler.KeinDrucker"]); return; }
        var sample = new WipeRecord(Guid.Empty, DateTimeOffset.Now, DateTimeOffset.Now, CustomerBox.Text.Trim(), ReferenceBox.Text.Trim(),
            OperatorBox.Text.Trim(), Environment.MachineName, "", new WipeDisk("WDC WD800JD-75MSA3", "WD-WCAV12345678", "", "SATA", "HDD", 80026361856L,
                512, "", DiskFormFactor.Unknown, ""), new WipeSmart(SmartAssessment.Good, 41234, 1204, 31, null, 0, 0, 0, []),
            "", t["Loeschen.Verfahren.Kurz"], true, WipeResult.Erased, 0, 0, null, null, "");
        try
        {
            // The customer label option is read fresh from the settings file, not from the copy
            // loaded with the window.
            WipeLabels.Print(printer, format, [sample], new(UserSettings.Load().WipeLabelCustomer));
            ShowNotice("Dalsario.Hinweis", "Dalsario.Symbol.Hinweis", t["Loeschen.ProbedruckTitel"], t.Format("Loeschen.Probedruck.Text", printer));
        }
        catch (Exception ex) when (ex is System.Printing.PrintSystemException or InvalidOperationException or IOException)
        {
            ShowNotice("Dalsario.Hinweis.Fehler", "Dalsario.Symbol.Fehler", t["Loeschen.Etikett.FehlerTitel"], ex.Message);
        }
    }

    /// <summary>Zum gewählten Etikettenformat den passenden Drucker wählen.</summary>
    private void LabelFormat_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Lets WipeLabels pick a printer that suits the new format, passing the current printer so
        // it can be kept.
        if (LabelFormatBox.SelectedItem is LabelFormat format && PrinterBox.ItemsSource is IReadOnlyList<string> printers)
            PrinterBox.SelectedItem = WipeLabels.PrinterFor(format, printers, PrinterBox.SelectedItem as string);
    }

    private void List_Click(object sender, RoutedEventArgs e) => new WipeListWindow { Owner = this }.Show();

    private void OpenProtocol_Click(object sender, RoutedEventArgs e)
    {
        // Opens the file with its associated program; nothing happens if the file no longer
        // exists.
        if (_lastProtocol is not null && File.Exists(_lastProtocol))
            Process.Start(new ProcessStartInfo(_lastProtocol) { UseShellExecute = true })?.Dispose();
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        // Before any protocol exists this opens the folder from the box; afterwards it opens the
        // folder of the last protocol.
        var folder = _lastProtocol is null ? FolderBox.Text : Path.GetDirectoryName(_lastProtocol);
        if (Directory.Exists(folder)) Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true })?.Dispose();
    }

    /// <summary>
    /// Checks run in this order, and the first failing check shows its error and returns: changes
    /// allowed, at least one disk, an absolute folder, no chosen disk blocked, a printer if labels
    /// are wanted. Only then is the user asked to confirm.
    /// </summary>
    private async void Start_Click(object sender, RoutedEventArgs e)
    {
        var t = DalsarioTexts.Instance;
        StartError.Visibility = Visibility.Collapsed;
        // Settings are reloaded, so a lock set in another window since this one opened still
        // applies.
        if (!UserSettings.Load().AllowChanges) { ShowFieldError(t["Aendern.GesperrtFenster"]); return; }
        // A row must be both ticked and selectable; a ticked but blocked row is ignored.
        var chosen = _rows.Where(r => r.IsSelected && r.CanSelect).ToList();
        if (chosen.Count == 0) { ShowFieldError(t["Loeschen.Fehler.KeineAuswahl"]); return; }
        var folder = FolderBox.Text.Trim();
        // Relative paths are rejected, so the protocol cannot end up relative to the working
        // directory.
        if (folder.Length == 0 || !Path.IsPathFullyQualified(folder)) { ShowFieldError(t["Loeschen.Fehler.Ordner"]); return; }
        // Checks again with the current folder, because the folder may have been changed to one on
        // a chosen disk since the list was read.
        if (chosen.Any(r => WipeRules.Check(r.Disk, BusyPaths()) != WipeBlock.None)) { ShowFieldError(t["Loeschen.Fehler.OrdnerAufPlatte"]); return; }
        var printLabels = LabelBox.IsChecked == true;
        if (printLabels && PrinterBox.SelectedItem is not string) { ShowFieldError(t["Loeschen.Fehler.KeinDrucker"]); return; }
        // Each disk appears on its own line with title and serial number, so the operator can
        // match them against the physical drives.
        var names = string.Join("\n", chosen.Select(r => "• " + r.Title + " · " + t.Format("Loeschen.Seriennummer", r.SerialNumber)));
        // No is the default button, so pressing Enter does not start an erase.
        if (MessageBox.Show(this, t.Format("Loeschen.Frage", chosen.Count, names), t["Loeschen.FrageTitel"], MessageBoxButton.YesNo,
            MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        // Saved before the run, so the choices are kept even if the run fails.
        SaveSettings();
        // The printer is null when labels are off, and the job id is null for the "no job" entry.
        await RunAsync(chosen, new(CustomerBox.Text.Trim(), ReferenceBox.Text.Trim(), OperatorBox.Text.Trim(), folder,
            VerifyBox.IsChecked == true, MarkBox.IsChecked == true, printLabels ? PrinterBox.SelectedItem as string : null,
            LabelFormatBox.SelectedItem as LabelFormat ?? WipeLabels.Formats[0], (JobBox.SelectedItem as JobChoice)?.Job?.Id));
    }

    /// <summary>
    /// Form values frozen at start, so RunAsync never reads controls the user might edit during the
    /// run.
    /// </summary>
    private sealed record RunOptions(string Customer, string Reference, string Operator, string Folder, bool Verify, bool Mark,
        string? Printer, LabelFormat LabelFormat, Guid? JobId);

    /// <summary>Löscht die gewählten Platten nacheinander, kennzeichnet sie auf Wunsch, trägt sie in die
    /// Liste ein, speichert das Protokoll und druckt die Etiketten.</summary>
    private async Task RunAsync(List<WipeDiskRow> rows, RunOptions options)
    {
        var t = DalsarioTexts.Instance;
        // Setting _cts marks the run as active for AskCancel, OnClosing and LoadDisksAsync.
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        StartButton.IsEnabled = RefreshButton.IsEnabled = false;
        CancelButton.IsEnabled = true;
        Notice.Visibility = Visibility.Collapsed;
        // The protected paths come from the options, so editing the folder box during the run
        // cannot change which disks are blocked.
        var busy = BusyPathsSnapshot(options);
        // AppVersion drops everything after '+', so an informational version of 1.2.0+abc gives
        // "DALSARIO.Explorer 1.2.0".
        var tool = "DALSARIO.Explorer " + AppVersion();
        var method = t[options.Verify ? "Loeschen.Verfahren.MitPruefung" : "Loeschen.Verfahren.Kurz"];
        var records = new List<WipeRecord>();
        var problems = new List<string>();
        // Taken once, so every disk of the run ends up in a protocol file named after the same
        // start time.
        var runStarted = DateTimeOffset.Now;

        foreach (var row in rows)
        {
            // A cancelled run leaves the remaining disks untouched and unrecorded.
            if (ct.IsCancellationRequested) break;
            var disk = row.Disk;
            var log = new List<string>();
            Log(log, $"Datenträger {disk.Number}: {row.Model} · {row.SerialNumber} · {disk.Size:N0} Bytes · Sektor {disk.LogicalSectorSize}");
            row.ShowsProgress = true;
            row.Fraction = 0;
            SetStatus(row.Title, 0);

            // The folder or the program may have moved onto the disk since the start was confirmed.
            var block = WipeRules.Check(disk, busy);
            if (block != WipeBlock.None)
            {
                // A blocked disk gets a reason in its row and a temp log, but no record; it still
                // counts in the total shown at the end.
                row.ProgressText = t["Loeschen.Gesperrt." + block];
                Log(log, "Übersprungen: " + block);
                SaveLog(disk.Number, log);
                continue;
            }

            var started = DateTimeOffset.Now;
            var result = WipeResult.Unknown;
            long written = 0, bad = 0;
            var verified = false;
            string? error = null;
            // Progress<T> is created on the UI thread, so its callback updates the row and status
            // bar there.
            var progress = new Progress<WipeProgress>(p =>
            {
                row.Fraction = p.Fraction;
                // A fraction of 0.42 is shown as "42" in the current culture, together with the
                // throughput formatted by WipeReport.Size.
                row.ProgressText = t.Format(p.Stage == WipeStage.Writing ? "Loeschen.Lauf.Schreibt" : "Loeschen.Lauf.Prueft",
                    (p.Fraction * 100).ToString("0", CultureInfo.CurrentCulture), WipeReport.Size((long)p.BytesPerSecond));
                SetStatus(row.Title, p.Fraction * 100);
            });
            try
            {
                // The volumes stay locked and dismounted until the last byte is written and checked.
                using (var volumes = VolumeLock.Acquire(disk.Partitions))
                using (var target = Cloning.CloneWindow.OpenDisk(disk, writable: true))
                {
                    // Lists the volumes that were locked, or a dash if the disk had none.
                    Log(log, "Gesperrt: " + (volumes.Locked.Count > 0 ? string.Join(", ", volumes.Locked) : "–"));
                    var outcome = await DiskWiper.WipeAsync(target, options.Verify, progress, ct);
                    written = outcome.WrittenBytes;
                    bad = outcome.BadBytes;
                    // Verified only when verification covered the whole disk length, not just part
                    // of it.
                    verified = outcome.Verified && outcome.VerifiedBytes == outcome.Length;
                    // Cancelled takes precedence over failed, and failed over bad bytes. For
                    // example, a complete write with 4096 bad bytes gives ErasedWithErrors.
                    result = outcome.Cancelled ? WipeResult.Cancelled
                        : !outcome.Complete ? WipeResult.Failed
                        : outcome.BadBytes > 0 ? WipeResult.ErasedWithErrors : WipeResult.Erased;
                    Log(log, $"Geschrieben {outcome.WrittenBytes:N0} Bytes in {outcome.WriteTime}, geprüft {outcome.VerifiedBytes:N0} Bytes in {outcome.VerifyTime}, Fehlerstellen {outcome.BadBytes:N0} Bytes");
                }
            }
            catch (WipeRefusedException ex)
            {
                // A refused wipe keeps the count of bytes written before the disk stopped
                // accepting data.
                result = WipeResult.Failed;
                written = ex.WrittenBytes;
                error = ex.Message;
            }
            catch (OperationCanceledException)
            {
                // A thrown cancellation leaves the written and bad counts at zero.
                result = WipeResult.Cancelled;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                result = WipeResult.Failed;
                error = ex.Message;
            }
            if (error is not null) Log(log, "Fehler: " + error);
            Log(log, "Ergebnis: " + result);

            string? mark = null;
            // Only erased disks are marked; failed or cancelled ones stay unpartitioned.
            if (options.Mark && result is WipeResult.Erased or WipeResult.ErasedWithErrors)
            {
                row.ProgressText = t["Loeschen.Kennzeichen"];
                // A marking failure does not change the wipe result; it is only added to the
                // problems shown at the end.
                var (marked, markError) = await MarkAsync(disk.Number, DateTimeOffset.Now);
                mark = marked;
                if (markError is not null)
                {
                    problems.Add(row.Title + ": " + markError);
                    Log(log, "Kennzeichnung: " + markError);
                }
            }

            // The bar is set to full only on a clean erase; otherwise it stays where progress last
            // left it.
            row.Fraction = result == WipeResult.Erased ? 1 : row.Fraction;
            row.ProgressText = t["Loeschen.Ergebnis." + result] + (error is null ? "" : " · " + error);
            SaveLog(disk.Number, log);

            // Every disk that was not skipped gets a record, including failed and cancelled ones,
            // tied to the job chosen at start.
            records.Add(new WipeRecord(Guid.NewGuid(), started, DateTimeOffset.Now, options.Customer, options.Reference,
                options.Operator, Environment.MachineName, tool, row.RecordedDisk, row.RecordedSmart!, t["Loeschen.Bereich.Datentraeger"], method,
                verified, result, written, bad, mark!, error, "", options.JobId));
        }

        // The success style needs at least one record, every record erased cleanly, and no
        // problems with marking, list, protocol or labels.
        var style = records.Count > 0 && records.All(r => r.Result == WipeResult.Erased) && problems.Count == 0
            ? ("Dalsario.Hinweis.Erfolg", "Dalsario.Symbol.Erfolg") : ("Dalsario.Hinweis.Warnung", "Dalsario.Symbol.Warnung");
        // Counts clean erases against all chosen rows, so skipped disks lower the ratio.
        var message = t.Format("Loeschen.Lauf.Fertig", records.Count(r => r.Result == WipeResult.Erased), rows.Count);
        var saved = false;
        if (records.Count > 0)
        {
            // Holds what the store returns after adding; if adding fails, the protocol and labels
            // use the records as they were built.
            IReadOnlyList<WipeRecord> added = records;
            try
            {
                added = _store.Add(records, new Workstation(Workstation.DefaultPath).Letter);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
            {
                problems.Add(t.Format("Loeschen.Fehler.Liste", ex.Message));
            }

            try
            {
                // The file name uses the run start in the fixed pattern yyyy-MM-dd HH-mm, with the
                // customer appended after a space when one was entered.
                var name = t.Format("Loeschen.Dateiname", runStarted.ToString("yyyy-MM-dd HH-mm", CultureInfo.InvariantCulture),
                    options.Customer.Length > 0 ? " " + options.Customer : "");
                // SafeName replaces characters not allowed in file names, such as a slash in the
                // customer name, with '_'.
                var path = Path.Combine(options.Folder, SafeName(name) + ".html");
                // SaveAsync returns a PDF path when it produced one, otherwise null, in which case
                // the HTML path is remembered.
                var pdf = await WipeReport.SaveAsync(WipeReport.Protocol(added), path);
                _lastProtocol = pdf ?? path;
                saved = true;
                message += " " + t.Format(pdf is null ? "Loeschen.ProtokollHtml" : "Loeschen.ProtokollPdf", _lastProtocol);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                problems.Add(t.Format("Loeschen.Fehler.Protokoll", ex.Message));
            }

            if (options.Printer is { } printer)
            {
                // Labels are printed from the same records as the protocol.
                try { WipeLabels.Print(printer, options.LabelFormat, added, new(UserSettings.Load().WipeLabelCustomer)); }
                catch (Exception ex) when (ex is System.Printing.PrintSystemException or InvalidOperationException or IOException)
                {
                    problems.Add(t["Loeschen.Etikett.FehlerTitel"] + ": " + ex.Message);
                }
            }
        }

        // Clearing _cts ends the active state, so refresh works again and OnClosing no longer
        // blocks closing.
        _cts.Dispose();
        _cts = null;
        CancelButton.IsEnabled = false;
        StartButton.IsEnabled = RefreshButton.IsEnabled = true;
        SetStatus(t["Status.Bereit"]);
        if (problems.Count > 0) message += "\n" + string.Join("\n", problems);
        ShowNotice(style.Item1, style.Item2, t["Loeschen.Lauf.FertigTitel"], message);
        // Set after ShowNotice because ShowNotice always collapses the buttons.
        if (saved) NoticeButtons.Visibility = Visibility.Visible;
        // _cts is null by now, so OnClosing lets this close through.
        if (_closeWhenDone) Close();
    }

    /// <summary>
    /// Each line is prefixed with the local time as HH:mm:ss and two spaces.
    /// </summary>
    private static void Log(List<string> log, string line) => log.Add(DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + "  " + line);

    /// <summary>Ablaufprotokoll im Temp-Ordner: was der Zugriff auf den Datenträger gemeldet hat.</summary>
    private static void SaveLog(int diskNumber, List<string> log)
    {
        // The file name carries the disk number and the time to the second; write errors are
        // ignored so logging cannot fail a run.
        try
        {
            var dir = Path.Combine(Path.GetTempPath(), "DALSARIO.Explorer");
            Directory.CreateDirectory(dir);
            File.WriteAllLines(Path.Combine(dir, $"loeschen-platte{diskNumber}-{DateTime.Now:yyyy-MM-dd-HHmmss}.txt"), log);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Gelöschte Platte kennzeichnen: eine leere Platte erst initialisieren, dann den größten freien Bereich als NTFS mit dem Kennzeichen als Bezeichnung formatieren.</summary>
    private static async Task<(string? mark, string? error)> MarkAsync(int number, DateTimeOffset at)
    {
        // Each pass rereads the disk. A raw disk is initialized and the loop goes on to read it
        // again; a disk with a partition style gets its largest free region formatted as NTFS with
        // the mark as its label, and returns at once.
        var t = DalsarioTexts.Instance;
        // The label is built from local time, so it matches the clock at the workstation.
        var label = WipeRules.MarkLabel(at.ToLocalTime(), t["Loeschen.Kennzeichen"]);
        return await Task.Run<(string? mark, string? error)>(() =>
        {
            // nach dem Initialisieren die Platte neu lesen und im nächsten Durchgang formatieren
            for (var attempt = 0; attempt < 10; attempt++)
            {
                // Blocking on the async read is possible here because the whole loop already runs
                // on a worker thread.
                var disk = DiskReader.ReadAsync(CancellationToken.None).GetAwaiter().GetResult().FirstOrDefault(d => d.Number == number);
                // A disk that has disappeared since the wipe cannot be marked.
                if (disk is null) return (null, t["Loeschen.Fehler.Kennzeichnung"]);
                if (disk.Style == PartitionStyle.Raw)
                {
                    if (!StorageAdmin.Execute(new StorageTask(StorageTaskKind.InitializeDisk, number)).Succeeded) return (null, t["Loeschen.Fehler.Kennzeichnung"]);
                }
                else
                {
                    // The largest free region is chosen; a disk with no free region reports an
                    // error.
                    var area = DiskLayout.FreeRegions(disk).OrderByDescending(r => r.Size).FirstOrDefault();
                    if (area is null) return (null, t["Loeschen.Fehler.Kennzeichnung"]);
                    if (!StorageAdmin.Execute(new StorageTask(StorageTaskKind.CreatePartition, number, Offset: area.Offset, Size: area.Size, FileSystem: "NTFS", Label: label)).Succeeded)
                        return (null, t["Loeschen.Fehler.Kennzeichnung"]);
                    return (label, null);
                }
            }
            // Reached only if the disk still reads as raw after ten passes.
            return (null, t["Loeschen.Fehler.Kennzeichnung"]);
        });
    }

    /// <summary>Zu schützende Pfade am Lauf-Start aus den Optionen festhalten, ohne die Eingabefelder zu lesen.</summary>
    private static string[] BusyPathsSnapshot(RunOptions options) =>
        [Environment.ProcessPath ?? "", AppContext.BaseDirectory, Path.GetTempPath(), options.Folder, WipeStore.DefaultPath];

    /// <summary>
    /// Returns an empty string when the assembly has no informational version attribute.
    /// </summary>
    internal static string AppVersion() => typeof(WipeWindow).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0] ?? "";

    /// <summary>Für Dateinamen ungültige Zeichen ersetzen.</summary>
    private static string SafeName(string text)
        => new string(text.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray()).Trim();

    /// <summary>
    /// Loads the settings afresh instead of using the copy read with the window, so values saved
    /// elsewhere since then are kept.
    /// </summary>
    private void SaveSettings()
    {
        var settings = UserSettings.Load();
        settings.WipeOperator = OperatorBox.Text.Trim();
        settings.WipeJob = (JobBox.SelectedItem as JobChoice)?.Job?.Id;
        settings.WipeFolder = FolderBox.Text.Trim();
        settings.WipePrinter = PrinterBox.SelectedItem as string;
        settings.WipeLabelFormat = (LabelFormatBox.SelectedItem as LabelFormat)?.Key;
        settings.WipeVerify = VerifyBox.IsChecked == true;
        settings.WipeMark = MarkBox.IsChecked == true;
        settings.WipePrintLabels = LabelBox.IsChecked == true;
        settings.Save();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => AskCancel();

    /// <summary>
    /// Returns true when no run is active or the user confirmed; false when the user declined,
    /// which keeps the run going.
    /// </summary>
    private bool AskCancel()
    {
        if (_cts is null) return true;
        var t = DalsarioTexts.Instance;
        if (MessageBox.Show(this, t["Loeschen.AbbrechenFrage"], t["Setup.Abbrechen"], MessageBoxButton.YesNo,
            MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return false;
        // Only requests cancellation; the current disk stops at the wiper's next token check, and
        // the loop checks before each further disk.
        _cts?.Cancel();
        CancelButton.IsEnabled = false;
        return true;
    }

    /// <summary>
    /// While a run is active, closing is always refused. If the user confirms cancelling, RunAsync
    /// closes the window after it has saved what it has.
    /// </summary>
    private void OnClosing(object? sender, CancelEventArgs e)
    {
        if (_cts is null) return;
        e.Cancel = true;
        if (AskCancel()) _closeWhenDone = true;
    }

    // ── Aufträge ──────────────────────────────────────────────────────────

    /// <summary>Offene Aufträge in die Auswahl laden, „ohne Auftrag" zuerst.</summary>
    private void LoadJobs(Guid? select)
    {
        var t = DalsarioTexts.Instance;
        WipeJobData data;
        // An unreadable job file behaves like one with no jobs and no customers.
        try { data = _jobs.Load(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException) { data = new(new(), new()); }
        // The "no job" entry always comes first, with a null job.
        var items = new List<JobChoice> { new(null, "", t["Auftrag.Ohne"]) };
        // Only open jobs are listed, newest first. Each entry's text joins number, customer and
        // title with " · ", skipping empty parts.
        items.AddRange(data.Jobs.Where(j => j.Status == WipeJobStatus.Open).OrderByDescending(j => j.Created)
            .Select(j => new JobChoice(j, data.CustomerName(j), string.Join(" · ", new[] { j.Number, data.CustomerName(j), j.Title }.Where(s => s.Length > 0)))));
        JobBox.ItemsSource = items;
        // Falls back to "no job" when the wanted job is missing or no longer open.
        JobBox.SelectedItem = items.FirstOrDefault(i => i.Job?.Id == select) ?? items[0];
    }

    /// <summary>
    /// True when the previous selection was a job, so switching to "no job" clears only values a
    /// job filled in, not values the user typed.
    /// </summary>
    private bool _jobChosen;

    private sealed record JobChoice(WipeJob? Job, string Customer, string Text);

    private void Job_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (JobBox.SelectedItem is not JobChoice choice) return;
        var job = choice.Job;
        // Ein Auftrag legt Kunde und Bezug fest; beim Wechsel zu „ohne Auftrag" die übernommenen Werte leeren.
        CustomerBox.IsEnabled = ReferenceBox.IsEnabled = job is null;
        if (job is not null)
        {
            CustomerBox.Text = choice.Customer;
            ReferenceBox.Text = job.Number;
            // The operator is replaced only when the job names one.
            if (job.Operator.Length > 0) OperatorBox.Text = job.Operator;
        }
        else if (_jobChosen)
        {
            CustomerBox.Text = ReferenceBox.Text = "";
        }
        _jobChosen = job is not null;
    }

    private void Jobs_Click(object sender, RoutedEventArgs e)
    {
        var window = new JobsWindow { Owner = this };
        window.ShowDialog();
        // After the dialog, selects the job last used there, or else keeps the current job if it
        // is still open.
        LoadJobs(window.LastJob ?? (JobBox.SelectedItem as JobChoice)?.Job?.Id);
    }

    /// <summary>
    /// A null progress hides the bar, a negative one makes it indeterminate, and 0 to 100 sets its
    /// value; for example, 42 fills the bar to 42.
    /// </summary>
    private void SetStatus(string text, double? progress = null)
    {
        StatusText.Text = text;
        StatusProgress.Visibility = progress is null ? Visibility.Collapsed : Visibility.Visible;
        StatusProgress.IsIndeterminate = progress is < 0;
        StatusProgress.Value = progress is >= 0 ? progress.Value : 0;
    }

    private void ShowNotice(string style, string symbol, string title, string text)
    {
        // Both resource keys must exist, because FindResource throws for a missing key.
        Notice.Style = (Style)FindResource(style);
        NoticeSymbol.Text = (string)FindResource(symbol);
        NoticeTitle.Text = title;
        NoticeText.Text = text;
        // Each new notice hides the protocol buttons; RunAsync shows them again afterwards when a
        // protocol was saved.
        NoticeButtons.Visibility = Visibility.Collapsed;
        Notice.Visibility = Visibility.Visible;
    }

    private void ShowFieldError(string text)
    {
        StartError.Text = text;
        StartError.Visibility = Visibility.Visible;
    }

    /// <summary>Beispieldateien für Bildschirmfotos: Etiketten, Papierbögen, Protokolle, Liste und Auftragsprotokoll.</summary>
    internal static async Task WriteSamplesForSnapshotAsync(string folder)
    {
        // Writes PNG images of labels and paper sheets, and HTML protocols and lists, built from
        // invented records, into the given folder.
        var t = DalsarioTexts.Instance;
        var good = new WipeSmart(SmartAssessment.Good, 41234, 1204, 31, null, 0, 0, 0, []);

        WipeRecord Record(string model, string serial, string adapter, WipeResult result, long bad, int minutes) => new(
            Guid.NewGuid(), DateTimeOffset.Now.AddMinutes(-minutes), DateTimeOffset.Now, "Musterfirma GmbH", "Auftrag 2026-117",
            "Max Beispiel", "DALSARIO-WS01", "DALSARIO.Explorer 1.0.0",
            new WipeDisk(model, serial, "06.01D06", "USB", "HDD", 80026361856L, 512, adapter, DiskFormFactor.Unknown, "SATA"),
            result == WipeResult.Erased ? good : good with { Assessment = SmartAssessment.Warning, Reallocated = 912, Pending = 3 },
            t["Loeschen.Bereich.Datentraeger"], t["Loeschen.Verfahren.MitPruefung"],
            true, result, 80026361856L, bad, WipeRules.MarkLabel(DateTimeOffset.Now, t["Loeschen.Kennzeichen"]), null, "");

        var records = new[]
        {
            Record("WDC WD800JD-75MSA3", "WD-WCAV12345678", "152D00539000", WipeResult.Erased, 0, 38),
            Record("ST380815AS", "9RX4ABCD", "152D00539001", WipeResult.ErasedWithErrors, 4096, 41),
        };
        Directory.CreateDirectory(folder);

        // Etiketten in jedem Format auf weißem Grund
        foreach (var format in WipeLabels.Formats)
        {
            var width = WipeLabels.Dip(format.WidthMm);
            var height = WipeLabels.Dip(format.HeightMm);
            var label = WipeLabels.Label(records[0], width, height, new(true), format.OnPaper);
            // Rendered at three times the size at 288 DPI (3 × 96), so the image keeps the label's
            // layout at higher resolution.
            var bitmap = new RenderTargetBitmap((int)(width * 3), (int)(height * 3), 288, 288, PixelFormats.Pbgra32);
            var backdrop = new DrawingVisual();
            // The white background is rendered before the label so the PNG is not transparent.
            using (var dc = backdrop.RenderOpen()) dc.DrawRectangle(Brushes.White, null, new(0, 0, width, height));
            bitmap.Render(backdrop);
            bitmap.Render(label);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using var file = File.Create(Path.Combine(folder, "etikett-" + format.Key + ".png"));
            encoder.Save(file);
        }

        // Etikett einer Platte, die nicht vollständig gelöscht werden konnte
        var shown = records[0] with
        {
            Result = WipeResult.Failed,
            Mark = null,
            Error = "Ab Byte 1 234 567 890 nimmt die Platte keine Daten mehr an.",
        };
        // Failed-disk labels are written only for these three formats and have no white backdrop.
        foreach (var format in WipeLabels.Formats.Where(f => f.Key is "a4-25" or "a4-35" or "62x29"))
        {
            var label = WipeLabels.Label(shown, WipeLabels.Dip(format.WidthMm), WipeLabels.Dip(format.HeightMm), new(false), format.OnPaper);
            var bitmap = new RenderTargetBitmap((int)(WipeLabels.Dip(format.WidthMm) * 3), (int)(WipeLabels.Dip(format.HeightMm) * 3), 288, 288, PixelFormats.Pbgra32);
            bitmap.Render(label);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using var file = File.Create(Path.Combine(folder, "vernichten-" + format.Key + ".png"));
            encoder.Save(file);
        }

        // Papierbögen
        foreach (var format in WipeLabels.Formats.Where(f => f.OnPaper))
        {
            // Five labels alternate between the two records, so a sheet shows more than one label.
            var chunks = Enumerable.Range(0, 5).Select(i => records[i % 2]).ToList();
            // Only the first page of the paper document is rendered.
            var page = WipeLabels.PaperDocument(format, chunks, new(true)).Pages[0].Child;
            // Half again the size at 144 DPI, that is 1.5 × 96.
            var bitmap = new RenderTargetBitmap((int)(page.Width * 1.5), (int)(page.Height * 1.5), 144, 144, PixelFormats.Pbgra32);
            bitmap.Render(page);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using var file = File.Create(Path.Combine(folder, "bogen-" + format.Key + ".png"));
            encoder.Save(file);
        }

        // Etikett mit Nummer und Prüfergebnis
        var snapshotted = records[0] with
        {
            Number = "L26-A0051",
            Finished = new(2025, 3, 14, 12, 0, 0, TimeSpan.FromHours(1)),
            Capture = new(DateTimeOffset.Now, 0.1, 7630, 3, WipeCheckVerdict.Zeros, ""),
        };
        var sampleFormat = WipeLabels.Formats.First(f => f.Key == "a4-35");
        var details = WipeLabels.Label(snapshotted, WipeLabels.Dip(sampleFormat.WidthMm), WipeLabels.Dip(sampleFormat.HeightMm), new(false), true);
        var bitmapSample = new RenderTargetBitmap((int)(WipeLabels.Dip(sampleFormat.WidthMm) * 3), (int)(WipeLabels.Dip(sampleFormat.HeightMm) * 3), 288, 288, PixelFormats.Pbgra32);
        bitmapSample.Render(details);
        var sampleEncoder = new PngBitmapEncoder();
        sampleEncoder.Frames.Add(BitmapFrame.Create(bitmapSample));
        using (var sampleFile = File.Create(Path.Combine(folder, "erfasst-a4-35.png")))
            sampleEncoder.Save(sampleFile);

        await WipeReport.SaveAsync(WipeReport.Protocol([snapshotted]), Path.Combine(folder, "erfasst.html"));

        // Chargenliste
        await WipeReport.SaveAsync(WipeReport.List(records, "Musterfirma GmbH"), Path.Combine(folder, "liste.html"));
        await WipeReport.SaveAsync(WipeReport.Protocol(records), Path.Combine(folder, "protokoll.html"));

        // Auftragsprotokoll
        var customer = new WipeCustomer(Guid.NewGuid(), "Steuerberatung Muster KG", "Beispielgasse 1\n1010 Musterstadt", "Frau Mag. Muster");
        var job = new WipeJob(Guid.NewGuid(), "A26-0007", customer.Id, "Altgeräte Büro", "Max Beispiel", DateTimeOffset.Now, WipeJobStatus.Open, "");
        var samples = SampleRecords();
        // The first four samples are numbered for workstation A, and the remaining three for
        // workstation B under another computer name.
        var assigned = WipeNumbers.Assign(Array.Empty<WipeRecord>(), samples.Take(4), 'A')
            .Concat(WipeNumbers.Assign(Array.Empty<WipeRecord>(), samples.Skip(4).Select(r => r with { Computer = "WERKSTATT-2" }), 'B'))
            .ToList();
        await WipeReport.SaveAsync(WipeReport.JobProtocol(job, customer, assigned), Path.Combine(folder, "auftrag.html"));
    }

    /// <summary>Beispieldatensätze: sieben gelöschte Datenträger aus einer Werkstatt.</summary>
    internal static IReadOnlyList<WipeRecord> SampleRecords()
    {
        var t = DalsarioTexts.Instance;
        var good = new WipeSmart(SmartAssessment.Good, 41234, 1204, 31, null, 0, 0, 0, []);
        var now = DateTimeOffset.Now;
        // Incremented on each Sample call, so each record starts 25 minutes after the one before.
        // The first runs from 275 to 245 minutes ago, and each lasts 30 minutes.
        int i = 0;
        WipeRecord Sample(string model, string serial, long size, string media, WipeResult result,
            long bad = 0, WipeSmart? smart = null, string? error = null) => new(
            Guid.NewGuid(), now.AddMinutes(-300 + 25 * ++i), now.AddMinutes(-270 + 25 * i), "", "", "Max Beispiel", "WERKSTATT-1",
            "DALSARIO.Explorer 1.2.0", new WipeDisk(model, serial, "", "USB", media, size, 512, "", DiskFormFactor.Unknown, "SATA"),
            smart ?? good, t["Loeschen.Bereich.Datentraeger"], t["Loeschen.Verfahren.MitPruefung"], true, result, size, bad,
            result is WipeResult.Erased or WipeResult.ErasedWithErrors ? WipeRules.MarkLabel(now, t["Loeschen.Kennzeichen"]) : null, error, "");
        return
        [
            Sample("WDC WD5000AAKX-00ERMA0", "WD-WCAV2K384712", 500107862016L, "HDD", WipeResult.Erased),
            Sample("ST1000DM003-1CH162", "S2R6NX0H512384", 1000204886016L, "HDD", WipeResult.ErasedWithErrors, 6144, good with { Assessment = SmartAssessment.Warning, Reallocated = 912 }),
            Sample("Samsung SSD 860 EVO 250GB", "S4EWNX0R123456", 250059350016L, "SSD", WipeResult.Erased),
            Sample("ST1000LM035-1RK172", "Z1D4KQ7P", 1000204886016L, "HDD", WipeResult.Failed,
                smart: good with { Assessment = SmartAssessment.Bad, Pending = 48 }, error: "Ab Byte 1 234 567 890 nimmt die Platte keine Daten mehr an."),
            Sample("TOSHIBA MQ01ABD050", "X3KDT2NBT", 500107862016L, "HDD", WipeResult.Erased),
            Sample("WDC WD800JD-75MSA3", "WD-WCAV12345678", 80026361856L, "HDD", WipeResult.Erased),
            Sample("Kingston SA400S37240G", "50026B7782A1C3F4", 240057409536L, "SSD", WipeResult.Erased),
        ];
    }

    /// <summary>Vorführansicht für Bildschirmfotos: feste Beispielplatten statt der echten Datenträger.</summary>
    internal void ShowDemoForSnapshot()
    {
        // Must be set before LoadDisksAsync runs again, or the demo rows would be replaced by real
        // disks.
        _demo = true;
        var smart = new SmartReport(1, 34, null, 41234, 1204, null, null, null, false, [new(5, 200, 200, 0, 140), new(9, 44, 44, 41234, 0)]);
        DiskInfo Disk(int n, string name, string bus, bool system) => new(n, name, bus, MediaKind.Unknown, PartitionStyle.Mbr, 80026361856L, system, system, false,
            DiskHealth.Healthy, [new PartitionInfo(1, system ? 'C' : null, 1048576, 80_000_000_000L, PartitionRole.Data, system, false, "Daten", "NTFS", null, null)], 512, "");
        _rows =
        [
            new(Disk(0, "Samsung SSD 980", "NVMe", true), null, null, WipeBlock.System),
            new(Disk(2, "JMicron Generic", "USB", false), new("WDC WD800JD-75MSA3", "WD-WCAV12345678", "06.01D06", null, 7200, null, ""), smart, WipeBlock.None)
                { ShowsProgress = true, Fraction = 0.42, ProgressText = "Wird mit Nullen überschrieben … 84 % · 78,4 MB/s · noch etwa 3 min" },
            new(Disk(3, "JMicron Generic", "USB", false), new("ST380815AS", "9RX4ABCD", "4.AAB", null, 7200, null, ""),
                smart with { DiskNumber = 3, Attributes = [new(5, 30, 30, 912, 36)] }, WipeBlock.None) { IsSelected = true },
        ];
        DiskList.ItemsSource = _rows;
        // Scrolls the form only when the environment variable is exactly "1", once the window is
        // idle and its layout exists.
        if (Environment.GetEnvironmentVariable("DALSARIO_EXPLORER_SNAPSHOT_SCROLL") == "1")
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle,
                () => Form.ScrollToVerticalOffset(440));
    }
}
