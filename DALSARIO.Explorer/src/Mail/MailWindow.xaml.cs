/*
 * Opens a PST or OST mail archive, shows its folders and messages, previews one message and
 * exports a folder subtree. Opening parses the file on a worker thread and fills the folder list
 * from a flattened tree. Selecting a folder loads message summaries in chunks in the background,
 * and selecting a message reads it for the preview. All steps share one _store, which is disposed
 * when another file is opened. _listCts cancels stale list loads. An export runs under _cts, and
 * closing the window during an export cancels it and closes only once the export has finished.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using Dalsario.Design;
using DALSARIO.Explorer.Core.FileSystem;
using DALSARIO.Explorer.Core.Mail.Pst;
using Microsoft.Win32;

namespace DALSARIO.Explorer.Mail;

/// <summary>Ordnerzeile im Baum: gezogener Ordner mit Tiefe und kurzer Anzeige.</summary>
public sealed class MailFolderRow(PstFolder folder, int depth, string? name = null)
{
    public PstFolder Folder { get; } = folder;
    public string Name { get; } = name ?? folder.Name;
    /// <summary>
    /// Each depth level indents by 16 units on the left, so a row at depth 2 gets a left margin of
    /// 32 with 2 above and below.
    /// </summary>
    public Thickness Indent => new(depth * 16, 2, 0, 2);
    /// <summary>
    /// Only the root row at depth 0 is semibold.
    /// </summary>
    public FontWeight Weight => depth == 0 ? FontWeights.SemiBold : FontWeights.Normal;
    /// <summary>
    /// An empty folder shows no count rather than 0, and larger counts are grouped by the current
    /// culture, so 12345 shows as 12,345 in English.
    /// </summary>
    public string CountText => Folder.TotalMessages == 0 ? "" : Folder.TotalMessages.ToString("N0", CultureInfo.CurrentCulture);

    /// <summary>
    /// Depth-first pre-order: a parent is yielded before its children, so the flat list reads as a
    /// tree. Only the top call can override the name, and children use their folder's own name. A
    /// child whose TotalMessages is 0 is dropped along with its whole subtree, but the start folder
    /// itself is yielded even when it is empty.
    /// </summary>
    public static IEnumerable<MailFolderRow> Flatten(PstFolder folder, int depth, string? name = null)
    {
        yield return new MailFolderRow(folder, depth, name);
        // Ordner ohne Inhalt ausblenden.
        foreach (var child in folder.Children.Where(c => c.TotalMessages > 0))
            foreach (var row in Flatten(child, depth + 1))
                yield return row;
    }
}

/// <summary>Mail-Zeile in der Nachrichtenliste.</summary>
public sealed class MailRow(PstSummary summary)
{
    public PstSummary Summary { get; } = summary;
    /// <summary>
    /// Only an exactly empty subject is replaced by the localized text; a subject of blanks stays
    /// as it is.
    /// </summary>
    public string Subject => Summary.Subject.Length == 0 ? DalsarioTexts.Instance["Mail.KeinBetreff"] : Summary.Subject;
    /// <summary>
    /// A message without a date shows an empty string.
    /// </summary>
    public string DateText => Summary.Date?.ToLocalTime().ToString("g", CultureInfo.CurrentCulture) ?? "";
    public string AttachmentMark => Summary.HasAttachments ? "\uE723" : "";
}

/// <summary>Outlook-Archiv (PST/OST) lesen und exportieren.</summary>
public partial class MailWindow : Window
{
    /// <summary>
    /// The current archive. Open_Click disposes and clears it before reading a new file, so it
    /// stays null while a file is being opened and after an open has failed.
    /// </summary>
    private PstStore? _store;
    /// <summary>
    /// This is non-null only while an export runs, and the Closing handler uses it to detect a
    /// running export.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Cancels the running message list load when another folder is selected, another file is
    /// opened or the window closes.
    /// </summary>
    private CancellationTokenSource? _listCts;
    /// <summary>
    /// Holds the callback of the notice button; each ShowNotice replaces it, with null when no
    /// action is given.
    /// </summary>
    private Action? _noticeAction;
    /// <summary>
    /// Set in the constructor when a file is passed, so the Loaded handler opens that file right
    /// away.
    /// </summary>
    private readonly bool _openOnLoad;

    /// <summary>
    /// Ordner für die Screenshot-Aufnahme vormerken: wird nach dem Öffnen im Baum ausgewählt.
    /// </summary>
    internal void ShowFolderForSnapshot(string name)
    {
        // Only stored here; Open_Click reads it after filling the folder list, so it must be set
        // before the file is opened.
        _snapshotFolder = name;
    }

    public MailWindow(string? file = null, string? target = null)
    {
        InitializeComponent();
        var t = DalsarioTexts.Instance;
        Title = t["Mail.Titel"];
        FileBox.Text = file ?? "";
        TargetBox.Text = target ?? "";
        _openOnLoad = file != null;
        SetStatus(t["Status.Bereit"], null);
        Loaded += (_, _) =>
        {
            // Runs the same path as the Open button once the window has loaded.
            if (_openOnLoad) Open_Click(this, new RoutedEventArgs());
        };
        Closing += (_, e) =>
        {
            // Without a running export the window closes normally.
            if (_cts is not { } cts) return;
            cts.Cancel();
            // Closing is refused while an export runs. The export's finally block calls Close
            // again after cancellation, and by then _cts is null, so the second close goes
            // through.
            e.Cancel = true;
            _closeWhenDone = true;
        };
        Closed += (_, _) =>
        {
            _listCts?.Cancel();
            _store?.Dispose();
        };
    }

    #region Datei oeffnen

    /// <summary>Soll das Fenster nach dem Export schliessen (Schliessen waehrenddessen)?</summary>
    private bool _closeWhenDone;

    /// <summary>Ordner im Baum anzeigen (Screenshot-Aufnahme): Schnappschuss vorbereiten.</summary>
    private string? _snapshotFolder;

    private void PickFile_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Filter = DalsarioTexts.Instance["Mail.Filter"],
            Title = DalsarioTexts.Instance["Mail.DateiWaehlen"]
        };
        // The dialog starts in the folder of the current file only if that file exists.
        if (File.Exists(FileBox.Text)) dialog.InitialDirectory = Path.GetDirectoryName(FileBox.Text);
        if (dialog.ShowDialog(this) is true)
        {
            FileBox.Text = dialog.FileName;
            // Choosing a file opens it at once.
            Open_Click(this, new RoutedEventArgs());
        }
    }

    private void PickTarget_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = DalsarioTexts.Instance["Umzug.ZielWaehlen"] };
        if (Directory.Exists(TargetBox.Text)) dialog.InitialDirectory = TargetBox.Text;
        if (dialog.ShowDialog(this) is true) TargetBox.Text = dialog.FolderName;
    }

    private async void Open_Click(object sender, RoutedEventArgs e)
    {
        var t = DalsarioTexts.Instance;
        HideNotice();
        // Surrounding quotes are stripped, so a path pasted in quotes still works.
        var path = FileBox.Text.Trim().Trim('"');
        if (!File.Exists(path))
        {
            ShowNotice("Dalsario.Hinweis.Fehler", "Dalsario.Symbol.Fehler", t["Mail.FehlerTitel"], t["Mail.DateiFehlt"]);
            return;
        }
        // The old list load is cancelled and the old archive disposed before the new file is read,
        // so a failed open leaves no archive and the export button disabled.
        _listCts?.Cancel();
        _store?.Dispose();
        _store = null;
        FolderList.ItemsSource = null;
        MessageList.ItemsSource = null;
        ExportButton.IsEnabled = false;
        OpenButton.IsEnabled = false;
        // A value of -1 shows the progress bar as indeterminate (see SetStatus).
        SetStatus(t["Mail.Liest"], -1);

        try
        {
            var store = await Task.Run(() => PstStore.Open(path));
            _store = store;
            // The root row shows the store's name instead of the mailbox folder's own name.
            var rows = MailFolderRow.Flatten(store.Mailbox, 0, store.Name).ToList();
            FolderList.ItemsSource = rows;
            // The mailbox row is selected, so "Exportieren" has a folder to start from.
            FolderList.SelectedIndex = 0;
            var total = store.Mailbox.TotalMessages;
            // The info line holds the file type, the format, the total message count, the number
            // of folders that hold messages directly, and the file size.
            FileText.Text = t.Format("Mail.DateiInfo",
                store.File.IsOst ? "OST" : "PST",
                t[store.File.Is4K ? "Mail.Format4K" : "Mail.FormatUnicode"],
                total,
                PstStore.Descendants(store.Mailbox).Count(f => f.Messages.Count > 0),
                ByteSize.Format(new FileInfo(path).Length, CultureInfo.CurrentCulture));
            // A target under Documents is proposed only when the target box is empty.
            if (string.IsNullOrWhiteSpace(TargetBox.Text))
                TargetBox.Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                    t["Mail.ZielOrdner"]);
            // Export stays disabled for an archive without messages.
            ExportButton.IsEnabled = total > 0;
            SetStatus(t.Format("Mail.Geoeffnet", total), null);
// Schnappschuss: einen vorbereiteten Ordner öffnen
    var wanted = _snapshotFolder;
    // The first row with a matching name is selected, which replaces the root folder's load. After
    // a 1500 ms pause that lets the chunked load fill the list, the first message is selected to
    // fill the preview.
    if (wanted != null)
    {
        var start = rows.FirstOrDefault(r => r.Name == wanted);
        if (start != null)
        {
            FolderList.SelectedItem = start;
            await Task.Delay(1500);
            MessageList.SelectedIndex = 0;
        }
    }
    
            // A crypt method value of 2 only adds a hint notice; the archive is still shown.
            if (store.File.CryptMethod == 2)
                ShowNotice("Dalsario.Hinweis", "Dalsario.Symbol.Hinweis", t["Mail.HinweisTitel"], t["Mail.StarkVerschluesselt"]);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or NotSupportedException or UnauthorizedAccessException)
        {
            // Either of the two HResult values sets locked, which shows the Mail.Gesperrt text
            // instead of the exception message.
            var locked = ex is IOException io && io.HResult is unchecked((int)0x80070020) or unchecked((int)0x80070021);
            ShowNotice("Dalsario.Hinweis.Fehler", "Dalsario.Symbol.Fehler", t["Mail.FehlerTitel"],
                locked ? t["Mail.Gesperrt"] : ex.Message);
            SetStatus(t["Status.Bereit"], null);
        }
        finally
        {
            // The Open button is re-enabled after every outcome, including exceptions that are not
            // caught here.
            OpenButton.IsEnabled = true;
        }
    }

    #endregion

    #region Ordner und Nachrichten

    private async void FolderList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Each new selection starts a fresh load; a selection cleared to null leaves the list
        // unchanged.
        if (FolderList.SelectedItem is MailFolderRow row) await LoadFolderAsync(row);
    }

    private async Task LoadFolderAsync(MailFolderRow folder)
    {
        if (_store is not { } store) return;
        _listCts?.Cancel();
        // The new source is also kept in a local variable, so this loop keeps checking its own
        // token even after a later call replaces _listCts.
        var cts = _listCts = new CancellationTokenSource();
        var rows = new ObservableCollection<MailRow>();
        // The growing collection is bound first, so rows appear while loading continues.
        MessageList.ItemsSource = rows;
        // The empty hint depends on the folder's direct message count, not on how many summaries
        // were read successfully.
        ListEmpty.Visibility = folder.Folder.Messages.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        ClearPreview();

        var t = DalsarioTexts.Instance;
        // Nach und nach laden, je 200 Nachrichten: die Liste wächst mit Fortschritt,
        // ein Ordnerwechsel bricht das Laden ab. Zum Schluss nach Datum sortieren.
        var nids = folder.Folder.Messages.ToList();
        var done = 0;
        try
        {
            while (done < nids.Count)
            {
                // With 450 messages the chunks hold 200, 200 and 50, and the status shows 200/450,
                // 400/450 and 450/450.
                var chunk = nids.Skip(done).Take(200).ToList();
                var batch = await Task.Run(() => chunk.Select(nid =>
                    {
                        try
                        {
                            // An unreadable summary becomes null and OfType drops it, so the list
                            // can have fewer rows than the folder's count.
                            return new MailRow(store.ReadSummary(nid));
                        }
                        catch (InvalidDataException)
                        {
                            return null!;
                        }
                    }).OfType<MailRow>().ToList(),
                    cts.Token);
                // Checked after the await, so a cancelled load adds no rows once the user has
                // moved on.
                if (cts.IsCancellationRequested) return;
                foreach (var row in batch) rows.Add(row);
                done += chunk.Count;
                SetStatus(t.Format("Mail.LadeListe", done, nids.Count), (double)done / nids.Count);
            }
            // Newest first; summaries without a date end up last, because null compares lowest and
            // the order is descending.
            var ordered = rows.OrderByDescending(r => r.Summary.Date).ToList();
            MessageList.ItemsSource = ordered;
            SetStatus(t.Format("Mail.OrdnerInfo", folder.Name, ordered.Count), null);
        }
        catch (Exception ex) when (ex is OperationCanceledException || cts.IsCancellationRequested)
        {
            // Ordnerwechsel: die Zeilen bereits geladener Nachrichten verfallen.
        }
    }

    private async void MessageList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_store is not { } store || MessageList.SelectedItem is not MailRow row) return;
        var t = DalsarioTexts.Instance;
        try
        {
            var message = await Task.Run(() => store.ReadMessage(row.Summary.Nid));
            if (MessageList.SelectedItem != row) return; // zwischenzeitlich weitergeklickt
            PreviewSubject.Text = row.Subject;
            // Only To recipients are listed, joined with commas; a dash stands in when there are
            // none.
            var to = string.Join(", ", message.Recipients.Where(r => r.Type == PstRecipientType.To).Select(r => r.Name));
            PreviewFacts.Text = t.Format("Mail.VorschauFakten",
                Person(message.SenderName, message.SenderAddress),
                to.Length == 0 ? "–" : to,
                row.DateText);
            // Inline attachments are left out unless they are embedded items. Embedded items show
            // only their name, while files also show the size of their data.
            var attachments = message.Attachments.Where(a => !a.Inline || a.Embedded != null).ToList();
            PreviewAttachments.Text = attachments.Count == 0 ? "" : t.Format("Mail.VorschauAnhaenge",
                string.Join(", ", attachments.Select(a =>
                    a.Embedded == null
                        ? $"{a.FileName} ({ByteSize.Format(a.Data.Length, CultureInfo.CurrentCulture)})"
                        : a.FileName)));
            PreviewBody.Text = BodyText(message);
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException)
        {
            // Read errors are shown in the body area instead of in a notice.
            PreviewBody.Text = ex.Message;
        }
        catch (ObjectDisposedException) when (_store != store)
        {
            // Another file was opened or the window closed while the message was read.
        }
    }

    /// <summary>
    /// With a non-blank address that differs from the name, the result is "name &lt;address&gt;".
    /// Otherwise it is the name, falling back to the address and then to a dash when these are
    /// null.
    /// </summary>
    private static string Person(string name, string address) =>
        !string.IsNullOrWhiteSpace(address) && name != address ? $"{name} <{address}>" : name ?? address ?? "–";

    /// <summary>
    /// The plain body is preferred. Otherwise the HTML bytes are decoded with their code page, or
    /// as UTF-8 if that fails, and reduced to text.
    /// </summary>
    private static string BodyText(PstMessage message)
    {
        if (!string.IsNullOrWhiteSpace(message.Body)) return message.Body;
        var html = message.Html;
        if (html is not { Length: > 0 }) return "";
        string text;
        try
        {
            text = CodePages.Get(message.HtmlCodepage).GetString(html);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException)
        {
            text = Encoding.UTF8.GetString(html);
        }
        // Grobes Entfernen der Tags genügt für die Vorschau.
        text = Regex.Replace(text, "<(script|style|head)[^>]*>.*?</\\1>", "",
            RegexOptions.Singleline | RegexOptions.IgnoreCase);
        // Line breaks, paragraph, div and table row ends become newlines before the remaining tags
        // are removed.
        text = Regex.Replace(text, "<br\\s*/?>|</p>|</div>|</tr>", "\n", RegexOptions.IgnoreCase);
        text = Regex.Replace(text, "<[^>]+>", "");
        // Entities are decoded only after the tags are removed, so decoded angle brackets are not
        // taken for tags.
        text = WebUtility.HtmlDecode(text);
        // Runs of three or more newlines, with whitespace between them, collapse into a single
        // blank line.
        return Regex.Replace(text, "\n\\s*\n\\s*\n+", "\n\n").Trim();
    }

    private void ClearPreview()
    {
        PreviewSubject.Text = PreviewFacts.Text = PreviewAttachments.Text = PreviewBody.Text = "";
    }

    #endregion

    #region Export

    private async void Export_Click(object sender, RoutedEventArgs e)
    {
        // The export starts from the selected folder; without an archive or a selection nothing
        // happens.
        if (_store is not { } store || FolderList.SelectedItem is not MailFolderRow row) return;
        var t = DalsarioTexts.Instance;
        ExportButton.IsEnabled = false;
        CancelButton.Visibility = Visibility.Visible;
        // A non-null _cts marks a running export for the Closing handler and the Cancel button.
        _cts = new CancellationTokenSource();
        // A Total of 0 shows progress 0 instead of dividing by zero.
        var progress = new Progress<PstExportProgress>(p => SetStatus(
            t.Format("Mail.Exportiert", p.Done, p.Total, p.Folder),
            p.Total > 0 ? (double)p.Done / p.Total : 0));
        try
        {
            var start = row.Folder;
            var target = TargetBox.Text.Trim();
            var started = Stopwatch.StartNew();
            var result = await Task.Run(() => PstExporter.Export(store, start, target, progress, _cts!.Token));
            SetStatus(t.Format("Mail.ExportFertig", result.Exported, result.Folders, result.Failed,
                PstExportProgress.Rate(result.Exported, started.Elapsed), target), 1);
            // On partial failure the notice offers to open the target folder. With 97 exported and
            // 3 failed it receives 3 and 100.
            if (result.Failed > 0)
                ShowNotice("Dalsario.Hinweis", "Dalsario.Symbol.Hinweis", t["Mail.HinweisTitel"],
                    t.Format("Mail.Unvollstaendig", result.Failed, result.Exported + result.Failed), t["Mail.OrdnerOeffnen"], () =>
                    {
                        // The folder is opened through the shell, and the returned process object
                        // is disposed right away.
                        Process.Start(new ProcessStartInfo(result.TargetFolder) { UseShellExecute = true })
                            ?.Dispose();
                    });
        }
        catch (OperationCanceledException)
        {
            SetStatus(t["Mail.Abgebrochen"], null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ShowNotice("Dalsario.Hinweis.Fehler", "Dalsario.Symbol.Fehler", t["Mail.FehlerTitel"], ex.Message);
            SetStatus(t["Status.Bereit"], null);
        }
        finally
        {
            // Cleared before Close, so the Closing handler sees no export and lets the window
            // close.
            _cts = null;
            // The button state is recomputed from the current archive, matching the rule in
            // Open_Click.
            ExportButton.IsEnabled = _store != null && (_store.Mailbox.TotalMessages > 0);
            CancelButton.Visibility = Visibility.Collapsed;
            if (_closeWhenDone) Close();
        }
    }

    /// <summary>
    /// This only requests cancellation; the export then ends through the OperationCanceledException
    /// branch of Export_Click.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) => _cts?.Cancel();

    #endregion

    #region Hinweise und Zeilen

    /// <summary>
    /// Null hides the bar, and a negative value makes it indeterminate. A non-negative value sets
    /// the bar's value, and callers pass fractions from 0 to 1.
    /// </summary>
    private void SetStatus(string text, double? progress)
    {
        StatusText.Text = text;
        StatusProgress.Visibility = progress == null ? Visibility.Collapsed : Visibility.Visible;
        StatusProgress.IsIndeterminate = progress < 0;
        StatusProgress.Value = progress is >= 0 ? progress.Value : 0;
    }

    private void ShowNotice(string style, string symbol, string title, string text, string? action = null, Action? onAction = null)
    {
        // Style and symbol are resource keys; FindResource throws if a key is not found.
        Notice.Style = (Style)FindResource(style);
        NoticeSymbol.Text = (string)FindResource(symbol);
        NoticeTitle.Text = title;
        NoticeText.Text = text;
        Notice.Visibility = Visibility.Visible;
        _noticeAction = onAction;
        NoticeButton.Content = action;
        // The button is hidden when no action text is given.
        NoticeButton.Visibility = action == null ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Hiding keeps the last callback; the next ShowNotice replaces it.
    /// </summary>
    private void HideNotice() => Notice.Visibility = Visibility.Collapsed;

    private void NoticeButton_Click(object sender, RoutedEventArgs e) => _noticeAction?.Invoke();

    #endregion
}
