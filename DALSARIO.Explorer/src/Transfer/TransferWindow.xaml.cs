/*
 * Lets the user pick a source and a target folder, scans the source on a background task and marks
 * files already present at the target. It then shows the result grouped by reason, by extension
 * and as a folder tree with placement rules, and copies the selected files while writing a report.
 * Fill turns the last TransferScan into shared row lists (_files, _groups, _kinds), and
 * FillFolders builds the placement tree from those lists. Copying needs a finished scan, because
 * Copy_Click returns while _scan is null. Begin and End bracket every scan and copy, and _cts is
 * non-null only between them.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Dalsario.Design;
using DALSARIO.Explorer.Core.FileSystem;
using DALSARIO.Explorer.Core.Transfer;
using DALSARIO.Explorer.Mail;

namespace DALSARIO.Explorer.Transfer;

public partial class TransferWindow : Window
{
    /// <summary>
    /// Result of the last completed scan. It stays null until one finishes, and a cancelled scan
    /// leaves the previous value in place.
    /// </summary>
    private TransferScan? _scan;
    /// <summary>
    /// Normalized target that duplicates were marked against, or null when the target box was
    /// blank. Paths_Changed compares the box against it.
    /// </summary>
    private string? _scannedTarget;
    private List<TransferFileRow> _files = new();
    private List<TransferGroupRow> _groups = new();
    private List<TransferKindRow> _kinds = new();
    /// <summary>
    /// Set by Begin and cleared by End, so it is non-null exactly while a scan or copy runs.
    /// Closing, RefreshNow and Cancel_Click read it.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// _refreshPending merges repeated ScheduleRefresh calls into one. _closeWhenDone makes End
    /// close the window after a close request arrived during a run.
    /// </summary>
    private bool _refreshPending, _closeWhenDone;
    private Action? _noticeAction;
    /// <summary>
    /// Both are set by ScanOnLoad. _snapshotView picks the tab or action that Fill applies after
    /// the scan.
    /// </summary>
    private bool _autoScan;
    private string? _snapshotView;
    /// <summary>
    /// Replaced on every scan by FillFolders. Copy_Click works on a Clone so that later edits don't
    /// reach a running copy.
    /// </summary>
    private TransferPlacement _placement = new();
    /// <summary>
    /// The folder tree as a flat list in depth-first order. Expand inserts child rows and Collapse
    /// removes deeper rows, so Depth alone marks where a subtree ends.
    /// </summary>
    private readonly System.Collections.ObjectModel.ObservableCollection<TransferFolderRow> _visibleFolders = new();
    /// <summary>
    /// Belongs to the newest preview. A new preview or a copy cancels it, and older previews
    /// compare against it to know they are stale.
    /// </summary>
    private CancellationTokenSource? _previewCts;
    /// <summary>
    /// True while ShowFolder fills the placement controls, so Placement_Changed ignores the change
    /// events those assignments raise.
    /// </summary>
    private bool _placementUpdating;

    public TransferWindow(string? source = null, string? target = null)
    {
        InitializeComponent();
        var t = DalsarioTexts.Instance;
        Title = t["Umzug.Titel"] + (Elevation.IsElevated ? " " + t["Fenster.Administrator"] : "");
        SourceBox.Text = source ?? "";
        TargetBox.Text = target ?? "";
        SetStatus(t["Status.Bereit"], null);
        Tabs.SelectionChanged += Tabs_SelectionChanged;
        Closing += (_, e) =>
        {
            // Closing during a run cancels the run and vetoes this close. End then closes the
            // window once the background task has unwound.
            if (_cts != null) { _cts.Cancel(); e.Cancel = true; _closeWhenDone = true; }
        };
        Loaded += (_, _) =>
        {
            // The scan starts by itself when ScanOnLoad asked for it, or when a source was passed
            // and the process is elevated.
            if (_autoScan || (source != null && Elevation.IsElevated)) Scan_Click(this, new());
        };
    }

    /// <summary>Die Auswahl voreinstellen, ehe <see cref="Window.ShowDialog"/> den Scan startet.</summary>
    internal void ScanOnLoad(string? view)
    {
        // Only has an effect when called before the window is loaded, because the Loaded handler
        // reads these fields.
        _autoScan = true;
        _snapshotView = view;
    }

    #region Auswahl

    private void PickSource_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = DalsarioTexts.Instance["Umzug.QuelleWaehlen"] };
        // The dialog opens in the current folder only when the box names an existing directory.
        if (Directory.Exists(SourceBox.Text)) dialog.InitialDirectory = SourceBox.Text;
        if (dialog.ShowDialog(this) == true) SourceBox.Text = dialog.FolderName;
    }

    private void PickTarget_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = DalsarioTexts.Instance["Umzug.ZielWaehlen"] };
        if (Directory.Exists(TargetBox.Text)) dialog.InitialDirectory = TargetBox.Text;
        if (dialog.ShowDialog(this) == true) TargetBox.Text = dialog.FolderName;
    }

    /// <summary>Der Zielpfad ändert nichts im Scan, zeigt das aber an.</summary>
    private void Paths_Changed(object sender, TextChangedEventArgs? e)
    {
        // The handler can run while the XAML is still loading, before these elements exist.
        if (TargetText == null || LayoutText == null) return;
        var t = DalsarioTexts.Instance;
        // After a scan, the hint warns when the typed target differs from the one duplicates were
        // marked against. SamePath normalizes both, so "D:\Neu\" and "D:\Neu" count as the same.
        TargetText.Text = _scan != null && !SamePath(TargetBox.Text, _scannedTarget)
            ? t["Umzug.ZielGeaendert"] : t["Umzug.ZielHinweis"];
        // Only edits of the source box update the layout text, and the text key is built from the
        // name DetectLayout returns.
        if (sender == SourceBox)
            LayoutText.Text = Directory.Exists(SourceBox.Text.Trim())
                ? t["Umzug.Quelle." + TransferRules.DetectLayout(SourceBox.Text.Trim())] : "";
    }

    #endregion

    #region Scan

    private async void Scan_Click(object sender, RoutedEventArgs e)
    {
        var t = DalsarioTexts.Instance;
        HideNotice();
        var source = SourceBox.Text.Trim();
        if (!Directory.Exists(source))
        {
            ShowNotice("Dalsario.Hinweis.Fehler", "Dalsario.Symbol.Fehler", t["Umzug.QuelleFehltTitel"],
                source.Length == 0 ? t["Umzug.QuelleLeer"] : source);
            return;
        }
        // A blank target becomes null, so MarkDuplicates runs without a target to compare against.
        var target = string.IsNullOrWhiteSpace(TargetBox.Text) ? null : Normalize(TargetBox.Text);
        // The using disposes the token source when the method ends, and End in the finally block
        // clears _cts first.
        using var cts = Begin();
        // Progress is created on the UI thread, so reports from the task update the status there.
        // Bytes 250 of TotalBytes 1000 gives 0.25, and TotalBytes 0 gives -1, which SetStatus
        // shows as an indeterminate bar.
        var progress = new Progress<TransferProgress>(p => SetStatus(
            p.Phase == TransferPhase.Listing
                ? t.Format("Umzug.Liest", p.Files, ByteSize.Format(p.Bytes, CultureInfo.CurrentCulture), p.Current)
                : t.Format("Umzug.Vergleicht", p.Files, p.TotalFiles,
                    ByteSize.Format(p.Bytes, CultureInfo.CurrentCulture),
                    ByteSize.Format(p.TotalBytes, CultureInfo.CurrentCulture)),
            p.TotalBytes > 0 ? (double)p.Bytes / p.TotalBytes : -1));
        try
        {
            // Listing and duplicate marking both run off the UI thread under the same token, so
            // one cancel stops either step.
            var scan = await Task.Run(() =>
            {
                var s = TransferScanner.Scan(source, progress, cts.Token);
                TransferScanner.MarkDuplicates(s, target, progress, cts.Token);
                return s;
            }, cts.Token);
            // Stored only after both steps finish, so a cancelled or failed scan keeps the earlier
            // scan and target.
            _scan = scan;
            _scannedTarget = target;
            Fill(scan);
            var selected = _files.Count(f => f.IsSelected);
            SetStatus(t.Format("Umzug.Gefunden", scan.Entries.Count,
                ByteSize.Format(scan.Entries.Sum(x => x.Length), CultureInfo.CurrentCulture), selected), null);

            // Only one notice shows: denied folders take precedence over an Outlook offline group.
            if (scan.DeniedFolders.Count > 0)
            {
                ShowDenied(scan.DeniedFolders.Count);
            }
            else if (_groups.FirstOrDefault(g => g.Reason == TransferReason.OutlookOffline) is { } ost)
            {
                ShowOst(ost);
            }
            // Passing TargetBox as sender refreshes the target hint against the new _scannedTarget
            // without touching the layout text.
            Paths_Changed(TargetBox, null);
        }
        catch (OperationCanceledException) { SetStatus(t["Rettung.Abgebrochen"], null); }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException)
        {
            ShowNotice("Dalsario.Hinweis.Fehler", "Dalsario.Symbol.Fehler", t["Umzug.QuelleFehltTitel"], x.Message);
            SetStatus(t["Status.Bereit"], null);
        }
        finally
        {
            // Runs on every path, including cancellation and errors.
            End();
        }
    }

    private void ShowDenied(int count)
    {
        var t = DalsarioTexts.Instance;
        // When elevated, the warning has no button. Otherwise the button relaunches elevated with
        // the current box texts, closes this window if that start succeeds, and shows a notice if
        // it is refused.
        if (Elevation.IsElevated)
            ShowNotice("Dalsario.Hinweis.Warnung", "Dalsario.Symbol.Warnung", t["Umzug.KeinZugriffTitel"],
                t.Format("Umzug.KeinZugriffAdmin", count));
        else
            ShowNotice("Dalsario.Hinweis.Warnung", "Dalsario.Symbol.Warnung", t["Umzug.KeinZugriffTitel"],
                t.Format("Umzug.KeinZugriff", count), t["Ordner.AlsAdmin"],
                () =>
                {
                    if (TransferLauncher.StartElevated(SourceBox.Text.Trim(), TargetBox.Text.Trim()))
                        Close();
                    else
                        ShowNotice("Dalsario.Hinweis", "Dalsario.Symbol.Hinweis", t["Speicher.AbgebrochenTitel"], t["Umzug.UacAbgelehnt"]);
                });
    }

    private void ShowOst(TransferGroupRow ost)
    {
        var t = DalsarioTexts.Instance;
        ShowNotice("Dalsario.Hinweis.Warnung", "Dalsario.Symbol.Warnung", t["Umzug.OstTitel"],
            t.Format("Umzug.Ost", ost.Files.Count, ByteSize.Format(ost.Bytes, CultureInfo.CurrentCulture)),
            t["Umzug.MailsHolen"], () =>
        {
            // Switches to the first tab, selects the group and opens its first file. Groups come
            // from GroupBy, so Files is never empty.
            Tabs.SelectedIndex = 0;       // auf „Gefunden"
            GroupList.SelectedItem = ost;
            GroupList.ScrollIntoView(ost);
            OpenMailFile(ost.Files[0].Entry);
        });
    }

    #endregion

    #region Vorschau

    private void Fill(TransferScan scan)
    {
        // Every row gets ScheduleRefresh as its callback, so ticking many checkboxes at once leads
        // to a single RefreshNow.
        _files = scan.Entries.Select(entry => new TransferFileRow(entry, scan.Root, ScheduleRefresh)).ToList();
        // Groups are ordered by the reason's enum value, and files within a group by path,
        // ignoring case.
        _groups = _files.GroupBy(f => f.Entry.Reason).OrderBy(g => g.Key)
            .Select(g => new TransferGroupRow(g.Key, g.OrderBy(f => f.RelativePath, StringComparer.OrdinalIgnoreCase).ToList(), ScheduleRefresh)).ToList();

        // Files already at the target are left out of the kind statistics and the folder tree, but
        // they stay in _files and _groups.
        var own = _files.Where(f => f.Entry.Reason != TransferReason.AlreadyAtTarget).ToList();
        // A floor of 1 avoids division by zero when nothing is left or every file is empty. For
        // example, 300 bytes of a 1200-byte total gives a share of 0.25.
        var total = Math.Max(1, own.Sum(f => f.Entry.Length));
        _kinds = own.GroupBy(f => f.Entry.Extension.Length == 0
                ? DalsarioTexts.Instance["Umzug.OhneEndung"] : f.Entry.Extension)
            .Select(g =>
            {
                var list = g.ToList();
                // The kind of a row is taken from the first file in its extension group.
                return new TransferKindRow(g.Key, list[0].Entry.Kind, list,
                    (double)list.Sum(f => f.Entry.Length) / total, ScheduleRefresh);
            })
            .OrderBy(k => k.Kind).ThenByDescending(k => k.Bytes).ToList();

        // Both lists get group headings from the Section property through SectionNameConverter.
        var view = new System.Windows.Data.ListCollectionView(_groups);
        view.GroupDescriptions.Add(new System.Windows.Data.PropertyGroupDescription("Section", new SectionNameConverter()));
        GroupList.ItemsSource = view;
        var kinds = new System.Windows.Data.ListCollectionView(_kinds);
        kinds.GroupDescriptions.Add(new System.Windows.Data.PropertyGroupDescription("Section", new SectionNameConverter()));
        KindList.ItemsSource = kinds;
        Tabs.IsEnabled = true;
        // Runs before FillFolders and before the tab choice, so the summary and the copy button
        // already match the new rows.
        RefreshNow();

        FillFolders(scan);
        GroupList.SelectedItem = _groups.FirstOrDefault();
        // "inhalt" opens the second tab. "ablage" opens placement on the first folder with its own
        // rule, "kopieren" starts a copy, and a TransferReason name selects that group. A null
        // view matches none of these.
        if (_snapshotView == "inhalt") Tabs.SelectedIndex = 1;
        else if (_snapshotView == "ablage")
        {
            Tabs.SelectedItem = PlacementTab;
            FolderList.SelectedItem = _visibleFolders.FirstOrDefault(f => _placement.Get(f.Folder) != null)
                ?? _visibleFolders.FirstOrDefault();
        }
        else if (_snapshotView == "kopieren")
        {
            // Fill runs inside Scan_Click before its finally block calls End. Posting at
            // Background priority lets End clear the scan's _cts before Copy_Click calls Begin.
            Dispatcher.BeginInvoke(() => Copy_Click(this, new()), System.Windows.Threading.DispatcherPriority.Background);
        }
        else if (Enum.TryParse<TransferReason>(_snapshotView, out var reason)
            && _groups.FirstOrDefault(g => g.Reason == reason) is { } group)
        {
            GroupList.SelectedItem = group;
            GroupList.ScrollIntoView(group);
        }
    }

    private void GroupList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (GroupList.SelectedItem is not TransferGroupRow group)
        {
            FileList.ItemsSource = null;
            GroupTitle.Text = DalsarioTexts.Instance["Umzug.GruppeWaehlen"];
            GroupText.Text = "";
            return;
        }
        GroupTitle.Text = group.Name;
        GroupText.Text = group.Description;
        // The duplicate column shows only for the two groups whose files have a counterpart.
        DuplicateColumn.Visibility = group.Reason is TransferReason.Duplicate or TransferReason.AlreadyAtTarget
            ? Visibility.Visible : Visibility.Collapsed;
        FileList.ItemsSource = group.Files;
        MailButton.Visibility = group.Files.Any(f => IsMailFile(f.Entry)) ? Visibility.Visible : Visibility.Collapsed;
    }

    private static bool IsMailFile(TransferEntry entry) => entry.Extension is ".pst" or ".ost";

    /// <summary>Die markierte Datei, sonst die erste der Gruppe.</summary>
    private void MailButton_Click(object sender, RoutedEventArgs e)
    {
        // Falls back to the first mail file of the selected group. When there is none, entry stays
        // null and OpenMailFile does nothing.
        TransferEntry? entry = (FileList.SelectedItem as TransferFileRow)?.Entry;
        if (entry == null || !IsMailFile(entry))
            entry = (GroupList.SelectedItem as TransferGroupRow)?.Files.Select(f => f.Entry).FirstOrDefault(IsMailFile);
        OpenMailFile(entry);
    }

    private void OpenMailFile(TransferEntry? entry)
    {
        if (entry == null) return;
        // Mail goes into a subfolder of the target named by the text resource. A blank target
        // passes null.
        var folder = string.IsNullOrWhiteSpace(TargetBox.Text)
            ? null
            : Path.Combine(TargetBox.Text.Trim(), DalsarioTexts.Instance["Mail.ZielOrdner"]);
        new MailWindow(entry.Path, folder) { Owner = this }.Show();
    }

    #endregion

    #region Ablage

    /// <summary>Der Ordner des Quellbaums heißt immer so wie die Quelle; darunter die Ablage zum Durchklicken.</summary>
    private void FillFolders(TransferScan scan)
    {
        var t = DalsarioTexts.Instance;
        // The placement rules are rebuilt from this scan, so rules set for an earlier scan are
        // dropped.
        _placement = TransferPlacement.For(scan, new PlacementNames(t["Umzug.AblageOhneDatum"], t["Umzug.AblageOhneKamera"]));

        // The root row takes the source's last segment as its name, and the full root path when
        // that segment is empty.
        var rootName = Path.GetFileName(scan.Root.TrimEnd('\\'));
        var root = new TransferFolderRow("", rootName.Length == 0 ? scan.Root : rootName, 0, null);
        var rows = new Dictionary<string, TransferFolderRow>(StringComparer.OrdinalIgnoreCase) { [""] = root };
        // Creates missing ancestors recursively: "A\B\C" first creates "A" and "A\B", each one
        // deeper than its parent. The case-insensitive dictionary gives "a\b" and "A\B" the same
        // row.
        TransferFolderRow Row(string folder)
        {
            if (rows.TryGetValue(folder, out var found)) return found;
            var cut = folder.LastIndexOf('\\');
            var parent = Row(cut < 0 ? "" : folder[..cut]);
            var row = new TransferFolderRow(folder, folder[(cut + 1)..], parent.Depth + 1, parent);
            parent.Children.Add(row);
            rows[folder] = row;
            return row;
        }
        // Each file is added to its folder and to every ancestor up to the root, so a row's Files
        // covers its whole subtree.
        foreach (var file in _files.Where(f => f.Entry.Reason != TransferReason.AlreadyAtTarget))
            for (var row = Row(TransferPlacement.FolderOf(file.Entry)); row != null; row = row.Parent)
                row.Files.Add(file);
        foreach (var row in rows.Values)
        {
            // Children are sorted by name before Refresh computes each row's state from the
            // placement.
            row.Children.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase));
            row.Refresh(_placement);
        }

        _visibleFolders.Clear();
        _visibleFolders.Add(root);
        // The root starts expanded. Then the ancestors of every folder with a preset rule are
        // expanded, so that folder appears in the list.
        Expand(root);
        // Wer einen voreingestellten Ordner auswählt, sieht ihn auch.
        foreach (var folder in _placement.Folders.Keys)
            if (rows.TryGetValue(folder, out var row))
                for (var above = row.Parent; above != null; above = above.Parent) Expand(above);
        FolderList.ItemsSource = _visibleFolders;
        FolderList.SelectedItem = root;
    }

    private void Expand(TransferFolderRow row)
    {
        // A folder that is already open or has no children is left as it is.
        if (row.IsExpanded || row.Children.Count == 0) return;
        // A collapsed parent is opened first so that this row is in the visible list.
        if (row.Parent is { IsExpanded: false } above) Expand(above);
        row.IsExpanded = true;
        var at = _visibleFolders.IndexOf(row);
        if (at < 0) return;
        // Children go directly after the row. For example, [root, A, B] with A's children A1 and
        // A2 becomes [root, A, A1, A2, B].
        foreach (var child in row.Children) _visibleFolders.Insert(++at, child);
        // Collapse clears only the collapsed row's own flag, so children still flagged as expanded
        // were open before. Their flag is reset so that Expand inserts their subtrees again.
        foreach (var child in row.Children.Where(c => c.IsExpanded).ToList())
        {
            child.IsExpanded = false;
            Expand(child);
        }
    }

    private void Collapse(TransferFolderRow row)
    {
        if (!row.IsExpanded) return;
        row.IsExpanded = false;
        // Removes the rows after this one until a row at the same or a lower depth. For A at depth
        // 1, A1 and A2 at depth 2 go, and B at depth 1 stays.
        var at = _visibleFolders.IndexOf(row) + 1;
        while (at < _visibleFolders.Count && _visibleFolders[at].Depth > row.Depth)
            _visibleFolders.RemoveAt(at);
    }

    private void FolderToggle_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not TransferFolderRow folder) return;
        if (folder.IsExpanded) Collapse(folder); else Expand(folder);
        FolderList.SelectedItem = folder;
    }

    /// <summary>Wie im Explorer: rechts ein Ordner herunter, links wieder heraus.</summary>
    private void FolderList_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (FolderList.SelectedItem is not TransferFolderRow folder) return;
        // Right opens a closed folder, or moves to the first child of an open one. Left closes an
        // open folder, or moves to the parent. Handled stops the list box's own key handling.
        if (e.Key == Key.Right && folder.Children.Count > 0)
        {
            if (!folder.IsExpanded) Expand(folder); else Select(folder.Children[0]);
            e.Handled = true;
        }
        else if (e.Key == Key.Left)
        {
            if (folder.IsExpanded) Collapse(folder);
            else if (folder.Parent is { } parent) Select(parent);
            e.Handled = true;
        }
    }

    private void Select(TransferFolderRow row)
    {
        FolderList.SelectedItem = row;
        FolderList.ScrollIntoView(row);
        (FolderList.ItemContainerGenerator.ContainerFromItem(row) as ListBoxItem)?.Focus();
    }

    private void FolderList_SelectionChanged(object sender, SelectionChangedEventArgs e) => ShowFolder();

    private void Tabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged also bubbles up from lists and combo boxes inside the tabs. Only the
        // tab control's own changes to the placement tab count here.
        if (ReferenceEquals(e.OriginalSource, Tabs) && Tabs.SelectedItem == PlacementTab) ShowFolder();
    }

    private void ShowFolder()
    {
        var t = DalsarioTexts.Instance;
        if (FolderList.SelectedItem is not TransferFolderRow folder)
        {
            FolderTitle.Text = "";
            FolderFacts.Text = "";
            PreviewList.ItemsSource = null;
            return;
        }
        FolderTitle.Text = folder.Folder.Length == 0 ? folder.Name : folder.Folder;
        // Counts the selected files in the folder's whole subtree.
        FolderFacts.Text = t.Format("Umzug.AblageFakten", folder.Files.Count(f => f.IsSelected));

        _placementUpdating = true;
        try
        {
            var options = new List<PlacementOption>();
            // A non-root folder gets a first option that inherits from its parent and names the
            // parent's effective mode. The root has no such option.
            if (folder.Parent != null)
            {
                var (_, inherited) = _placement.Effective(folder.Parent.Folder);
                options.Add(new PlacementOption(null,
                    t.Format("Umzug.Ablage.Erbt", t["Umzug.Ablage." + inherited.Mode])));
            }
            options.AddRange(Enum.GetValues<PlacementMode>().Select(m => new PlacementOption(m, t["Umzug.Ablage." + m])));
            PlacementBox.ItemsSource = options;
            // This is the folder's own rule, or null when it only inherits.
            var own = _placement.Get(folder.Folder);
            // A non-root folder without its own rule shows the inherit option. The root without
            // one shows Keep.
            PlacementBox.SelectedItem = own == null && folder.Parent != null
                ? options[0]
                : options.First(o => o.Mode == (own?.Mode ?? PlacementMode.Keep));
            var (_, effective) = _placement.Effective(folder.Folder);
            // The checkbox shows the effective value, including one inherited from above.
            KeepNamesBox.IsChecked = effective.KeepFolderNames;
            // The checkbox shows the effective value but can be changed only when the folder has
            // its own rule other than Keep.
            KeepNamesBox.IsEnabled = own != null && own.Mode != PlacementMode.Keep;
        }
        finally { _placementUpdating = false; }

        // The preview runs without being awaited. UpdatePreviewAsync itself drops results that are
        // no longer current.
        _ = UpdatePreviewAsync(folder);
    }

    private void Placement_Changed(object sender, RoutedEventArgs e)
    {
        if (_placementUpdating || FolderList.SelectedItem is not TransferFolderRow folder
            || PlacementBox.SelectedItem is not PlacementOption option) return;
        // The inherit option gives null, which removes the folder's own rule. An indeterminate
        // checkbox counts as checked.
        var placement = option.Mode == null ? null
            : new FolderPlacement(option.Mode.Value, KeepNamesBox.IsChecked != false);
        // At the root, Keep is stored as no entry at all.
        if (folder.Parent == null && placement?.Mode == PlacementMode.Keep) placement = null;
        _placement.Set(folder.Folder, placement);
        // Refreshes the row, then ShowFolder rebuilds the options, the checkbox state and the
        // preview from the changed rules.
        folder.Refresh(_placement);
        ShowFolder();
    }

    private async Task UpdatePreviewAsync(TransferFolderRow folder)
    {
        // Cancels a preview that is still running, so only the newest selection finishes.
        _previewCts?.Cancel();
        var scan = _scan;
        if (scan == null) return;
        var cts = _previewCts = new CancellationTokenSource();
        var t = DalsarioTexts.Instance;
        var files = folder.Files.Where(f => f.IsSelected).Select(f => f.Entry).ToList();
        // Only files whose media data is still unknown are read, and the read runs on a background
        // task with progress in the status bar.
        var missing = _placement.MissingMedia(files);
        if (missing.Count > 0)
        {
            PreviewList.ItemsSource = null;
            var before = StatusText.Text;
            var progress = new Progress<(int Done, int Total)>(p => SetStatus(
                t.Format("Umzug.AblageLiest", p.Done, p.Total), (double)p.Done / Math.Max(1, p.Total)));
            try { await Task.Run(() => TransferPlacement.ReadMedia(missing, progress, cts.Token), cts.Token); }
            catch (OperationCanceledException) { return; }
            finally { if (_previewCts == cts) SetStatus(before, null); }
        }
        // A selection made during the read makes this result stale.
        if (cts.IsCancellationRequested || FolderList.SelectedItem != folder) return;
        // Strips the folder path and its separator. For folder "Fotos\2020", with 10 characters,
        // the prefix is 11, so "Fotos\2020\a.jpg" shows as "a.jpg". At the root the prefix is 0.
        var prefix = folder.Folder.Length == 0 ? 0 : folder.Folder.Length + 1;
        PreviewList.ItemsSource = files.OrderBy(e => e.RelativePath, StringComparer.OrdinalIgnoreCase)
            .Select(e =>
            {
                var from = e.RelativePath[prefix..];
                var to = _placement.TargetRelative(scan, e);
                return new PlacementPreviewRow(from, to, e.Media is { } m ? t["Umzug.DatumAus." + m.Source] : "");
            })
            .ToList();
        if (_previewCts == cts) _previewCts = null;
    }

    #endregion

    #region Kopieren

    /// <summary>Originale nicht bei jedem Häkchen neu rechnen.</summary>
    private void ScheduleRefresh()
    {
        // Many checkbox changes in one pass lead to a single RefreshNow at Background priority.
        if (_refreshPending) return;
        _refreshPending = true;
        Dispatcher.BeginInvoke(RefreshNow, System.Windows.Threading.DispatcherPriority.Background);
    }

    private void RefreshNow()
    {
        _refreshPending = false;
        foreach (var group in _groups) group.Refresh();
        foreach (var kind in _kinds) kind.Refresh();
        var t = DalsarioTexts.Instance;
        var selected = _files.Where(f => f.IsSelected).ToList();
        var bytes = selected.Sum(f => f.Entry.Length);
        var total = _files.Sum(f => f.Entry.Length);
        SummaryText.Text = t.Format("Umzug.Zusammenfassung", selected.Count,
            ByteSize.Format(bytes, CultureInfo.CurrentCulture), _files.Count - selected.Count,
            ByteSize.Format(total - bytes, CultureInfo.CurrentCulture));
        // Copying is possible only when nothing is running and at least one file is selected.
        CopyButton.IsEnabled = _cts == null && selected.Count > 0;
    }

    private async void Copy_Click(object sender, RoutedEventArgs e)
    {
        var t = DalsarioTexts.Instance;
        var scan = _scan;
        if (scan == null) return;
        HideNotice();
        var target = string.IsNullOrWhiteSpace(TargetBox.Text) ? "" : Normalize(TargetBox.Text);
        // The target must be non-blank and fully qualified as typed. Relative input is refused
        // even though Normalize would resolve it.
        if (target.Length == 0 || !Path.IsPathFullyQualified(TargetBox.Text.Trim()))
        {
            ShowNotice("Dalsario.Hinweis.Fehler", "Dalsario.Symbol.Fehler", t["Umzug.ZielFehltTitel"], t["Umzug.ZielFehlt"]);
            return;
        }
        // Copying into the source tree is refused.
        if (TransferScanner.IsInside(target, scan.Root))
        {
            ShowNotice("Dalsario.Hinweis.Fehler", "Dalsario.Symbol.Fehler", t["Umzug.ZielInQuelleTitel"], t["Umzug.ZielInQuelle"]);
            return;
        }
        var chosen = _files.Where(f => f.IsSelected).Select(f => f.Entry).ToList();
        var need = chosen.Sum(x => x.Length);
        try
        {
            // Needing 3 GB with 2 GB free stops the copy with a notice. When the drive root can't
            // be queried, the exceptions below skip the check and the copy goes ahead.
            var free = new DriveInfo(Path.GetPathRoot(target)!).AvailableFreeSpace;
            if (free < need)
            {
                ShowNotice("Dalsario.Hinweis.Fehler", "Dalsario.Symbol.Fehler", t["Umzug.PlatzTitel"],
                    t.Format("Umzug.Platz", ByteSize.Format(need, CultureInfo.CurrentCulture), ByteSize.Format(free, CultureInfo.CurrentCulture)));
                return;
            }
        }
        catch (Exception x) when (x is IOException or ArgumentException or UnauthorizedAccessException) { }

        // Die Ablage nicht neben dem Kopieren lesen; der Lauf arbeitet auf der eigenen Kopie.
        _previewCts?.Cancel();
        // Cancels any preview so media is not read during the copy, and clones the rules so later
        // edits don't change the copy or its report.
        var placement = _placement.Clone();
        using var cts = Begin();
        CopyBar.Visibility = Visibility.Visible;
        var clock = System.Diagnostics.Stopwatch.StartNew();
        var progress = new Progress<TransferProgress>(p =>
        {
            var ratio = p.TotalBytes > 0 ? (double)p.Bytes / p.TotalBytes : 0;
            CopyBar.Value = ratio;
            // Keine Geschwindigkeit in der ersten Sekunde.
            var speed = clock.Elapsed.TotalSeconds > 1 ? p.Bytes / clock.Elapsed.TotalSeconds : 0.0;
            SetStatus(t.Format(p.Phase == TransferPhase.Verifying ? "Umzug.Prueft" : "Umzug.Kopiert",
                    p.Files, p.TotalFiles, ByteSize.Format(p.Bytes, CultureInfo.CurrentCulture),
                    ByteSize.Format(p.TotalBytes, CultureInfo.CurrentCulture),
                    ByteSize.Format((long)speed, CultureInfo.CurrentCulture), p.Current), ratio);
        });
        // Stays null when the copy is cancelled, and the method then returns after the finally
        // block.
        IReadOnlyList<CopyResult>? results = null;
        try
        {
            results = await Task.Run(() =>
                TransferCopier.CopyAsync(scan, chosen, target, progress, cts.Token, placement), cts.Token);
        }
        catch (OperationCanceledException)
        {
            ShowNotice("Dalsario.Hinweis", "Dalsario.Symbol.Hinweis", t["Umzug.AbgebrochenTitel"], t["Umzug.Abgebrochen"]);
            SetStatus(t["Rettung.Abgebrochen"], null);
        }
        finally
        {
            End();
            CopyBar.Visibility = Visibility.Collapsed;
        }
        if (results == null) return;
        // Files that were not selected are passed to the report as skipped.
        var skipped = _files.Where(f => !f.IsSelected).Select(f => f.Entry).ToList();
        string report;
        try
        {
            // Writes the report and returns its path, which the notice shows and the button opens.
            // Each rule is labelled by its mode, and by the folder-name text with underscores
            // removed when the mode is not Keep and names are kept.
            report = TransferCopier.WriteReport(scan, target, results, skipped,
                r => t["Umzug.Grund." + r], DateTime.Now,
                placement, p => t["Umzug.Ablage." + p.Mode] + (p.Mode != PlacementMode.Keep && p.KeepFolderNames ? ", " + t["Umzug.AblageNamen"].Replace("_", "") : ""));
        }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException)
        {
            ShowNotice("Dalsario.Hinweis.Fehler", "Dalsario.Symbol.Fehler", t["Umzug.TeilweiseTitel"], x.Message);
            return;
        }
        // Renamed counts as copied.
        var copied = results.Count(r => r.Outcome is CopyOutcome.Copied or CopyOutcome.Renamed);
        // Eine schon vorhandene Kopie ist derselbe Bestand wie eine neue.
        var already = results.Count(r => r.Outcome == CopyOutcome.AlreadyThere)
            + skipped.Count(x => x.Reason == TransferReason.AlreadyAtTarget);
        var failed = results.Count(r => r.Outcome == CopyOutcome.Failed);
        Action open = () =>
        {
            // Opens the report through the shell with its default program and disposes the
            // returned process object.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(report) { UseShellExecute = true })?.Dispose();
        };
        if (failed == 0)
            ShowNotice("Dalsario.Hinweis.Erfolg", "Dalsario.Symbol.Erfolg", t["Umzug.FertigTitel"],
                t.Format("Umzug.Fertig", copied, already, Path.GetFileName(report)), t["Umzug.BerichtOeffnen"], open);
        else
            ShowNotice("Dalsario.Hinweis.Warnung", "Dalsario.Symbol.Warnung", t["Umzug.TeilweiseTitel"],
                t.Format("Umzug.Teilweise", copied, failed, Path.GetFileName(report)), t["Umzug.BerichtOeffnen"], open);
        // The status shows copied plus already-there files, the selected size and the elapsed
        // time, for example "0:05:07".
        SetStatus(t.Format("Umzug.FertigStatus", copied + already,
            ByteSize.Format(chosen.Sum(x => x.Length), CultureInfo.CurrentCulture),
            clock.Elapsed.ToString(@"h\:mm\:ss", CultureInfo.InvariantCulture)), null);
    }

    #endregion

    #region Bedienung

    /// <summary>
    /// Callers own the returned source through a using. The boxes become read-only so the paths
    /// can't change during a run.
    /// </summary>
    private CancellationTokenSource Begin()
    {
        _cts = new();
        ScanButton.IsEnabled = false;
        CopyButton.IsEnabled = false;
        CancelButton.Visibility = Visibility.Visible;
        SourceBox.IsReadOnly = TargetBox.IsReadOnly = true;
        return _cts;
    }

    private void End()
    {
        _cts = null;
        ScanButton.IsEnabled = true;
        CancelButton.Visibility = Visibility.Collapsed;
        SourceBox.IsReadOnly = TargetBox.IsReadOnly = false;
        // Recomputes the copy button, which Begin turned off.
        RefreshNow();
        // Deferred so that the close request that was vetoed earlier runs after this method
        // returns.
        if (_closeWhenDone) Dispatcher.BeginInvoke(Close);
    }

    /// <summary>
    /// Does nothing when no scan or copy is running.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) => _cts?.Cancel();

    private void SetStatus(string text, double? progress)
    {
        StatusText.Text = text;
        // Null hides the bar. A negative value makes it indeterminate, and 0.25 sets the value to
        // 0.25.
        StatusProgress.Visibility = progress == null ? Visibility.Collapsed : Visibility.Visible;
        StatusProgress.IsIndeterminate = progress is < 0;
        StatusProgress.Value = progress is >= 0 ? progress.Value : 0;
    }

    private void ShowNotice(string style, string symbol, string title, string text,
        string? action = null, Action? onAction = null)
    {
        Notice.Style = (Style)FindResource(style);
        NoticeSymbol.Text = (string)FindResource(symbol);
        NoticeTitle.Text = title;
        NoticeText.Text = text;
        Notice.Visibility = Visibility.Visible;
        // Each notice replaces the previous callback, so an old button action can't fire under a
        // new notice.
        _noticeAction = onAction;
        NoticeButton.Content = action;
        NoticeButton.Visibility = action == null ? Visibility.Collapsed : Visibility.Visible;
    }

    private void HideNotice() => Notice.Visibility = Visibility.Collapsed;
    private void NoticeButton_Click(object sender, RoutedEventArgs e) => _noticeAction?.Invoke();

    /// <summary>Ein abschließender Schrägstrich würde bei „Laufwerkswurzel" zum Vergleichsfehler.</summary>
    private static bool SamePath(string a, string? b)
    {
        // Normalize turns null into "", so a blank box matches a scan that had no target.
        return string.Equals(Normalize(a), Normalize(b), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Empty or whitespace gives "". Relative input is resolved against the current directory, and
    /// a trailing backslash is removed except at a root, so "D:\Neu\" becomes "D:\Neu".
    /// </summary>
    private static string Normalize(string? path)
        => string.IsNullOrWhiteSpace(path) ? "" : Path.TrimEndingDirectorySeparator(Path.GetFullPath(path.Trim()));

    #endregion
}
