/*
 * Part of the main window that gates file-changing actions behind a persisted "allow changes"
 * setting, offers to remove empty folders, hides the encrypt and decrypt menu entries, and drives
 * duplicate-file scanning. Every changing action first calls ChangesAllowed, which either passes
 * or shows a notice whose button leads to SetChangesAllowed and its confirmation dialog. Duplicate
 * results flow through SetDuplicateIndex into a path-keyed index, which ApplyDuplicateMarks turns
 * into tooltip hints on the listed file rows. Scans are started from the menu, the whole-PC button
 * or the start button, which all set _duplicateRoots before FindDuplicatesAsync runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using DALSARIO.Explorer.Core.Cleanup;
using DALSARIO.Explorer.Core.Duplicates;
using DALSARIO.Explorer.Core.Remote;
using DALSARIO.Explorer.Core.Sizes;
using DALSARIO.Explorer.Core.Storage;
using DALSARIO.Explorer.Images;
using DALSARIO.Explorer.Shell;
using Dalsario.Design;

namespace DALSARIO.Explorer;

public partial class MainWindow : Window
{
    /// <summary>
    /// Non-null while a duplicate scan is running; DuplicatesStart_Click uses this to act as a
    /// cancel button.
    /// </summary>
    private CancellationTokenSource? _duplicateCts;
    private ListCollectionView _filesView;
    private bool _sortDescending;
    private FileSystemWatcher? _watcher;
    private DispatcherTimer? _watchTimer;
    private bool _allowEdit;
    private bool _isEditing;
    private string? _shownFolder;
    private StorageTaskKind _storageKind;
    private PartitionRow? _storageRow;
    private DiskInfo? _storageDisk;
    private long _sizeMin;
    private long _sizeMax;
    /// <summary>
    /// 1024 × 1024 bytes.
    /// </summary>
    private const long MiB = 1048576L;
    private const int PreviewPixels = 900;
    private DispatcherTimer? _previewTimer;
    private int _previewVersion;
    private DispatcherTimer? _dupPreviewTimer;
    private int _dupPreviewVersion;
    private DispatcherTimer? _scanTimer;
    private CancellationTokenSource? _scanCts;
    private DateTimeOffset? _lastScanAt;
    private int _lastNotifiedCount;
    private RemoteConnection? _editing;
    private string? _secretOnce;
    private int _remoteRequest;
    private CancellationTokenSource? _transferCts;
    private RemoteEditKind _remoteEditKind;
    private RemoteEntry? _remoteEditTarget;
    private CancellationTokenSource? _sizeCts;
    private string? _sizesShownFor;
    private ThumbnailQueue? _thumbnails;
    private DispatcherTimer? _scrollTimer;
    /// <summary>
    /// Persisted user settings; AllowChanges and HideKeptDuplicates are written back with Save as
    /// soon as they change.
    /// </summary>
    private readonly UserSettings _settings;
    private readonly string _version;
    private bool _updatingNavigation;
    private const string DriveGlyph = "\uEDA2";
    private Action? _noticeAction;

    /// <summary>
    /// Returns true at once when changes are enabled; otherwise it shows a warning notice whose
    /// action calls SetChangesAllowed(true), which still asks for confirmation, and returns false
    /// so the caller stops.
    /// </summary>
    private bool ChangesAllowed()
    {
        if (_settings.AllowChanges)
            return true;
        Dalsario.Design.DalsarioTexts texts = Dalsario.Design.DalsarioTexts.Instance;
        ShowNotice(NoticeKind.Warning, texts["Aendern.GesperrtTitel"], texts["Aendern.Gesperrt"],
            texts["Aendern.Erlauben"], () => SetChangesAllowed(true));
        return false;
    }

    private void ToggleChanges_Click(object sender, RoutedEventArgs e)
    {
        SetChangesAllowed(!_settings.AllowChanges);
    }

    /// <summary>
    /// Enabling needs a Yes in a dialog that defaults to No, while disabling happens without
    /// asking. On a refusal ShowChangesState still runs, so the menu check mark and button go back
    /// to the stored value.
    /// </summary>
    private void SetChangesAllowed(bool allow)
    {
        Dalsario.Design.DalsarioTexts texts = Dalsario.Design.DalsarioTexts.Instance;
        if (allow && MessageBox.Show(this, texts["Aendern.Frage"], texts["Aendern.FrageTitel"],
                MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            ShowChangesState();
            return;
        }
        _settings.AllowChanges = allow;
        _settings.Save();
        ShowChangesState();
        ShowNotice(allow ? NoticeKind.Warning : NoticeKind.Success,
            texts[allow ? "Aendern.AnTitel" : "Aendern.AusTitel"],
            texts[allow ? "Aendern.An" : "Aendern.Aus"], null, null);
    }

    /// <summary>
    /// Syncs the menu check mark, glyph, label and tooltip with the stored setting.
    /// </summary>
    private void ShowChangesState()
    {
        Dalsario.Design.DalsarioTexts texts = Dalsario.Design.DalsarioTexts.Instance;
        ChangesItem.IsChecked = _settings.AllowChanges;
        ChangesGlyph.Text = _settings.AllowChanges ? "\uE70F" : "\uE72E";
        ChangesText.Text = texts[_settings.AllowChanges ? "Aendern.StatusAn" : "Aendern.StatusAus"];
        ChangesButton.ToolTip = texts[_settings.AllowChanges ? "Aendern.StatusAnHinweis" : "Aendern.StatusAusHinweis"];
    }

    /// <summary>
    /// Shows the hint at most once per folder key: HashSet-style Add returns false for a key
    /// already recorded. It is skipped while another notice is open so that notice is not replaced.
    /// </summary>
    private void HintEmptyFolders(FolderSize result)
    {
        if (result.EmptySubfolderCount == 0 || CleanupRules.IsInsideProtectedRoot(result.FullPath))
            return;
        if (Notice.Visibility == Visibility.Visible || !_emptyHintShown.Add(CacheKey(result.FullPath)))
            return;
        Dalsario.Design.DalsarioTexts texts = Dalsario.Design.DalsarioTexts.Instance;
        ShowNotice(NoticeKind.Info, texts["Leer.HinweisTitel"],
            texts.Format("Leer.Hinweis", result.EmptySubfolderCount),
            texts["Leer.Loeschen"], () => ClearEmptyFoldersAsync([result.FullPath]));
    }

    private void DeleteEmptyFolders_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        if (!ChangesAllowed())
            return;
        List<string> folders = SelectedRows()
            .Where(r => r.Entry.IsDirectory)
            .Select(r => r.Entry.FullPath)
            .ToList();
        // Falls back to the current location when no folder is selected.
        ClearEmptyFoldersAsync(folders.Count > 0 ? folders : [_location.Path]);
    }

    /// <summary>
    /// Collapses every menu item bound to the Encrypt or Decrypt command, at any depth, then tidies
    /// separators at each level. With Open, Sep, Encrypt, Sep, Copy, Encrypt is hidden, the visible
    /// list becomes Open, Sep, Sep, Copy, and the second Sep is collapsed because it follows a
    /// separator. A separator at the start is collapsed because there is no previous item.
    /// </summary>
    private void HideCrypt()
    {
        void Hide(ItemsControl menu)
        {
            foreach (MenuItem item in menu.Items.OfType<MenuItem>())
            {
                if (item.Command == ExplorerCommands.Encrypt || item.Command == ExplorerCommands.Decrypt)
                    item.Visibility = Visibility.Collapsed;
                Hide(item);
            }
            Control? previous = null;
            foreach (Control control in menu.Items.OfType<Control>().Where(c => c.Visibility == Visibility.Visible))
            {
                if (control is Separator && previous is null or Separator)
                    control.Visibility = Visibility.Collapsed;
                else
                    previous = control;
            }
        }

        // Covers both the main menu and the file context menu resource.
        foreach (ItemsControl menu in new ItemsControl[] { MainMenu, (ContextMenu)FindResource("FileMenu") })
            Hide(menu);
    }

    private void Encrypt_CanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
        e.CanExecute = false;
    }

    private void Decrypt_CanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
        e.CanExecute = false;
    }

    private void Encrypt_Executed(object sender, ExecutedRoutedEventArgs e)
    {
    }

    private void Decrypt_Executed(object sender, ExecutedRoutedEventArgs e)
    {
    }

    private void CryptKey_KeyUp(object sender, KeyEventArgs e)
    {
    }

    private void CryptChooseTarget_Click(object sender, RoutedEventArgs e)
    {
    }

    private void CryptCancel_Click(object sender, RoutedEventArgs e)
    {
    }

    private void CryptRun_Click(object sender, RoutedEventArgs e)
    {
        ChangesAllowed();
    }

    /// <summary>
    /// Paths are keyed case-insensitively. If a path appears in more than one group, the group
    /// listed last wins. The new index replaces the old one completely and the rows are re-marked
    /// at once.
    /// </summary>
    private void SetDuplicateIndex(IReadOnlyList<DuplicateGroup> groups)
    {
        var index = new Dictionary<string, (DuplicateFile, DuplicateGroup)>(StringComparer.OrdinalIgnoreCase);
        foreach (DuplicateGroup group in groups)
        {
            foreach (DuplicateFile file in group.Files)
                index[file.Path] = (file, group);
        }
        _duplicateIndex = index;
        ApplyDuplicateMarks();
    }

    private void ApplyDuplicateMarks()
    {
        Dalsario.Design.DalsarioTexts texts = Dalsario.Design.DalsarioTexts.Instance;
        foreach (FileRow row in _rows)
        {
            string? hint = null;
            // A row is marked only if its size and UTC modification time still match the scanned
            // file, so a file edited since the scan loses its mark.
            if (!row.Entry.IsDirectory
                && _duplicateIndex.TryGetValue(row.Entry.FullPath, out var hit)
                && row.Entry.Size == hit.Group.Length
                && row.Entry.ModifiedAt.UtcDateTime == hit.File.ModifiedAt.UtcDateTime)
            {
                // Other group members are checked on disk for each row, so files deleted since the
                // scan are not offered as copies.
                List<DuplicateFile> others = hit.Group.Files
                    .Where(f => !string.Equals(f.Path, hit.File.Path, StringComparison.OrdinalIgnoreCase) && File.Exists(f.Path))
                    .ToList();
                if (others.Count == 0)
                {
                    row.DuplicateHint = null;
                    continue;
                }
                // The list is capped at three paths. With five other copies, it shows three paths
                // and a "more" line with 2, and the header line says 5.
                IEnumerable<string> lines = others.Take(3).Select(f => "• " + f.Path);
                if (others.Count > 3)
                    lines = lines.Append(texts.Format("Duplikate.MarkeWeitere", others.Count - 3));
                hint = texts.Format("Duplikate.Marke", others.Count) + "\n" + string.Join("\n", lines);
            }
            row.DuplicateHint = hint;
        }
    }

    private void FindDuplicates_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        List<string> folders = SelectedRows()
            .Where(r => r.Entry.IsDirectory)
            .Select(r => r.Entry.FullPath)
            .ToList();
        // Scans the selected folders, or the current location if no folder is selected, after
        // switching to the duplicates view.
        _duplicateRoots = folders.Count > 0 ? folders : [_location.Path];
        Navigate(new Location(NavigationKind.Duplicates, null, null), true, null);
        FindDuplicatesAsync();
    }

    private void CheckImages_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        string folder = SelectedRows()
            .Where(r => r.Entry.IsDirectory)
            .Select(r => r.Entry.FullPath)
            .FirstOrDefault() ?? _location.Path;
        // Passes ChangesAllowed as a delegate so the image check window applies the same gate
        // before changing anything. The window is modeless and owned by this one.
        new ImageCheckWindow(folder, ChangesAllowed) { Owner = this }.Show();
    }

    private void HideKept_Click(object sender, RoutedEventArgs e)
    {
        _settings.HideKeptDuplicates = HideKeptBox.IsChecked == true;
        _settings.Save();
        ShowDuplicateRows();
    }

    private void DuplicatesWholePc_Click(object sender, RoutedEventArgs e)
    {
        // Only fixed drives that report ready are used as roots. Unlike the menu command, this
        // does not navigate first.
        _duplicateRoots = DriveInfo.GetDrives()
            .Where(d => d.DriveType == DriveType.Fixed && d.IsReady)
            .Select(d => d.RootDirectory.FullName)
            .ToList();
        FindDuplicatesAsync();
    }

    private void DuplicatesStart_Click(object sender, RoutedEventArgs e)
    {
        if (_duplicateCts != null)
        {
            _duplicateCts.Cancel();
            return;
        }
        // When no roots are set, the scan falls back to the folder currently shown.
        if (_duplicateRoots.Count == 0 && _shownFolder != null)
            _duplicateRoots = [_shownFolder];
        FindDuplicatesAsync();
    }
}
