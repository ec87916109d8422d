using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using DALSARIO.Explorer.Core.Duplicates;
using DALSARIO.Explorer.Core.FileSystem;
using DALSARIO.Explorer.Hex;
using DALSARIO.Explorer.Shell;

namespace DALSARIO.Explorer;

public partial class MainWindow : Window
{
    /// <summary>
    /// Shows the result of a deletion of duplicates.
    /// Anything that was not deleted stays marked in the list, so it cannot be missed by accident.
    /// </summary>
    private void AfterDuplicatesDeleted(
        IReadOnlyList<string> deleted,
        long freed,
        IReadOnlyList<DeleteFailure> failures,
        bool permanently)
    {
        var t = Dalsario.Design.DalsarioTexts.Instance;

        // Paths are compared ignoring case, as everywhere in this window.
        var gone = deleted.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A file that was already gone counts as deleted — it is out of the list either way.
        gone.UnionWith(failures.Where(f => f.Reason == DeleteFailureReason.Missing).Select(f => f.Path));

        // Only real failures remain. Missing is neither reported nor kept marked.
        var failed = failures.Where(f => f.Reason != DeleteFailureReason.Missing).ToList();
        var stuck = failed.Select(f => f.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Remove the deleted ones from the list; groups that are down to one copy
        // disappear, the rest stay with their group and heading built from the files left.
        _duplicateRows = _duplicateRows.Where(r => !gone.Contains(r.File.Path))
            .GroupBy(r => r.Group).Where(g => g.Count() > 1)
            .Select(g => (Group: g.Key with { Files = [.. g.Select(r => r.File)] }, Rows: g))
            .SelectMany(g => g.Rows.Select((r, i) => new DuplicateRow(g.Group, r.File, Header(g.Group), i == 0, r.Root)
            {
                IsMarked = stuck.Contains(r.File.Path)   // stays marked if it could not be deleted
            })).ToList();
        // The rows are rebuilt above, so the handler must be attached to each new row.
        foreach (var row in _duplicateRows)
        {
            // Recolor as soon as the checkmark is placed.
            row.PropertyChanged += (_, _) => ShowDuplicateTexts();
        }

        ShowDuplicateRows();
        ShowDuplicateTexts();
        foreach (var root in _duplicateRoots)
        {
            // Each scanned root's sizes changed through the deletion.
            InvalidateSizes(root);
        }
        // Marks in the file listing are updated after the duplicate list, so they match the
        // remaining rows.
        ApplyDuplicateMarks();

        var body = deleted.Count == 0
            ? ""
            : t.Format("Duplikate.Geloescht", deleted.Count, ByteSize.Format(freed, CultureInfo.CurrentCulture));

        if (failed.Count > 0)
        {
            // The broken ones stay marked and in the list; one sentence per cause is enough,
            // e.g. "4 skipped because they are in use" – not four identical messages.
            var causes = failed.GroupBy(p => p.Reason).Select(g =>
                t.Format("Duplikate.Grund." + g.Key, g.Count()));
            // At most three example paths are listed, whatever the number of failures.
            var examples = failed.Take(3).Select(p =>
                $"• {p.Path}" + (p.Message is { Length: > 0 } m ? $" – {m.Trim()}" : ""));
            // The space is only added when a deletion sentence precedes.
            body += (body.Length > 0 ? " " : "")
                + t.Format("Duplikate.NichtGeloescht", failed.Count, string.Join(", ", causes))
                + "\n" + string.Join("\n", examples);
        }

        // If every failure was Missing and nothing was deleted, the list is updated but no notice
        // appears.
        if (deleted.Count == 0 && failed.Count == 0)
        {
            return;
        }

        var title = deleted.Count == 0
            ? t["Duplikate.NichtsGeloeschtTitel"]
            : permanently ? t["Duplikate.EndgueltigGeloeschtTitel"] : t["Duplikate.GeloeschtTitel"];
        // A single failure turns the notice into a warning, even with deletions.
        ShowNotice(failed.Count == 0 ? NoticeKind.Success : NoticeKind.Warning, title, body);
    }

    private void Duplicates_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // The folder may have vanished since the scan; then the double click does nothing.
        if (Duplicates.SelectedItem is DuplicateRow row && Directory.Exists(row.Folder))
        {
            // Opens the folder holding the copy and selects it there.
            Navigate(new Location(NavigationKind.Folder, row.Folder), selectName: row.Name);
        }
    }

    private void InitializeFiles()
    {
        _filesView = (ListCollectionView)CollectionViewSource.GetDefaultView(_rows);
        _filesView.CustomSort = new FileRowComparer(_sortColumn, _sortDescending);
        _filesView.Filter = MatchesSearch;
        Files.ItemsSource = _filesView;
        NameColumn.SortDirection = ListSortDirection.Ascending;

        _watchTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(500)   // collect bursts of file system events
        };
        _watchTimer.Tick += (_, _) =>
        {
            // Stopping first makes the tick run once per burst. A refresh skipped during renaming
            // is not retried; only the next event brings one.
            _watchTimer.Stop();
            if (_location.Kind == NavigationKind.Folder && !_isEditing)
            {
                // recalculate is false so a watcher refresh does not restart the folder size
                // calculation.
                ShowFolder(_location.Path!, null, keepSelection: true, recalculate: false);
            }
        };
    }

    /// <summary>
    /// Shows an explanation instead of an incomplete listing when the folder cannot be read.
    /// A UAC prompt is never raised without the user asking for it.
    /// </summary>
    private void FilesNotReadable(string file)
    {
        var t = Dalsario.Design.DalsarioTexts.Instance;
        // GetDirectoryName returns null for a drive root; the path itself is used then.
        var folder = Path.GetDirectoryName(file) ?? file;
        // A report for a folder no longer shown is dropped.
        if (!SamePath(_shownFolder, folder))
        {
            return;
        }
        // Already elevated: a restart would not help, so no action is offered.
        if (Elevation.IsElevated)
        {
            ShowNotice(NoticeKind.Warning, t["Ordner.KeinZugriffTitel"], t["Ordner.KeinZugriffAuchAdmin"]);
            return;
        }
        ShowNotice(NoticeKind.Warning, t["Ordner.KeinZugriffTitel"], t["Ordner.KeinZugriffDateien"],
            actionText: t["Ordner.AlsAdmin"], action: () => OpenElevated(folder));
    }

    /// <summary>Starts DALSARIO Explorer again as administrator, positioned on this folder.</summary>
    private void OpenElevated(string path)
    {
        var t = Dalsario.Design.DalsarioTexts.Instance;
        // The argument is the folder in quotes; a trailing backslash is doubled, because
        // otherwise it would escape the closing quote.
        var arg = "\"" + (path.EndsWith('\\') ? path + "\\" : path) + "\"";
        // Only a cancelled UAC prompt (Win32 error 1223) is caught. Any other start failure
        // propagates.
        try
        {
            // The runas verb only works with UseShellExecute. The new process starts from this
            // same executable.
            var start = new ProcessStartInfo(Environment.ProcessPath!, arg) { UseShellExecute = true, Verb = "runas" };
            // The new instance is not tracked. Only the process handle is released.
            Process.Start(start)?.Dispose();
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            ShowNotice(NoticeKind.Info, t["Speicher.AbgebrochenTitel"], t["Ordner.AdminAbgelehnt"]);
        }
    }

    /// <summary>
    /// Shows the content of an actual folder. <paramref name="recalculate"/> says whether folder sizes
    /// are recalculated right away.
    /// </summary>
    private bool ShowFolder(string path, string? selectName, bool keepSelection, bool recalculate = true)
    {
        var t = Dalsario.Design.DalsarioTexts.Instance;
        IReadOnlyList<FileEntry> entries;
        try
        {
            // The folder is read before any state changes, so a failed read leaves the previous
            // listing, search and watcher as they were.
            entries = DirectoryReader.Read(path, _settings.ShowHidden);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            // No access or now a file: no crash, the user decides what happens next.
            if (ex is UnauthorizedAccessException && !Elevation.IsElevated)
            {
                // Only a non-elevated process gets the offer to restart as administrator.
                ShowNotice(NoticeKind.Error, t.Format("Ordner.NichtLesbar", path), t["Ordner.KeinRechtAdmin"],
                    actionText: t["Ordner.AlsAdmin"], action: () => OpenElevated(path));
                return false;
            }
            // For an IOException the system message is shown, as no fixed text covers it.
            var reason = ex is UnauthorizedAccessException ? t["Ordner.KeinRecht"] : t.Format("Ordner.Fehler", ex.Message);
            ShowNotice(NoticeKind.Error, t.Format("Ordner.NichtLesbar", path), reason);
            return false;
        }

        // What was selected is remembered when the selection is kept (F5, file watcher).
        var selected = keepSelection
            ? ActiveSelectedItems.Cast<FileRow>().Select(r => r.Name).ToHashSet(StringComparer.OrdinalIgnoreCase)
            : [];
        // The requested name is selected in addition to any kept selection.
        if (selectName is not null)
        {
            selected.Add(selectName);
        }

        // The same folder again (from F5 or the file watcher) keeps the point of view;
        // entering another folder starts fresh.
        var sameFolder = SamePath(_shownFolder, path);
        // A new folder drops the search text and any running size calculation.
        if (!sameFolder)
        {
            SearchBox.Text = "";
            CancelSizes();
            _sizesShownFor = null;
        }
        // Set only after a successful read, so FilesNotReadable and Watch compare against the
        // folder actually listed.
        _shownFolder = path;

        ShowView(NavigationKind.Folder);

        // Thumbnails are only reused within the same folder, keyed by full path.
        var oldThumbnails = sameFolder
            ? _rows.Where(r => r.HasThumbnail).ToDictionary(r => r.Entry.FullPath, StringComparer.OrdinalIgnoreCase)
            : [];

        // The selected names and old thumbnails are captured above because clearing the rows drops
        // both.
        _rows.Clear();
        foreach (var entry in entries)
        {
            var row = new FileRow(entry);
            // A thumbnail already made is reused, but only if the file was not changed since.
            if (oldThumbnails.TryGetValue(entry.FullPath, out var old) && old.Entry.ModifiedAt == entry.ModifiedAt)
            {
                // A reused thumbnail requires an identical ModifiedAt. Any change to the file
                // makes a new one.
                row.Thumbnail = old.Thumbnail;
            }
            _rows.Add(row);
        }

        // The rows are new objects, so cached sizes and duplicate marks must be put on them again.
        ApplyCachedFolderSizes();
        ApplyDuplicateMarks();

        // Keep the cursor in its place, or put it on what was asked for.
        var toSelect = _rows.Where(r => selected.Contains(r.Name)).ToList();
        // The first matching row gets the cursor; an empty list clears the selection.
        SelectRows(toSelect, toSelect.FirstOrDefault());
        // A refresh of the same folder keeps the scroll position. Only entering a folder with
        // nothing to select scrolls to the top.
        if (toSelect.Count == 0 && !sameFolder)
        {
            ScrollToTop();
        }

        QueueThumbnails();
        UpdateEmptyState();
        UpdateCount();
        // The header's folder and file count follows each listing, as the status count does.
        Intro.Text = FolderIntro();
        SchedulePreview();
        // Watching starts after the listing, so events caused by the read itself do not matter.
        Watch(path);
        if (recalculate)
        {
            // The sizes are computed when they are wanted anyway or their tab is open.
            if (_settings.ShowFolderSizes || FolderTabs.SelectedItem == SizesTab)
            {
                StartSizes(path, force: false);
            }
        }
        return true;
    }

    /// <summary>
    /// The introduction for a folder: how many folders and files it holds.
    /// </summary>
    private string FolderIntro()
    {
        var folders = _rows.Count(r => r.Entry.IsDirectory);
        var files = _rows.Count - folders;
        return Dalsario.Design.DalsarioTexts.Instance.Format("Ordner.Einleitung", folders, files);
    }

    private void UpdateEmptyState()
    {
        var t = Dalsario.Design.DalsarioTexts.Instance;
        // This counts the rows left after the search filter, not all rows.
        var shown = _filesView!.Count;
        FilesEmpty.Visibility = shown == 0 ? Visibility.Visible : Visibility.Collapsed;

        // No rows at all means an empty folder; rows that are all filtered out mean no search
        // hits.
        if (_rows.Count == 0)
        {
            FilesEmptyTitle.Text = t["Ordner.Leer"];
            FilesEmptyText.Text = _settings.ShowHidden ? t["Ordner.LeerHinweis"] : t["Ordner.LeerVersteckt"];
        }
        else
        {
            FilesEmptyTitle.Text = t.Format("Suchen.KeineTreffer", SearchBox.Text.Trim());
            FilesEmptyText.Text = t["Suchen.KeineTrefferHinweis"];
        }
    }

    private void UpdateCount()
    {
        // Also covers calls before InitializeFiles has created the view.
        if (_location.Kind != NavigationKind.Folder || _filesView is null)
        {
            CountText.Text = "";
            return;
        }

        var t = Dalsario.Design.DalsarioTexts.Instance;
        var selected = ActiveSelectedItems.Cast<FileRow>().ToList();
        if (selected.Count == 0)
        {
            CountText.Text = t.Format("Status.Elemente", _filesView.Count);
            return;
        }
        // Folders have no size of their own here; only the selected files count towards the bytes.
        var size = selected.Where(r => !r.Entry.IsDirectory).Sum(r => r.Entry.Size ?? 0);
        // When the size is 0, e.g. only folders or empty files are selected, the text without
        // bytes is used.
        CountText.Text = size > 0
            ? t.Format("Status.AusgewaehltGroesse", selected.Count, _filesView.Count,
                ByteSize.Format(size, CultureInfo.CurrentCulture))
            : t.Format("Status.Ausgewaehlt", selected.Count, _filesView.Count);
    }

    private void Files_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateCount();
        SchedulePreview();
    }

    private void Watch(string path)
    {
        // The same folder again (from F5) keeps the watcher; a new one is only wired up when
        // the folder is really left.
        if (_watcher is not null && SamePath(_watcher.Path, path))
        {
            return;
        }

        // StopWatching also stops the timer, so a refresh still pending for the old folder is
        // dropped.
        StopWatching();
        try
        {
            // Only the folder itself is watched, not its subfolders.
            _watcher = new FileSystemWatcher(path)
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName
                             | NotifyFilters.Size | NotifyFilters.LastWrite,
                IncludeSubdirectories = false
            };
            // FileSystemWatcher raises its events off the UI thread, so the timer is restarted
            // through the dispatcher. Each event restarts the 500 ms wait, so events at 0, 200 and
            // 400 ms give a single refresh at about 900 ms.
            FileSystemEventHandler changed = (_, _) => Dispatcher.BeginInvoke(() =>
            {
                _watchTimer!.Stop();
                _watchTimer.Start();
            });
            _watcher.Created += changed;
            _watcher.Deleted += changed;
            _watcher.Changed += changed;
            // Renamed has a different handler signature, so it is wrapped.
            _watcher.Renamed += (s, e) => changed(s, e);
            _watcher.EnableRaisingEvents = true;
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or PlatformNotSupportedException)
        {
            // If setup fails after the watcher was assigned, it is disposed here. The folder stays
            // shown, but without automatic refresh.
            StopWatching();
        }
    }

    private void StopWatching()
    {
        _watcher?.Dispose();
        _watcher = null;
        _watchTimer?.Stop();
    }

    private void Files_Sorting(object sender, DataGridSortingEventArgs e)
    {
        // Own sorting: DataGrid would overwrite our comparer with its own.
        e.Handled = true;

        // Any column not listed sorts by name.
        var newColumn = e.Column.SortMemberPath switch
        {
            "Entry.ModifiedAt" => FileEntryColumn.ModifiedAt,
            "TypeName" => FileEntryColumn.Type,
            "Entry.Size" => FileEntryColumn.Size,
            _ => FileEntryColumn.Name
        };
        // A column not yet sorted ascending becomes ascending; a second click makes it descending.
        var direction = e.Column.SortDirection is ListSortDirection.Ascending
            ? ListSortDirection.Descending : ListSortDirection.Ascending;

        // Only the clicked column shows a sort arrow.
        foreach (var column in Files.Columns)
        {
            column.SortDirection = null;
        }
        e.Column.SortDirection = direction;

        _sortColumn = newColumn;
        _sortDescending = direction == ListSortDirection.Descending;
        _filesView!.CustomSort = new FileRowComparer(_sortColumn, _sortDescending);
    }

    private bool MatchesSearch(object item)
    {
        var query = SearchBox.Text.Trim();
        // A query of only spaces counts as no search.
        return query.Length == 0
            || ((FileRow)item).Name.Contains(query, StringComparison.CurrentCultureIgnoreCase);
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_filesView is null)
        {
            return; // the control is created before InitializeFiles() runs
        }
        _filesView.Refresh();
        UpdateEmptyState();
        UpdateCount();
    }

    /// <summary>
    /// Escape clears the search and puts the focus back into the list; Enter and the down arrow
    /// move the focus out of the box onto the first row.
    /// </summary>
    private void SearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            SearchBox.Text = "";
            FocusList();
            e.Handled = true;
        }
        else if (e.Key is Key.Enter or Key.Down)
        {
            FocusFirstRow();
            e.Handled = true;
        }
    }

    private void FocusSearch_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        // Wherever the focus currently is: the search box, the listing.
        FolderTabs.SelectedItem = FilesTab;
        SearchBox.Focus();
        SearchBox.SelectAll();
    }

    private void FocusFirstRow()
    {
        if (_filesView!.Count == 0)
        {
            return;
        }
        // The first row in view order, i.e. after sorting and filtering.
        var first = ((FileRow)_filesView.GetItemAt(0));
        SelectRows([first], first);
        FocusList();
    }

    private void Files_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (_isEditing)
        {
            return; // while renaming, Enter and the keys belong to the edit box
        }

        var modifiers = Keyboard.Modifiers;
        switch (e.Key)
        {
            // Enter with a modifier is left to other handlers.
            case Key.Enter when modifiers == ModifierKeys.None:
                OpenSelection();
                e.Handled = true;
                break;
            case Key.Delete:
                // Any combination holding Shift deletes permanently; other modifiers still use the
                // recycle bin.
                DeleteSelection(permanently: modifiers.HasFlag(ModifierKeys.Shift));
                e.Handled = true;
                break;
            case Key.C when modifiers == ModifierKeys.Control:
                CopySelection(cut: false);
                e.Handled = true;
                break;
            case Key.X when modifiers == ModifierKeys.Control:
                CopySelection(cut: true);
                e.Handled = true;
                break;
            case Key.V when modifiers == ModifierKeys.Control:
                PasteIntoFolder();
                e.Handled = true;
                break;
        }
    }

    private void Files_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Only a double click on a row opens it; the empty space below the rows does nothing.
        if (e.OriginalSource is not DependencyObject source)
        {
            return;
        }
        if (e.ChangedButton == MouseButton.Left
            && (FindAncestor<DataGridRow>(source) is not null || FindAncestor<ListBoxItem>(source) is not null))
        {
            OpenSelection();
        }
    }

    private List<FileRow> SelectedRows() => ActiveSelectedItems.Cast<FileRow>().ToList();

    private List<string> SelectedPaths() => SelectedRows().Select(r => r.Entry.FullPath).ToList();

    private void OpenSelection()
    {
        var rows = SelectedRows();
        // Only a single selected folder is entered; in a mixed selection the folders are skipped
        // and only the files open.
        if (rows.Count == 1 && rows[0].Entry.IsDirectory)
        {
            Navigate(new Location(NavigationKind.Folder, rows[0].Entry.FullPath));
            return;
        }
        foreach (var row in rows.Where(r => !r.Entry.IsDirectory))
        {
            // Each file is opened on its own, so one failure does not stop the rest.
            try
            {
                ShellOperations.Open(row.Entry.FullPath);
            }
            catch (Win32Exception ex)
            {
                ShowNotice(NoticeKind.Error, Dalsario.Design.DalsarioTexts.Instance.Format("Datei.NichtGeoeffnet", row.Name), ex.Message);
            }
        }
    }

    // ---- command handlers --------------------------------------------------

    private void InFolder_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        => e.CanExecute = _location.Kind == NavigationKind.Folder;

    private void HasSelection_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        => e.CanExecute = _location.Kind == NavigationKind.Folder && ActiveSelectedItems.Count > 0;

    private void HasSingleSelection_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        => e.CanExecute = _location.Kind == NavigationKind.Folder && ActiveSelectedItems.Count == 1;

    private void Paste_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        => e.CanExecute = _location.Kind == NavigationKind.Folder && SafeCanPaste();

    private static bool SafeCanPaste()
    {
        try
        {
            return ShellOperations.CanPaste();
        }
        catch (COMException)
        {
            return false; // a clipboard someone else has locked – not worth an error here
        }
    }

    private void Open_Executed(object sender, ExecutedRoutedEventArgs e) => OpenSelection();

    private void OpenMail_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        => e.CanExecute = _location.Kind == NavigationKind.Folder
            && ActiveSelectedItems.Count == 1
            && ActiveSelectedItems[0] is FileRow { Entry.IsDirectory: false } row
            && Path.GetExtension(row.Entry.FullPath).ToLowerInvariant() is ".pst" or ".ost";

    private void OpenMail_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        // Relies on OpenMail_CanExecute having allowed exactly one selected file.
        var row = (FileRow)ActiveSelectedItems[0]!;
        new Mail.MailWindow(row.Entry.FullPath).Show();
    }

    private void OpenHex_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        => e.CanExecute = _location.Kind == NavigationKind.Folder
            && ActiveSelectedItems.Count == 1
            && ActiveSelectedItems[0] is FileRow { Entry.IsDirectory: false };

    private void OpenHex_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        // A file that is no longer there or cannot be read gets a message instead of an editor.
        var row = (FileRow)ActiveSelectedItems[0]!;
        try
        {
            HexLauncher.OpenFile(row.Entry.FullPath, this);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ShowNotice(NoticeKind.Error, Dalsario.Design.DalsarioTexts.Instance.Format("Datei.NichtGeoeffnet", row.Name), ex.Message);
        }
    }

    private void Cut_Executed(object sender, ExecutedRoutedEventArgs e) => CopySelection(cut: true);

    private void Copy_Executed(object sender, ExecutedRoutedEventArgs e) => CopySelection(cut: false);

    private void Paste_Executed(object sender, ExecutedRoutedEventArgs e) => PasteIntoFolder();

    private void Delete_Executed(object sender, ExecutedRoutedEventArgs e) => DeleteSelection(permanently: false);

    private void DeletePermanently_Executed(object sender, ExecutedRoutedEventArgs e) => DeleteSelection(permanently: true);

    private void SelectAll_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        FolderTabs.SelectedItem = FilesTab;
        // Select all acts on whichever view is currently shown.
        if (IsThumbnailView)
        {
            Thumbnails.SelectAll();
        }
        else
        {
            Files.SelectAll();
        }
        FocusList();
    }
}
