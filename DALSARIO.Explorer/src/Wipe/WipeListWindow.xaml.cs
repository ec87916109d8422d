/*
 * Lists all stored wipe records in a grid that can be narrowed by customer and by free-text
 * search, and exports records as an HTML or PDF list, a per-record protocol, a CSV file or printed
 * labels. Reload reads every record into _all and rebuilds the customer list, then Apply runs
 * Filtered and rebinds the grid and the count text. The list, CSV and PDF exports take records
 * through Chosen, which falls back to the visible set, while protocols and labels require an
 * explicit selection. Ask and SaveAsync handle the file dialog and the writing, and every outcome
 * appears in the shared notice strip rather than a message box.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Windows;
using Microsoft.Win32;
using Dalsario.Design;
using DALSARIO.Explorer.Core.Wipe;

using Path = System.IO.Path;

namespace DALSARIO.Explorer.Wipe;

/// Anzeigezeile des Verzeichnisses. Der Datensatz selbst steht hier, damit
/// die Aktionen ihn zugreifbar haben, die gezeigten Felder sind die lesbaren.
public sealed record WipeListRow(WipeRecord Record)
{
    /// <summary>
    /// The date is converted to local time and shown in the current culture's short date-and-time
    /// format.
    /// </summary>
    public string Date => Record.Started.ToLocalTime().ToString("g");
    public string Size => WipeReport.Size(Record.Disk.Size);
    /// <summary>
    /// Shows a dash when there is no SMART data or no power-on hour count, and otherwise uses the
    /// current culture's digit grouping.
    /// </summary>
    public string Hours => Record.Smart?.PowerOnHours?.ToString("N0") ?? "–";
    /// <summary>
    /// Missing SMART data falls back to Unknown, so the text key is always built from an enum name,
    /// for example "Smart.Bewertung.Unknown".
    /// </summary>
    public string Smart => DalsarioTexts.Instance["Smart.Bewertung." + (Record.Smart?.Assessment ?? Core.Smart.SmartAssessment.Unknown)];
    public string Result => WipeReport.ResultText(Record);
}

/// Verzeichnis aller Löschnachweise. Mit dem Kunden und der Suche grenzt
/// man ein, und aus einer Auswahl entstehen wieder Protokolle, Listen und
/// CSV-Dateien.
public partial class WipeListWindow : Window
{
    /// <summary>
    /// Holds the full unfiltered set from the last load, so filter changes re-query this list
    /// without reading the store again.
    /// </summary>
    private IReadOnlyList<WipeRecord> _all = [];

    public WipeListWindow()
    {
        InitializeComponent();
        Title = DalsarioTexts.Instance["Loeschen.Liste.Titel"];
        // Records are read on the Loaded event, not in the constructor.
        Loaded += (_, _) => Reload();
    }

    private void Reload()
    {
        var texts = DalsarioTexts.Instance;
        try
        {
            // Each reload reads the whole store again from its default path.
            _all = new WipeStore(WipeStore.DefaultPath).Load();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            // Einstweilen leeres Verzeichnis, der Datenbestand bleibt unberührt.
            ShowNotice("Dalsario.Hinweis.Fehler", "Dalsario.Symbol.Fehler", texts["Loeschen.FehlerTitel"], exception.Message);
            // After a load error the window keeps working with an empty list and shows the error
            // in the notice strip.
            _all = [];
        }

        // Customers with empty names are dropped, and names that differ only in case are merged
        // before the case-insensitive sort.
        var customers = _all.Select(r => r.Customer).Where(c => c.Length > 0)
            .Distinct(StringComparer.CurrentCultureIgnoreCase).OrderBy(c => c, StringComparer.CurrentCultureIgnoreCase).ToList();
        // Index 0 is always the all-customers entry, which is why the Customer property counts
        // only indexes above 0 as a real customer.
        CustomerFilter.ItemsSource = (new[] { texts["Loeschen.Liste.AlleKunden"] }).Concat(customers).ToList();
        CustomerFilter.SelectedIndex = 0;

        // While idle, the status line shows the store path, and SaveAsync restores it afterwards.
        StatusText.Text = WipeStore.DefaultPath;
        Apply();
    }

    private void Filter_Changed(object sender, RoutedEventArgs e) => Apply();

    /// Kunde der Auswahl; null, wenn der Eintrag „Alle Kunden" gewählt ist.
    private string? Customer => CustomerFilter.SelectedIndex > 0 ? CustomerFilter.SelectedItem as string : null;

    /// <summary>
    /// The filters combine with AND: the customer must match case-insensitively, and the trimmed
    /// search must be a case-insensitive substring of one of six fields. An empty search matches
    /// every record, and the result is ordered newest first.
    /// </summary>
    private List<WipeRecord> Filtered()
    {
        var search = SearchBox?.Text.Trim() ?? "";
        return _all
            .Where(r => Customer == null || string.Equals(r.Customer, Customer, StringComparison.CurrentCultureIgnoreCase))
            .Where(r => search.Length == 0 || new[] { r.Disk.SerialNumber, r.Disk.Model, r.Reference, r.Customer,
                r.Disk.WindowsSerialNumber, r.DisplayNumber }.Any(v => v.Contains(search, StringComparison.CurrentCultureIgnoreCase)))
            .OrderByDescending(r => r.Started).ToList();
    }

    private void Apply()
    {
        // Filter events can fire while InitializeComponent is still running, before Grid is
        // assigned.
        if (Grid == null) return; // noch während InitializeComponent
        var rows = Filtered();
        Grid.ItemsSource = rows.Select(r => new WipeListRow(r)).ToList();
        // Shows visible against total, for example 3 of 40 records.
        CountText.Text = DalsarioTexts.Instance.Format("Loeschen.Liste.Anzahl", rows.Count, _all.Count);
    }

    /// Gewählte Datensätze der Reihenfolge nach, oder das Sichtbare, wenn
    /// nichts gewählt ist.
    private List<WipeRecord> Chosen()
    {
        var selected = Grid.SelectedItems.OfType<WipeListRow>().Select(r => r.Record).ToList();
        // With no selection, the whole filtered view is used in newest-first order, so an export
        // is empty only when the filter hides everything.
        return selected.Count > 0 ? selected : Filtered();
    }

    private async void Pdf_Click(object sender, RoutedEventArgs e)
    {
        var texts = DalsarioTexts.Instance;
        var records = Chosen();
        // Returns silently when there is nothing to export.
        if (records.Count == 0) return;
        // The file name uses today's date in invariant yyyy-MM-dd form, followed by the customer
        // only when one is selected in the filter.
        var name = texts.Format("Loeschen.Liste.Dateiname", DateTime.Now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                                Customer != null ? " " + Customer : "");
        var path = Ask(name, ".html", texts["Loeschen.Liste.HtmlFilter"]);
        if (path == null) return;
        await SaveAsync(WipeReport.List(records, Customer), path);
    }

    private async void Protocol_Click(object sender, RoutedEventArgs e)
    {
        var texts = DalsarioTexts.Instance;
        // Protocols need an explicit selection, sorted oldest first so that records[0] is the
        // earliest record and supplies the date and customer for the file name.
        var records = Grid.SelectedItems.OfType<WipeListRow>().Select(r => r.Record).OrderBy(r => r.Started).ToList();
        if (records.Count == 0)
        {
            ShowNotice("Dalsario.Hinweis", "Dalsario.Symbol.Hinweis", texts["Loeschen.Liste.NichtsGewaehltTitel"], texts["Loeschen.Liste.NichtsGewaehlt"]);
            return;
        }
        var name = texts.Format("Loeschen.Dateiname", records[0].Started.ToLocalTime().ToString("yyyy-MM-dd HH-mm", System.Globalization.CultureInfo.InvariantCulture),
                                records[0].Customer.Length > 0 ? " " + records[0].Customer : "");
        var path = Ask(name, ".html", texts["Loeschen.Liste.HtmlFilter"]);
        if (path == null) return;
        await SaveAsync(WipeReport.Protocol(records), path);
    }

    private void Csv_Click(object sender, RoutedEventArgs e)
    {
        var texts = DalsarioTexts.Instance;
        var records = Chosen();
        if (records.Count == 0) return;
        var name = texts.Format("Loeschen.Liste.Dateiname", DateTime.Now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                                Customer != null ? " " + Customer : "");
        var path = Ask(name, ".csv", texts["Loeschen.Liste.CsvFilter"]);
        if (path == null) return;

        // Builds the whole file in memory using semicolon separators, and every cell, the header
        // included, is quoted by CsvCell.
        var csv = new StringBuilder();
        csv.AppendLine(string.Join(";", new[] { "Nummer", "Datum", "Kunde", "Referenz", "Modell", "Seriennummer",
            "Seriennummer laut Windows", "Firmware", "Größe (Bytes)", "Betriebsstunden", "SMART", "Verfahren",
            "Ergebnis", "Fehlerstellen (Bytes)", "Kennzeichnung", "Bearbeiter" }.Select(CsvCell)));
        // Rows are written oldest first, whatever the grid order is.
        foreach (var r in records.OrderBy(r => r.Started))
        {
            // Numbers use the invariant culture, so the size is a raw byte count without grouping.
            // Missing hours and a missing mark become empty cells.
            csv.AppendLine(string.Join(";", new[] { r.DisplayNumber, r.Started.ToLocalTime().ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture),
                r.Customer, r.Reference, r.Disk.Model, r.Disk.SerialNumber, r.Disk.WindowsSerialNumber, r.Disk.Firmware,
                r.Disk.Size.ToString(System.Globalization.CultureInfo.InvariantCulture), r.Smart?.PowerOnHours?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "",
                texts["Smart.Bewertung." + (r.Smart?.Assessment ?? Core.Smart.SmartAssessment.Unknown)], r.Method, WipeReport.ResultText(r),
                r.BadBytes.ToString(System.Globalization.CultureInfo.InvariantCulture), r.Mark ?? "", r.Operator }
                .Select(CsvCell)));
        }
        try
        {
            // UTF8Encoding(true) writes a byte order mark before the text.
            File.WriteAllText(path, csv.ToString(), new UTF8Encoding(true));
            ShowNotice("Dalsario.Hinweis.Erfolg", "Dalsario.Symbol.Erfolg", texts["Loeschen.Liste.GespeichertTitel"], path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            ShowNotice("Dalsario.Hinweis.Fehler", "Dalsario.Symbol.Fehler", texts["Loeschen.FehlerTitel"], exception.Message);
        }
    }

    /// Drucken der gewählten Etiketten; ohne Auswahl nicht möglich, weil
    /// man nicht beliebig viele Etiketten auf einmal abziehen will.
    private void Labels_Click(object sender, RoutedEventArgs e)
    {
        var texts = DalsarioTexts.Instance;
        // Unlike Chosen, there is no fallback to the visible set here.
        var records = Grid.SelectedItems.OfType<WipeListRow>().Select(r => r.Record).ToList();
        if (records.Count == 0)
        {
            ShowNotice("Dalsario.Hinweis", "Dalsario.Symbol.Hinweis", texts["Loeschen.Liste.NichtsGewaehltTitel"], texts["Loeschen.Liste.NichtsGewaehlt"]);
            return;
        }
        // The print window is modal and owned by this window.
        new LabelPrintWindow(records) { Owner = this }.ShowDialog();
    }

    /// Speicherdialog, vom letzten Ordner aus dem Benutzerzustand ausgehend.
    private string? Ask(string name, string extension, string filter)
    {
        var state = UserSettings.Load();
        var dialog = new SaveFileDialog
        {
            FileName = new string(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray()) + extension,
            DefaultExt = extension,
            Filter = filter,
            OverwritePrompt = true
        };
        // The last folder is used only if it still exists; otherwise the dialog picks its own
        // start folder.
        if (Directory.Exists(state.WipeFolder)) dialog.InitialDirectory = state.WipeFolder;
        // ShowDialog returns bool?, so a cancelled or closed dialog yields null.
        return dialog.ShowDialog(this) == true ? dialog.FileName : null;
    }

    /// Speichert und öffnet das Ergebnis in der Standardanwendung.
    private async Task SaveAsync(string html, string path)
    {
        var texts = DalsarioTexts.Instance;
        // The status line shows a progress text while the report is being written.
        StatusText.Text = texts["Loeschen.Protokoll"];
        try
        {
            // Returns the PDF path when a PDF was produced, or null when only the HTML at path
            // exists.
            var pdf = await WipeReport.SaveAsync(html, path);          // HTML oder, wenn möglich, PDF am Pfad
            var shown = pdf ?? path;
            ShowNotice("Dalsario.Hinweis.Erfolg", "Dalsario.Symbol.Erfolg", texts["Loeschen.Liste.GespeichertTitel"],
                       texts.Format(pdf == null ? "Loeschen.ProtokollHtml" : "Loeschen.ProtokollPdf", shown));
            // The saved file is opened with the shell's default application for its extension.
            Process.Start(new ProcessStartInfo(shown) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            ShowNotice("Dalsario.Hinweis.Fehler", "Dalsario.Symbol.Fehler", texts["Loeschen.FehlerTitel"], exception.Message);
        }
        finally { StatusText.Text = WipeStore.DefaultPath; }
    }

    // --- gemeinsamer Hinweisstreifen ---------------------------------------

    private void ShowNotice(string style, string symbol, string title, string text)
    {
        Notice.Style = (Style)FindResource(style);
        NoticeSymbol.Text = (string)FindResource(symbol);
        NoticeTitle.Text = title;
        NoticeText.Text = text;
        // Each call overwrites the previous style, symbol and texts, so only the latest notice is
        // shown.
        Notice.Visibility = Visibility.Visible;
    }

    /// Setzt einen Wert als CSV-Zelle in Anführungszeichen und verdoppelt
    /// die darin enthaltenen.
    internal static string CsvCell(string v) => "\"" + v.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
}
