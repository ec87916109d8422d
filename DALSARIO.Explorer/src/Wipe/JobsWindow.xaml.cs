/*
 * Keeps the job book: a list of jobs on the left, the chosen job's customer and order fields on
 * the right, and the wipe records assigned to that job below. Three stores come in through the
 * constructor: a WipeJobStore for jobs and customers, a WipeStore for wipe records, and a
 * Workstation that holds this station's letter. Reload reads both stores into _data and _records
 * and rebuilds the job grid. Choosing a row calls ShowJob, which fills the editor and the disk
 * grid from those cached copies. Saving, assigning, unassigning and importing each write through a
 * store and then call Reload, so the view follows the files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using Microsoft.Win32;
using Dalsario.Design;
using DALSARIO.Explorer.Core.Wipe;

namespace DALSARIO.Explorer.Wipe;

/// <summary>
///  Die Fenster zur Auftragsbuchführung.
///
///  Links die Jobs, rechts Kunde, Datum, Nummer, Status und Notiz des gewählten
///  Jobs; darunter die Datenträger, die diesem Auftrag zugeordnet sind.
/// </summary>
public partial class JobsWindow : Window
{
    private readonly WipeJobStore _jobs;
    private readonly WipeStore _wipes;
    private readonly Workstation _station;
    /// <summary>
    /// The job shown in the editor, or null while a new, unsaved job is being entered. Save,
    /// Assign, Unassign, Export and Protocol act on this job, and Records() filters by its id.
    /// </summary>
    private WipeJob? _current;
    /// <summary>
    /// True while code fills controls. Job_Selected, Customer_Selected and Letter_Changed return
    /// early while it is set, so programmatic filling does not re-show a job, overwrite typed
    /// address fields or save the letter again.
    /// </summary>
    private bool _loading;

    /// <summary>
    /// Uses each store's default path; ForSnapshot passes stores in a temporary folder to the other
    /// constructor instead.
    /// </summary>
    public JobsWindow()
        : this(new WipeJobStore(WipeJobStore.DefaultPath), new WipeStore(WipeStore.DefaultPath), new Workstation(Workstation.DefaultPath))
    {
    }

    public JobsWindow(WipeJobStore jobs, WipeStore wipes, Workstation station)
    {
        InitializeComponent();
        _jobs = jobs;
        _wipes = wipes;
        _station = station;
        Title = DalsarioTexts.Instance["Auftrag.Titel"];
        // Setting the letter selection raises Letter_Changed; _loading makes it return early, so
        // opening the window neither saves the letter nor shows a notice.
        _loading = true;
        // Builds the 26 strings "A" to "Z" from the character codes 65 to 90.
        LetterBox.ItemsSource = Enumerable.Range('A', 26).Select(c => ((char)c).ToString()).ToList();
        LetterBox.SelectedItem = _station.Letter.ToString();
        _loading = false;
        // While idle the status line shows the job file's path; Protocol_Click puts it back after
        // it has shown its own text.
        StatusText.Text = _jobs.Path;
        // The first read waits for Loaded; Closed_Changed also does nothing until IsLoaded is
        // true.
        Loaded += (_, _) => Reload(null);
    }

    /// <summary>
    ///  Der zuletzt angezeigte Auftrag.
    /// </summary>
    public Guid? LastJob => _current?.Id;

    /// <summary>
    /// Cached copies of both stores, empty until the first Reload. ShowJob, Records, Assign, Export
    /// and Protocol read these, not the files.
    /// </summary>
    private WipeJobData _data = new([], []);
    private IReadOnlyList<WipeRecord> _records = [];

    /// <summary>
    ///  Alles neu einlesen und anzeigen. Jeder Aufruf liest die Dateien neu ein und
    ///  erzeugt die Ansicht neu, statt bestehende auf den neuen Stand zu patchen.
    /// </summary>
    private void Reload(Guid? select)
    {
        DalsarioTexts text = DalsarioTexts.Instance;
        try
        {
            // If a load throws, a notice is shown and the fields keep what they held. When only
            // the second load fails, _data is new and _records stays from before.
            _data = _jobs.Load();
            _records = _wipes.Load();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            ShowNotice("Dalsario.Hinweis.Fehler", "Dalsario.Symbol.Fehler", text["Loeschen.FehlerTitel"], ex.Message);
        }
        _loading = true;
        // Customer names sorted case-insensitively in the current culture. This is set while
        // _loading is true, so Customer_Selected ignores the reset.
        CustomerBox.ItemsSource = _data.Customers.Select(c => c.Name).OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase).ToList();

        // Counts records per job id and leaves out records without a job. For example, three
        // records for job X and one free record give {X: 3}, and a job missing from the dictionary
        // gets 0 from GetValueOrDefault.
        Dictionary<Guid, int> counts = _records
            .Where(r => r.JobId is not null)
            .GroupBy(r => r.JobId!.Value)
            .ToDictionary(g => g.Key, g => g.Count());
        // Closed jobs appear only when ClosedBox is checked, except the job passed as select. That
        // one stays listed, so a job just saved as closed or just imported can still be selected.
        List<JobRow> rows = _data.Jobs
            .Where(j => ClosedBox.IsChecked == true || j.Status == WipeJobStatus.Open || j.Id == select)
            .OrderByDescending(j => j.Created)
            .Select(j => new JobRow(j, _data.CustomerName(j), counts.GetValueOrDefault(j.Id)))
            .ToList();
        JobGrid.ItemsSource = rows;
        _loading = false;

        // Picks the requested job, otherwise the one shown before, otherwise the first row. If
        // select and _current are both null, no Guid equals null, so the first row wins.
        JobRow? open = rows.FirstOrDefault(r => r.Job.Id == (select ?? _current?.Id))
            ?? rows.FirstOrDefault();
        // An empty list leaves the editor as a blank new job with a proposed number.
        if (open is null)
        {
            ShowJob(null);
            return;
        }
        // _loading is false again at this point, so this assignment lets Job_Selected run and call
        // ShowJob for the row.
        JobGrid.SelectedItem = open;
    }

    private void Job_Selected(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Also returns when the selection is cleared, as New_Click does before it calls
        // ShowJob(null) itself.
        if (_loading || JobGrid.SelectedItem is not JobRow row)
        {
            return;
        }
        ShowJob(row.Job);
    }

    private void ShowJob(WipeJob? job)
    {
        DalsarioTexts text = DalsarioTexts.Instance;
        // Set first, because Records() further down filters by _current.
        _current = job;
        _loading = true;
        WipeCustomer? customer = job is null ? null : _data.Customer(job.CustomerId);
        JobTitle.Text = job is null ? text["Auftrag.NeuerAuftrag"] : text.Format("Auftrag.AuftragTitel", job.Number);
        // The list entry is matched by exact name. Text is set as well, so the box still shows the
        // name if it is not in the list.
        CustomerBox.SelectedItem = customer is null
            ? null
            : (CustomerBox.ItemsSource as IEnumerable<string>)?.FirstOrDefault(n => n == customer.Name);
        CustomerBox.Text = customer?.Name ?? "";
        AddressBox.Text = customer?.Address ?? "";
        ContactBox.Text = customer?.Contact ?? "";
        // An existing job keeps its number; a new one gets the number NextJobNumber proposes for
        // the current time.
        NumberBox.Text = job?.Number ?? _data.NextJobNumber(DateTimeOffset.Now);
        TitleBox.Text = job?.Title ?? "";
        // Operator falls back from the job's value to the operator in user settings, then to the
        // Windows user name.
        OperatorBox.Text = job?.Operator ?? UserSettings.Load().WipeOperator ?? Environment.UserName;
        NoteBox.Text = job?.Note ?? "";
        ClosedJobBox.IsChecked = job is not null && job.Status == WipeJobStatus.Closed;
        _loading = false;

        List<WipeRecord> records = Records();
        DiskGrid.ItemsSource = records.Select(r => new WipeListRow(r)).ToList();
        // A new job shows a hint instead of the count and summary, because it has no records yet.
        DiskTitle.Text = job is null
            ? text["Auftrag.ErstSpeichern"]
            : text.Format("Auftrag.DatentraegerTitel", records.Count, Summary(records));

        // Export, assign and unassign need a saved job. Labels and protocol need at least one
        // record, so a new job disables all five buttons.
        ExportButton.IsEnabled = AssignButton.IsEnabled = UnassignButton.IsEnabled = job is not null;
        LabelsButton.IsEnabled = ProtocolButton.IsEnabled = records.Count > 0;
    }

    /// <summary>
    ///  Die dem gewählten Auftrag zugeordneten Datenträger. Ohne einen Auftrag -
    ///  schon ein neuer, noch nicht gespeicherter - gibt es noch keine.
    /// </summary>
    private List<WipeRecord> Records()
    {
        if (_current is null)
        {
            return [];
        }
        // Oldest wipe first. Records without a job have a null JobId and never match.
        return _records.Where(r => r.JobId == _current.Id).OrderBy(r => r.Started).ToList();
    }

    private static string Summary(IReadOnlyList<WipeRecord> records)
    {
        DalsarioTexts text = DalsarioTexts.Instance;
        // Counts the records whose result is Cancelled or Failed; only a count of zero selects the
        // Auftrag.AllesGeloescht text.
        int open = records.Count(r => r.Result is WipeResult.Cancelled or WipeResult.Failed);
        // For example, five records with one Failed and one Cancelled give open = 2 and the
        // ZuVernichten text with 2.
        return open == 0 ? text["Auftrag.AllesGeloescht"] : text.Format("Auftrag.ZuVernichten", open);
    }

    private void Customer_Selected(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_loading || CustomerBox.SelectedItem is not string name)
        {
            return;
        }
        // A name with no stored customer returns here and leaves address and contact as they were
        // typed.
        WipeCustomer? customer = _data.CustomerByName(name);
        if (customer is null)
        {
            return;
        }
        AddressBox.Text = customer.Address;
        ContactBox.Text = customer.Contact;
    }

    private void New_Click(object sender, RoutedEventArgs e)
    {
        // Clearing the selection makes Job_Selected return early. ShowJob(null) then empties the
        // editor and proposes a new number.
        JobGrid.SelectedItem = null;
        ShowJob(null);
        CustomerBox.Focus();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        Save();
    }

    /// <summary>
    ///  Speichert Auftrag, Kunde und Stammdaten. Die Stammdaten sind der Kunde: was
    ///  am Auftrag geändert wird, steht danach auch am nächsten. Gibt es den Kunden
    ///  noch nicht, wird er angelegt.
    /// </summary>
    private bool Save()
    {
        DalsarioTexts text = DalsarioTexts.Instance;
        // Both values are trimmed and both must be non-empty; otherwise only a warning is shown
        // and nothing is written.
        string name = CustomerBox.Text.Trim();
        string number = NumberBox.Text.Trim();
        if (name.Length == 0 || number.Length == 0)
        {
            ShowNotice("Dalsario.Hinweis.Warnung", "Dalsario.Symbol.Warnung", text["Auftrag.FehltTitel"], text["Auftrag.Fehlt"]);
            return false;
        }
        try
        {
            WipeJob? saved = null;
            // All changes happen inside the Change callback on the data it passes in. saved
            // carries the resulting job out for the record update and Reload below.
            _jobs.Change(data =>
            {
                // The job points to the customer id that Upsert returns for this name, with
                // address and contact taken from the boxes.
                Guid customerId = WipeJobStore.Upsert(data, name, AddressBox.Text, ContactBox.Text);
                WipeJobStatus status = ClosedJobBox.IsChecked == true ? WipeJobStatus.Closed : WipeJobStatus.Open;
                // The job is looked up by id in the passed data, not taken from _current. If the
                // id is not found there, the job is added as new.
                WipeJob? existing = _current is null ? null : data.Job(_current.Id);
                // A new job gets a fresh Guid and the current time as its creation time. An edit
                // copies the existing job with `with`, so its Id and creation time are kept.
                WipeJob next = existing is null
                    ? new WipeJob(Guid.NewGuid(), number, customerId, TitleBox.Text.Trim(), OperatorBox.Text.Trim(), DateTimeOffset.Now, status, NoteBox.Text.Trim())
                    : existing with
                    {
                        Number = number,
                        CustomerId = customerId,
                        Title = TitleBox.Text.Trim(),
                        Operator = OperatorBox.Text.Trim(),
                        Status = status,
                        Note = NoteBox.Text.Trim()
                    };
                saved = next;
                if (existing is null)
                {
                    data.Jobs.Add(next);
                }
                else
                {
                    // Replaced at the same index, so the list order stays the same.
                    data.Jobs[data.Jobs.IndexOf(existing)] = next;
                }
            });
            // Die Datenträger tragen Kunde und Auftragsnummer mit.
            IReadOnlyList<Guid> own = _records
                .Where(r => saved!.Id.Equals(r.JobId) && (r.Customer != name || r.Reference != number))
                .Select(r => r.Id)
                .ToList();
            // Only records of this job whose stored customer or reference differ are rewritten,
            // for example after the customer is renamed. _records is the state from the last
            // Reload, and a new job has no records, so the list is empty for it.
            if (own.Count > 0)
            {
                _wipes.Assign(own, saved!.Id, name, number);
            }
            // Reload with the saved id keeps the job listed and selected, even when it was just
            // closed while closed jobs are hidden.
            _current = saved;
            ShowNotice("Dalsario.Hinweis.Erfolg", "Dalsario.Symbol.Erfolg", text["Auftrag.GespeichertTitel"],
                text.Format("Auftrag.Gespeichert", number, name));
            Reload(saved!.Id);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            ShowNotice("Dalsario.Hinweis.Fehler", "Dalsario.Symbol.Fehler", text["Loeschen.FehlerTitel"], ex.Message);
            return false;
        }
    }

    private void Closed_Changed(object sender, RoutedEventArgs e)
    {
        // Before the window is loaded, the first Reload from the Loaded handler has not run, so
        // changes at that point are ignored.
        if (IsLoaded)
        {
            Reload(_current?.Id);
        }
    }

    /// <summary>
    ///  Der Kennbuchstabe dieses Arbeitsplatzes.
    /// </summary>
    private void Letter_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Returns early for the selection the constructor sets while _loading is true.
        if (_loading || LetterBox.SelectedItem is not string letter)
        {
            return;
        }
        DalsarioTexts text = DalsarioTexts.Instance;
        try
        {
            // Each entry is one letter, so only the first character is saved.
            _station.Save(letter[0]);
            // The notice shows a sample number for the current year, this letter and the sequence
            // 1.
            ShowNotice("Dalsario.Hinweis", "Dalsario.Symbol.Hinweis", text["Auftrag.KennbuchstabeTitel"],
                text.Format("Auftrag.KennbuchstabeGesetzt", letter, WipeNumbers.Format(DateTime.Now.Year, letter[0], 1)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ShowNotice("Dalsario.Hinweis.Fehler", "Dalsario.Symbol.Fehler", text["Loeschen.FehlerTitel"], ex.Message);
        }
    }

    /// <summary>
    ///  Datenträger zum Auftrag zählen. Angeboten werden nur welche, die noch
    ///  keinem Auftrag zugeordnet sind.
    /// </summary>
    private void Assign_Click(object sender, RoutedEventArgs e)
    {
        if (_current is null)
        {
            return;
        }
        DalsarioTexts text = DalsarioTexts.Instance;
        // Only records without a job are offered, newest first.
        List<WipeRecord> free = _records.Where(r => r.JobId is null).OrderByDescending(r => r.Started).ToList();
        if (free.Count == 0)
        {
            ShowNotice("Dalsario.Hinweis", "Dalsario.Symbol.Hinweis", text["Auftrag.NichtsFreiTitel"], text["Auftrag.NichtsFrei"]);
            return;
        }
        var window = new JobAssignWindow(free, _current.Number) { Owner = this };
        // A cancelled dialog or an empty choice changes nothing.
        if (window.ShowDialog() != true || window.Chosen.Count == 0)
        {
            return;
        }
        try
        {
            // Writes job id, customer name and job number onto the chosen records, the same three
            // values Save keeps in step.
            _wipes.Assign(window.Chosen.Select(r => r.Id).ToList(), _current.Id, _data.CustomerName(_current), _current.Number);
            ShowNotice("Dalsario.Hinweis.Erfolg", "Dalsario.Symbol.Erfolg", text["Auftrag.ZugeordnetTitel"],
                text.Format("Auftrag.Zugeordnet", window.Chosen.Count, _current.Number));
            Reload(_current.Id);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ShowNotice("Dalsario.Hinweis.Fehler", "Dalsario.Symbol.Fehler", text["Loeschen.FehlerTitel"], ex.Message);
        }
    }

    private void Unassign_Click(object sender, RoutedEventArgs e)
    {
        DalsarioTexts text = DalsarioTexts.Instance;
        // The selection is read before _current is checked; both a missing job and an empty
        // selection show the same notice.
        List<WipeRecord> chosen = DiskGrid.SelectedItems.OfType<WipeListRow>().Select(r => r.Record).ToList();
        if (_current is null || chosen.Count == 0)
        {
            ShowNotice("Dalsario.Hinweis", "Dalsario.Symbol.Hinweis", text["Loeschen.Liste.NichtsGewaehltTitel"], text["Auftrag.NichtsGewaehlt"]);
            return;
        }
        try
        {
            // A null job and empty customer and reference free these records, so Assign offers
            // them again.
            _wipes.Assign(chosen.Select(r => r.Id).ToList(), null, "", "");
            Reload(_current.Id);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ShowNotice("Dalsario.Hinweis.Fehler", "Dalsario.Symbol.Fehler", text["Loeschen.FehlerTitel"], ex.Message);
        }
    }

    // ---- Austausch zwischen Arbeitsplätzen ------------------------------------

    /// <summary>
    ///  Den Auftrag mit allem, was ihm hier zugeordnet ist, in eine Datei schreiben.
    ///  Der Beleg trägt eine Prüfsumme.
    /// </summary>
    private void Export_Click(object sender, RoutedEventArgs e)
    {
        if (_current is null)
        {
            return;
        }
        DalsarioTexts text = DalsarioTexts.Instance;
        // The proposed file name is number plus customer, with characters that are invalid in file
        // names replaced by SafeName.
        var dialog = new SaveFileDialog
        {
            FileName = SafeName($"{_current.Number} {_data.CustomerName(_current)}") + ".mesauftrag",
            DefaultExt = ".mesauftrag",
            Filter = text["Auftrag.Dateifilter"],
            OverwritePrompt = true
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }
        try
        {
            // Collect builds the content from the cached data, the current job and _records,
            // together with a program name and version string.
            WipeJobContent content = WipeJobFile.Collect(_data, _current, _records, "DALSARIO.Explorer " + WipeWindow.AppVersion());
            WipeJobFile.Write(dialog.FileName, content);
            ShowNotice("Dalsario.Hinweis.Erfolg", "Dalsario.Symbol.Erfolg", text["Auftrag.ExportiertTitel"],
                text.Format("Auftrag.Exportiert", content.Records.Count, dialog.FileName));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ShowNotice("Dalsario.Hinweis.Fehler", "Dalsario.Symbol.Fehler", text["Loeschen.FehlerTitel"], ex.Message);
        }
    }

    /// <summary>
    ///  Einen oder mehrere ausgetauschte Aufträge einlesen. Veränderte Dateien werden
    ///  nur auf Nachfrage übernommen, doppelte Nummern werden gemeldet.
    /// </summary>
    private void Import_Click(object sender, RoutedEventArgs e)
    {
        DalsarioTexts text = DalsarioTexts.Instance;
        var dialog = new OpenFileDialog
        {
            Filter = text["Auftrag.Dateifilter"],
            Multiselect = true
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        var lines = new List<string>();
        Guid? shown = null;
        bool warn = false;
        foreach (string path in dialog.FileNames)
        {
            try
            {
                WipeJobPackage package = WipeJobFile.Read(path);
                // A file whose checksum does not match is imported only if the user answers Yes,
                // and No is the default button. Accepting it sets warn, so the summary uses the
                // warning style.
                if (!package.ChecksumOk)
                {
                    MessageBoxResult result = MessageBox.Show(this,
                        text.Format("Auftrag.Veraendert", Path.GetFileName(path)),
                        text["Auftrag.VeraendertTitel"], MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
                    if (result != MessageBoxResult.Yes)
                    {
                        continue;
                    }
                    warn = true;
                }
                // Import gets this station's letter. Its result gives the job, the counts of added
                // and skipped records, whether the job was new, and any duplicate numbers.
                WipeJobImportResult imported = WipeJobFile.Import(package.Content, _jobs, _wipes, _station.Letter);
                // After the loop this holds the job of the last file imported, which Reload then
                // selects.
                shown = imported.Job.Id;
                string line = text.Format("Auftrag.Importiert", imported.Job.Number, imported.RecordsAdded, imported.RecordsSkipped);
                if (imported.JobAdded)
                {
                    line += " " + text["Auftrag.ImportiertNeu"];
                }
                if (imported.DuplicateNumbers.Count > 0)
                {
                    warn = true;
                    line += " " + text.Format("Auftrag.DoppelteNummern", string.Join(", ", imported.DuplicateNumbers));
                }
                lines.Add(line);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                warn = true;
                lines.Add(Path.GetFileName(path) + ": " + ex.Message);
            }
        }
        // Returns without a notice when every file was declined.
        if (lines.Count == 0)
        {
            return;
        }
        // One notice covers all files, with their lines joined by spaces. It uses the warning
        // style if any file was altered, failed or reported duplicate numbers.
        ShowNotice(warn ? "Dalsario.Hinweis.Warnung" : "Dalsario.Hinweis.Erfolg", warn ? "Dalsario.Symbol.Warnung" : "Dalsario.Symbol.Erfolg",
            text["Auftrag.ImportTitel"], string.Join(" ", lines));
        Reload(shown);
    }

    private void Labels_Click(object sender, RoutedEventArgs e)
    {
        // Only records whose result is not Unknown get labels; with none left, nothing opens.
        List<WipeRecord> wiped = Records().Where(r => r.Result != WipeResult.Unknown).ToList();
        if (wiped.Count > 0)
        {
            new LabelPrintWindow(wiped) { Owner = this }.ShowDialog();
        }
    }

    /// <summary>
    ///  Das Protokoll des Auftrags als Datei, die danach geöffnet wird.
    /// </summary>
    private async void Protocol_Click(object sender, RoutedEventArgs e)
    {
        if (_current is null)
        {
            return;
        }
        DalsarioTexts text = DalsarioTexts.Instance;
        List<WipeRecord> records = Records();
        // Checked again here, because the button state can be older than the records.
        if (records.Count == 0)
        {
            return;
        }
        UserSettings settings = UserSettings.Load();
        var dialog = new SaveFileDialog
        {
            FileName = SafeName(text.Format("Auftrag.Protokolldatei", _current.Number, _data.CustomerName(_current))) + ".html",
            DefaultExt = ".html",
            Filter = text["Loeschen.Liste.HtmlFilter"],
            OverwritePrompt = true
        };
        // Starts in the configured wipe folder, but only if that folder still exists.
        if (Directory.Exists(settings.WipeFolder))
        {
            dialog.InitialDirectory = settings.WipeFolder;
        }
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }
        // During the await the status line shows progress, and the button is disabled so a second
        // click cannot start another save.
        StatusText.Text = text["Loeschen.Protokoll"];
        ProtocolButton.IsEnabled = false;
        try
        {
            string report = WipeReport.JobProtocol(_current, _data.Customer(_current.CustomerId), records);
            // pdf is null when no PDF path comes back; then the HTML at the chosen path is the
            // file that is reported and opened.
            string? pdf = await WipeReport.SaveAsync(report, dialog.FileName);
            string shown = pdf ?? dialog.FileName;
            ShowNotice("Dalsario.Hinweis.Erfolg", "Dalsario.Symbol.Erfolg", text["Loeschen.Liste.GespeichertTitel"],
                text.Format(pdf is null ? "Loeschen.ProtokollHtml" : "Loeschen.ProtokollPdf", shown));
            // Opens the file with its shell association. If no program can open it, the
            // Win32Exception below is caught.
            var open = new ProcessStartInfo(shown) { UseShellExecute = true };
            Process.Start(open)?.Dispose();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            ShowNotice("Dalsario.Hinweis.Fehler", "Dalsario.Symbol.Fehler", text["Loeschen.FehlerTitel"], ex.Message);
        }
        finally
        {
            // Runs on success and on failure alike, so the button and the path display always come
            // back.
            ProtocolButton.IsEnabled = true;
            StatusText.Text = _jobs.Path;
        }
    }

    internal static string SafeName(string text)
    {
        // Replaces each character that is invalid in a file name with '_' and then trims the
        // result. For example, "12/3: x" becomes "12_3_ x".
        return new string(text.Select(c => Array.IndexOf(Path.GetInvalidFileNameChars(), c) >= 0 ? '_' : c).ToArray()).Trim();
    }

    private void ShowNotice(string style, string symbol, string title, string text)
    {
        // Style and symbol are resource keys. FindResource throws if a key is not found.
        Notice.Style = (Style)FindResource(style);
        NoticeSymbol.Text = (string)FindResource(symbol);
        NoticeTitle.Text = title;
        NoticeText.Text = text;
        Notice.Visibility = Visibility.Visible;
    }

    // ---- Vorschau -------------------------------------------------------------

    /// <summary>
    ///  Nur für die Vorschau: Beispielaufträge in einem eigenen temporären
    ///  Verzeichnis.
    /// </summary>
    public static JobsWindow ForSnapshot()
    {
        // A new folder name per call, using the first 8 hex digits of a new Guid, so previews
        // never share files.
        string folder = Path.Combine(Path.GetTempPath(), "DALSARIO.Explorer", "auftraege-beispiel-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(folder);
        var jobs = new WipeJobStore(Path.Combine(folder, "auftraege.json"));
        var wipes = new WipeStore(Path.Combine(folder, "loeschungen.json"));
        var station = new Workstation(Path.Combine(folder, "arbeitsplatz.json"));

        DateTimeOffset now = DateTimeOffset.Now;
        WipeJob? main = null;
        // Creates three customers and three jobs, one of them closed. The newest open job is kept
        // in main, so sample records can be assigned to it.
        jobs.Change(d =>
        {
            Guid taxOffice = WipeJobStore.Upsert(d, "Steuerberatung Muster KG", "Musterstraße 12\n1030 Wien", "Frau Mag. Muster");
            Guid bakery = WipeJobStore.Upsert(d, "Bäckerei Beispiel", "Beispielgasse 4, 1030 Wien", "Herr Beispiel");
            Guid closed = WipeJobStore.Upsert(d, "Ordination Dr. Probe", "Probegasse 7, 1030 Wien", "");
            d.Jobs.Add(new WipeJob(Guid.NewGuid(), "A26-0005", closed, "Praxis-PCs Austausch", "SM", now.AddDays(-9), WipeJobStatus.Closed));
            d.Jobs.Add(new WipeJob(Guid.NewGuid(), "A26-0006", bakery, "Kassen-PC", "SM", now.AddDays(-3), WipeJobStatus.Open));
            main = new WipeJob(Guid.NewGuid(), "A26-0007", taxOffice, "Altgeräte Büro, 12 Platten", "SM", now.AddHours(-5), WipeJobStatus.Open, "Abholung Freitag");
            d.Jobs.Add(main);
        });

        IReadOnlyList<WipeRecord> samples = WipeWindow.SampleRecords();
        // Drei Platten dem Hauptauftrag zugeordnet, zwei weitere vom anderen
        // Arbeitsplatz ebenso; der Rest bleibt ohne Auftrag.
        wipes.Add(samples.Take(3).Select(r => r with { JobId = main.Id, Customer = "Steuerberatung Muster KG", Reference = "A26-0007" }), 'A');
        // Take(5).Skip(3) gives the fourth and fifth samples. They are added with station letter
        // 'B' and a different computer name.
        wipes.Add(samples.Take(5).Skip(3).Select(r => r with { JobId = main.Id, Customer = "Steuerberatung Muster KG", Reference = "A26-0007", Computer = "WERKSTATT-2" }), 'B');
        // The remaining samples stay without a job, so Assign has free records to offer.
        wipes.Add(samples.Skip(5), 'A');

        return new JobsWindow(jobs, wipes, station);
    }
}
