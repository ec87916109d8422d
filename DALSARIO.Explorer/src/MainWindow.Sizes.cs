using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Dalsario.Design;
using DALSARIO.Explorer.Core.FileSystem;
using DALSARIO.Explorer.Core.Sizes;
using DALSARIO.Explorer.Core.Storage;
namespace DALSARIO.Explorer;
// Ordner-Groessen im Register "Groessen": zuerst der Cache, sonst Worker mit Fortschritt.
public partial class MainWindow
{
    /// <summary>
    /// Keys come from CacheKey and compare case-insensitively, so two spellings of the same folder
    /// share one entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, FolderSize> _sizeCache = new(StringComparer.OrdinalIgnoreCase);
    // A second StartSizes over FolderSizer, SizeProgress, ApplyFolderSizesAsync and ShowSizesPartial,
    // which exist nowhere; the one in MainWindow.RemoteFiles.cs runs FolderSizeCalculator.
#if false
    private void StartSizes(string path, bool force)
    {
        // With force the cache is skipped entirely; Recalculate passes true after it has already
        // invalidated the path.
        if (!force && TryBuildFromCache(path) is { } cached)
        {
            ShowSizes(cached);
            return;
        }
        // The previous run is cancelled and forgotten before the new token exists, so its late
        // progress reports fail the check in the callback below.
        CancelSizes();
        DalsarioTexts t = DalsarioTexts.Instance;
        SizesBusy.Visibility = Visibility.Visible;
        Sizes.Visibility = Visibility.Collapsed;
        SizesIncomplete.Visibility = Visibility.Collapsed;
        Sizes.ItemsSource = null;
        SizesTotal.Text = "";
        SizesDetail.Text = "";
        var cts = new CancellationTokenSource();
        _sizeCts = cts;
        SetStatus(t["Sizes.Laeuft"], true);
        var progress = new Progress<SizeProgress>(p =>
        {
            // Reports from a superseded or cancelled run are dropped, because _sizeCts no longer
            // points at their token.
            if (_sizeCts != cts)
                return;
            // The first report swaps the busy indicator for the list, which from then on fills
            // with partial results.
            SizesBusy.Visibility = Visibility.Collapsed;
            Sizes.Visibility = Visibility.Visible;
            SetStatus(t.Format("Sizes.Status", p.Ordner, p.Bytes, p.Skipped), true);
            if (p.Partial is { } partial)
                ShowSizesPartial(partial);
        });
        // The token also goes to Task.Run, so a run cancelled before it starts never calls the
        // sizer.
        Task<FolderSize?> worker = Task.Run(() => FolderSizer.Calculate(path, cts.Token, progress), cts.Token);
        _ = ApplyFolderSizesAsync(worker, cts, path);
    }
#endif
    private void CancelSizes()
    {
        if (_sizeCts is { } cts)
        {
            // Cleared before Cancel so that any progress already queued sees a different token and
            // is ignored.
            _sizeCts = null;
            cts.Cancel();
            SetStatus(DalsarioTexts.Instance["Status.Bereit"], false);
        }
        // Runs even when nothing was in progress, so the list is never left hidden behind the busy
        // indicator.
        SizesBusy.Visibility = Visibility.Collapsed;
        Sizes.Visibility = Visibility.Visible;
    }
    // Ein Cache-Eintrag ohne Kinder, der doch Dateien oder Ordner zaehlt, bekommt seine Kinder aus den
    // Eintraegen der Unterordner und der Dateiliste; fehlt ein Unterordner im Cache, wird neu gerechnet.
    private FolderSize? TryBuildFromCache(string path)
    {
        if (!_sizeCache.TryGetValue(CacheKey(path), out FolderSize? hit))
            return null;
        // An entry that already has children, or that counts no files and no folders, needs no
        // rebuilding.
        if (hit.Children.Count > 0 || hit.FileCount + hit.FolderCount == 0)
            return hit;
        var children = new List<FolderSize>();
        // AttributesToSkip is cleared so hidden and system entries are listed as well; unreadable
        // entries are passed over instead of throwing.
        var options = new EnumerationOptions { AttributesToSkip = FileAttributes.None, IgnoreInaccessible = true };
        try
        {
            var dir = new DirectoryInfo(path);
            foreach (DirectoryInfo child in dir.EnumerateDirectories("*", options))
            {
                // Junctions and symbolic links are not followed and add no child row.
                if (child.Attributes.HasFlag(FileAttributes.ReparsePoint))
                    continue;
                // A single subfolder missing from the cache makes the whole entry unusable, and
                // the caller then recalculates.
                if (!_sizeCache.TryGetValue(CacheKey(child.FullName), out FolderSize? childSize))
                    return null;
                children.Add(childSize);
            }
            foreach (FileInfo file in dir.EnumerateFiles("*", options))
                children.Add(new FolderSize(file.Name, file.FullName, false, file.Length, 1, 0, 0, Array.Empty<FolderSize>(), false, 0));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The folder vanished or cannot be read, so a fresh run is needed.
            return null;
        }
        // The rebuilt copy is returned but not written back to the cache; children are ordered
        // largest first.
        return hit with { Children = children.OrderByDescending(c => c.Size).ToList() };
    }
    private void InvalidateSizes(string path)
    {
        string key = CacheKey(path);
        // Drops every key that is a prefix of this one (the enclosing folders, whose totals
        // include it) or that starts with it (the folders below).
        foreach (string k in _sizeCache.Keys.Where(k => key.StartsWith(k, StringComparison.OrdinalIgnoreCase)
                                                        || k.StartsWith(key, StringComparison.OrdinalIgnoreCase)).ToList())
            _sizeCache.TryRemove(k, out _);
        // Clearing this lets opening the tab start a new run for the same folder.
        _sizesShownFor = null;
    }
    private void ShowSizes(FolderSize result)
    {
        DalsarioTexts t = DalsarioTexts.Instance;
        // Opening the tab again compares against this path, so a folder already shown is not
        // recalculated.
        _sizesShownFor = result.FullPath;
        SizesBusy.Visibility = Visibility.Collapsed;
        Sizes.Visibility = Visibility.Visible;
        SizesTotal.Text = t.Format("Groessen.Gesamt", ByteSize.Format(result.Size, CultureInfo.CurrentCulture));
        SizesDetail.Text = t.Format("Groessen.Detail", result.FileCount, result.FolderCount);
        Sizes.ItemsSource = result.Children.Select(c => new SizeRow(c, result.Size)).ToList();
        SizesIncomplete.Visibility = result.IsComplete ? Visibility.Collapsed : Visibility.Visible;
        SizesIncompleteText.Text = t.Format("Groessen.Unvollstaendig", result.SkippedCount);
        HintEmptyFolders(result);
        // The file list may now show sizes for its subfolders as well.
        ApplyCachedFolderSizes();
    }
    // Die Ordner-Zeilen der Liste bekommen ihre Groesse aus dem Cache; wird nach Groesse sortiert,
    // wird die Ansicht neu sortiert.
    private void ApplyCachedFolderSizes()
    {
        foreach (FileRow row in _rows.Where(r => r.Entry.IsDirectory))
        {
            if (_sizeCache.TryGetValue(CacheKey(row.Entry.FullPath), out FolderSize? size))
                row.SetFolderSize(size.Size, !size.IsComplete);
        }
        // Changed sizes do not move rows by themselves, so a size-sorted view has to be refreshed.
        if (_sortColumn == FileEntryColumn.Size)
            _filesView.Refresh();
    }
    // Oeffnet sich das Register "Groessen" eines noch unberechneten Ordners, beginnt die Rechnung
    // ohne Aktion des Nutzers, sofern keine laeuft.
    private void FolderTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged bubbles up from nested selectors such as the tables inside the tabs;
        // only changes of the tab control itself count.
        if (!ReferenceEquals(e.OriginalSource, FolderTabs) || _location.Kind != NavigationKind.Folder)
            return;
        // Runs only when the tab shows a different folder and no other run is active.
        if (ReferenceEquals(FolderTabs.SelectedItem, SizesTab) && !SamePath(_sizesShownFor, _location.Path) && _sizeCts is null)
            StartSizes(_location.Path, force: false);
    }
    private void Recalculate_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        InvalidateSizes(_location.Path);
        FolderTabs.SelectedItem = SizesTab;
        StartSizes(_location.Path, force: true);
    }
    private void Sizes_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // A double-click on the header or on empty space is ignored.
        if (e.ChangedButton == MouseButton.Left && FindAncestor<DataGridRow>(e.OriginalSource as DependencyObject) is not null)
            OpenSizeRow();
    }
    private void Sizes_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            OpenSizeRow();
            // Marked handled so the table does not also move the selection on Enter.
            e.Handled = true;
        }
    }
    private void OpenSizeRow()
    {
        if (Sizes.SelectedItem is not SizeRow row)
            return;
        if (row.Size.IsDirectory)
        {
            Navigate(new Location(NavigationKind.Folder, row.Size.FullPath), addToHistory: true);
            Sizes.Focus();
            return;
        }
        FolderTabs.SelectedItem = FilesTab;
        // A file row switches to the file list of the current folder and selects that file by
        // name.
        ShowFolder(_location.Path, row.Name, keepSelection: false, recalculate: false);
        FocusList();
    }
}
