/*
 * Runs the main window's actions: clipboard copy, cut and paste, delete, copy path, properties,
 * reveal, new folder, inline rename, view toggles, the keep list, the partition and disk menus,
 * and the storage panel that builds and runs a partition task with elevation. Most actions that
 * change anything first check ChangesAllowed. They read _location to know which folder to paste
 * into, create in or reload. BeginRename, Files_BeginningEdit, Files_PreparingCellForEdit and
 * Files_CellEditEnding form one chain through the _allowEdit and _isEditing flags. Previews are
 * delayed by two 150 ms timers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Dalsario.Design;
using DALSARIO.Explorer.Cloning;
using DALSARIO.Explorer.Core.FileSystem;
using DALSARIO.Explorer.Core.Preview;
using DALSARIO.Explorer.Core.Protection;
using DALSARIO.Explorer.Core.Storage;
using DALSARIO.Explorer.Hex;
using DALSARIO.Explorer.Shell;
using DALSARIO.Explorer.Transfer;
using Keyboard = System.Windows.Input.Keyboard;

namespace DALSARIO.Explorer;

public partial class MainWindow : Window
{
    /// <summary>
    /// Puts the selected paths on the shell clipboard, with cut marking them for a move. An empty
    /// selection does nothing, and the status text reports how many paths were placed.
    /// </summary>
    private void CopySelection(bool cut)
    {
        List<string> paths = SelectedPaths();
        if (paths.Count == 0)
        {
            return;
        }

        try
        {
            ShellOperations.SetClipboard(paths, cut);
            SetStatus(DalsarioTexts.Instance.Format(
                cut ? "Status.Ausgeschnitten" : "Status.Kopiert",
                paths.Count), false);
        }
        catch (COMException)
        {
            // Ein Fremdprogramm (Remote-Desktop, KeePass …) hält die
            // Zwischenablage gerade fest – gleicher Hinweis wie im Dateibrowser.
            ShowNotice(NoticeKind.Warning,
                DalsarioTexts.Instance["Zwischenablage.BelegtTitel"],
                DalsarioTexts.Instance["Zwischenablage.Belegt"]);
        }
    }

    // Der Inhalt wird ohne Rückfrage übernommen – man sieht ihn ja direkt im Ziel-
    // ordner (wie Kopieren und Ausschneiden). Der Konflikt-Dialog der Shell fängt
    // alles Eigentliche ab. Blockiert ein Fremdprogramm die Zwischenablage
    // (COMException), wird das gesagt.
    private void PasteIntoFolder()
    {
        if (!ChangesAllowed())
        {
            return;
        }

        // Pasting needs a folder location as its target; for any other navigation kind it does
        // nothing.
        if (_location.Kind != NavigationKind.Folder)
        {
            return;
        }

        try
        {
            (IReadOnlyList<string> clipboardPaths, bool cut) = ShellOperations.GetClipboard();
            if (clipboardPaths.Count == 0)
            {
                return;
            }

            // Ausgeschnittenes wird nach erfolgreicher Übertragung aus der
            // Zwischenablage genommen.
            if (ShellOperations.Transfer(this, clipboardPaths, _location.Path, cut)
                && cut)
            {
                System.Windows.Clipboard.Clear();
            }
        }
        catch (COMException)
        {
            ShowNotice(NoticeKind.Warning,
                DalsarioTexts.Instance["Zwischenablage.BelegtTitel"],
                DalsarioTexts.Instance["Zwischenablage.Belegt"]);
            return;
        }

        // Reached after every transfer attempt, whether or not it succeeded. The folder's cached
        // sizes are dropped and the folder is reloaded so its new contents show. An empty
        // clipboard or a busy clipboard returns before this point.
        InvalidateSizes(_location.Path);
        ShowFolder(_location.Path, null, true, true);
    }

    private void DeleteSelection(bool permanently)
    {
        if (!ChangesAllowed())
        {
            return;
        }

        // Paths on the keep list are removed before deleting, and KeepFilter reports them. If
        // every selected path is kept, nothing is deleted.
        IReadOnlyList<string> paths = KeepFilter(SelectedPaths());
        if (paths.Count == 0)
        {
            return;
        }

        // The index is read before the delete because reloading the folder loses the selection.
        int index = IsThumbnailView ? Thumbnails.SelectedIndex : Files.SelectedIndex;
        ShellOperations.Delete(this, paths, permanently);
        InvalidateSizes(_location.Path);
        ShowFolder(_location.Path, null, false, true);

        // Die Auswahl geht mit der Zeile verloren – der nachrückende Eintrag an
        // derselben Stelle wird markiert, damit geradeaus weitergelöscht werden
        // kann.
        if (_filesView.Count > 0)
        {
            // Clamping keeps the index inside the reloaded list. Example: deleting row 5 of 10
            // leaves 9 rows, so index 5 now marks the former row 6. Deleting row 9, the last of
            // 10, clamps to 8.
            var row = (FileRow)_filesView.GetItemAt(
                Math.Clamp(index, 0, _filesView.Count - 1));
            SelectRows([row], row);
            FocusList();
        }
    }

    private void CopyPath_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        List<string> paths = SelectedPaths();
        // With a selection, each selected path goes on its own line. With none, the current
        // location's path is copied.
        string text = paths.Count > 0
            ? string.Join(Environment.NewLine, paths)
            : _location.Path;

        // OleSetClipboard kann scheitern, wenn ein Fremdprogramm (KeePass, Remote-
        // Desktop) die Zwischenablage gerade offenhält.
        try
        {
            System.Windows.Clipboard.SetText(text);
            SetStatus(DalsarioTexts.Instance["Status.PfadKopiert"], false);
        }
        catch (COMException)
        {
            // Gleicher Hinweis wie im Dateibrowser – „Zwischenablage belegt" statt ein
            // App-eigenes „Fehler" für ein fremdes Programm, das die Zwischenablage
            // hält. Nur diese COMException wird abgefangen.
            ShowNotice(NoticeKind.Warning,
                DalsarioTexts.Instance["Zwischenablage.BelegtTitel"],
                DalsarioTexts.Instance["Zwischenablage.Belegt"]);
        }
    }

    private void Properties_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        List<string> paths = SelectedPaths();
        // Properties are shown for exactly one selected item. With no selection or several, the
        // current folder's properties are shown instead.
        ShellOperations.ShowProperties(this, paths.Count == 1 ? paths[0] : _location.Path);
    }

    private void Reveal_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        List<string> paths = SelectedPaths();
        // Only the first selected path is revealed; without a selection, the current location is
        // revealed.
        ShellOperations.RevealInExplorer(paths.Count > 0 ? paths[0] : _location.Path);
    }

    private void NewFolder_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        if (!ChangesAllowed())
        {
            return;
        }

        DalsarioTexts t = DalsarioTexts.Instance;
        string baseName = t["NeuerOrdner.Name"];
        string name = baseName;
        // Picks the first free name, checking folders and files alike: the base name, then "<base>
        // (2)", "<base> (3)" and so on. Example: if "<base>" and "<base> (2)" exist, the loop ends
        // with n = 3 and the name "<base> (3)".
        for (int n = 2;
             Directory.Exists(System.IO.Path.Combine(_location.Path, name))
             || File.Exists(System.IO.Path.Combine(_location.Path, name));
             n++)
        {
            name = $"{baseName} ({n})";
        }

        try
        {
            Directory.CreateDirectory(System.IO.Path.Combine(_location.Path, name));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A missing access right shows the shared no-permission text; any other IO error shows
            // the exception message. No rename starts in either case.
            ShowNotice(NoticeKind.Error, t["NeuerOrdner.FehlerTitel"],
                ex is UnauthorizedAccessException ? t["Ordner.KeinRecht"] : ex.Message);
            return;
        }

        // Die neue Namenszeile ist eine Listenzeile – in der Baumansicht also auf die Dateien-Ebene.
        FolderTabs.SelectedItem = FilesTab;
        ShowFolder(_location.Path, name, false, false);
        // BeginRename then acts only if exactly one row is selected in the active view; otherwise
        // no edit starts.
        BeginRename();
    }

    private void Rename_Executed(object sender, ExecutedRoutedEventArgs e) => BeginRename();

    // Inline in der Listenansicht (Details); das Übernehmen erledigt
    // Files_CellEditEnding.
    private void BeginRename()
    {
        if (!ChangesAllowed())
        {
            return;
        }

        // Renaming works on exactly one item; an empty selection or several items do nothing.
        if (ActiveSelectedItems.Count != 1)
        {
            return;
        }

        var row = (FileRow)ActiveSelectedItems[0];

        // Auf die Details-Liste wechseln und die Zeile sichtbar machen.
        SetFileView(FileView.Details);
        FolderTabs.SelectedItem = FilesTab;
        Files.ScrollIntoView(row);
        Files.Focus();

        Files.CurrentCell = new DataGridCellInfo(row, NameColumn);
        // _allowEdit is true only around BeginEdit. Files_BeginningEdit runs inside that call and
        // reads the flag, so edits started by a mouse click or another key are refused.
        _allowEdit = true;
        Files.BeginEdit();
        _allowEdit = false;
    }

    // Nur die Namensspalte, und nur über F2 oder BeginRename (_allowEdit).
    private void Files_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
    {
        bool f2 = e.EditingEventArgs is KeyEventArgs key && key.Key == Key.F2;
        // Example: F2 on any column other than the name column is still cancelled. F2 on the name
        // column, or BeginEdit from BeginRename, lets the edit start.
        e.Cancel = e.Column != NameColumn || (!f2 && !_allowEdit);
    }

    // Nur der Stammname ist markiert; die Endung wird nicht überschrieben –
    // bei Ordnern wie bisher der ganze Name. Der Stammname zählt vom Ende,
    // nicht vom ersten Punkt.
    private void Files_PreparingCellForEdit(object sender, DataGridPreparingCellForEditEventArgs e)
    {
        // Marks an edit in progress until Files_CellEditEnding clears the flag.
        _isEditing = true;
        if (FindChild<TextBox>(e.EditingElement) is not { } box)
        {
            return;
        }

        var row = (FileRow)e.Row.Item;
        box.Focus();
        // Example: for "report.tar.gz", GetFileNameWithoutExtension gives "report.tar", so 10
        // characters are selected and ".gz" stays untouched. For ".gitignore" the stem is empty
        // (length 0), so the whole text is selected.
        int stem = row.Entry.IsDirectory
            ? box.Text.Length
            : System.IO.Path.GetFileNameWithoutExtension(box.Text).Length;
        box.Select(0, stem > 0 ? stem : box.Text.Length);
    }

    private void Files_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
    {
        _isEditing = false;
        // Only a commit renames. A cancelled edit, such as Escape in the grid, keeps the old name.
        if (e.EditAction != DataGridEditAction.Commit ||
            FindChild<TextBox>(e.EditingElement) is not { } box)
        {
            return;
        }

        DalsarioTexts t = DalsarioTexts.Instance;
        var row = (FileRow)e.Row.Item;
        string newName = box.Text.Trim();
        // After trimming, an empty name or the unchanged name is dropped without a notice.
        if (newName.Length == 0 || newName == row.Name)
        {
            return;
        }

        // Rejects names with characters invalid in file names, and names made only of dots such as
        // "." or "...", which TrimEnd('.') reduces to nothing.
        if (newName.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) >= 0 ||
            newName.TrimEnd('.').Length == 0)
        {
            ShowNotice(NoticeKind.Error, t["Umbenennen.FehlerTitel"], t["Umbenennen.Ungueltig"]);
            return;
        }

        string source = row.Entry.FullPath;
        // The target stays in the same parent directory, so this is a rename and never a move
        // elsewhere.
        string target = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(source)!, newName);
        try
        {
            // The entry type decides between Directory.Move and File.Move. If the target name
            // already exists, either call throws an IOException, and its message is shown below.
            if (row.Entry.IsDirectory)
            {
                Directory.Move(source, target);
            }
            else
            {
                File.Move(source, target);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ShowNotice(NoticeKind.Error, t["Umbenennen.FehlerTitel"],
                ex is UnauthorizedAccessException ? t["Ordner.KeinRecht"] : ex.Message);
            return;
        }

        // Cached sizes are invalidated for the old path.
        InvalidateSizes(source);

        // Die Zeile schließt den Edit-Eintrag noch ab, wenn dieser Handler zurückkehrt –
        // die Liste erst danach neu füllen, sonst bleibt die Umbenennung hängen.
        Dispatcher.BeginInvoke(() => ShowFolder(_location.Path, newName, false, false),
            DispatcherPriority.Background);
    }

    private void ShowHidden_Click(object sender, RoutedEventArgs e)
    {
        // The setting is saved at once and the view reloaded: folders through ShowFolder, remote
        // locations through ShowRemoteAsync. Other kinds keep the setting for their next display.
        _settings.ShowHidden = ShowHiddenItem.IsChecked;
        _settings.Save();
        if (_location.Kind == NavigationKind.Folder)
        {
            ShowFolder(_location.Path, null, true, false);
        }
        else if (_location.Kind == NavigationKind.Remote)
        {
            ShowRemoteAsync(_location);
        }
    }

    private void ShowFolderSizes_Click(object sender, RoutedEventArgs e)
    {
        _settings.ShowFolderSizes = ShowFolderSizesItem.IsChecked;
        _settings.Save();
        // Only switching sizes on starts a calculation, and only for a folder location.
        if (_settings.ShowFolderSizes && _location.Kind == NavigationKind.Folder)
        {
            StartSizes(_location.Path, force: false);
        }
    }

    // Ansichten wechseln: von der Baumansicht ohne Mausweg in Dateien und in Größen.
    private void ShowFiles_Executed(object sender, ExecutedRoutedEventArgs e) =>
        FolderTabs.SelectedItem = FilesTab;

    private void ShowSizes_Executed(object sender, ExecutedRoutedEventArgs e) =>
        FolderTabs.SelectedItem = SizesTab;

    private IReadOnlyList<string> KeepFilter(IReadOnlyList<string> paths)
    {
        (IReadOnlyList<string> safe, IReadOnlyList<string> kept) = _keep.Split(paths);
        if (kept.Count > 0)
        {
            DalsarioTexts t = DalsarioTexts.Instance;
            ShowNotice(NoticeKind.Info, t["Belassen.AusgelassenTitel"],
                t.Format("Belassen.Ausgelassen", kept.Count,
                    string.Join(", ", kept.Take(3).Select(System.IO.Path.GetFileName))),
                actionText: t["Belassen.Anzeigen"],
                action: () => Navigate(new Location(NavigationKind.Keep, null, null), true, null));
        }

        return safe;
    }

    private void KeepSegment_Click(object sender, RoutedEventArgs e)
    {
        // The path comes from the clicked element's Tag. An element without a string Tag does
        // nothing.
        if (((FrameworkElement)sender).Tag is string path)
        {
            AddKeep(path);
        }
    }

    private void KeepAlways_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        List<string> selected = SelectedPaths();
        // With no selection, the current location itself is added to the keep list.
        IEnumerable<string> paths = selected.Count > 0 ? selected : [_location.Path];
        foreach (string path in paths)
        {
            AddKeep(path);
        }
    }

    // Ohne Rückfrage; der Hinweis bietet den Sprung zur Liste an.
    private void AddKeep(string path)
    {
        DalsarioTexts t = DalsarioTexts.Instance;
        // The entry is stamped with the current UTC time from _clock. Sizes and both duplicate
        // displays are then refreshed so they reflect the kept path.
        _keep.Add(path, _clock.GetUtcNow());
        InvalidateSizes(path);
        ShowDuplicateRows();
        ShowDuplicateTexts();
        ShowNotice(NoticeKind.Success, t["Belassen.HinzugefuegtTitel"],
            t.Format("Belassen.Hinzugefuegt", path),
            actionText: t["Belassen.Anzeigen"],
            action: () => Navigate(new Location(NavigationKind.Keep, null, null), true, null));
    }

    private void ShowKeepList()
    {
        // The list is rebuilt from _keep.Entries each time. At zero entries the empty placeholder
        // shows, and the count text is updated either way.
        List<KeepRow> rows = [.. _keep.Entries.Select(e => new KeepRow(e))];
        KeepEntries.ItemsSource = rows;

        KeepEmpty.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        CountText.Text = DalsarioTexts.Instance.Format("Belassen.Anzahl", rows.Count);
    }

    private void KeepRemove_Click(object sender, RoutedEventArgs e)
    {
        // The selected rows are copied to a list first, so the loop works on a fixed set while the
        // entries are removed from the keep list.
        foreach (var row in KeepEntries.SelectedItems.Cast<KeepRow>().ToList())
        {
            _keep.Remove(row.Entry.Path);
            InvalidateSizes(row.Entry.Path);
        }

        ShowDuplicateRows();
        ShowKeepList();
    }

    private void KeepEntries_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Only entries that are existing directories navigate; kept files and folders that no
        // longer exist do nothing on double-click.
        if (KeepEntries.SelectedItem is KeepRow row && Directory.Exists(row.Entry.Path))
        {
            Navigate(new Location(NavigationKind.Folder, row.Entry.Path, null), true, null);
        }
    }

    // Aktionen einer Partition als Kontextmenü – angeboten wird nur, was die
    // Zeile erlaubt.
    private void PartitionActions_Click(object sender, RoutedEventArgs e)
    {
        var button = (Button)sender;
        if (button.DataContext is not PartitionRow row)
        {
            return;
        }

        var menu = new ContextMenu
        {
            PlacementTarget = button,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
        };
        // Each action the row allows becomes one item, with its header looked up as
        // "Speicher.Aktion." plus the action's name. A separator goes before DeletePartition to
        // set it apart. Clicking an item opens the storage panel for that action with the row's
        // disk and the row.
        foreach (StorageTaskKind kind in row.Actions)
        {
            var item = new MenuItem { Header = DalsarioTexts.Instance["Speicher.Aktion." + kind] };
            item.Click += (_, _) => OpenStoragePanel(kind, row.Disk, row);
            if (kind == StorageTaskKind.DeletePartition)
            {
                menu.Items.Add(new Separator());
            }

            menu.Items.Add(item);
        }

        // Die Partition in der Hexansicht öffnen.
        if (row.Partition is { } partition)
        {
            // The separator is added only when action items stand above it.
            if (menu.Items.Count > 0)
            {
                menu.Items.Add(new Separator());
            }

            var openHex = new MenuItem { Header = DalsarioTexts.Instance["Hex.Oeffnen"] };
            openHex.Click += (_, _) => OpenDeviceHex(row.Disk.Number, partition);
            menu.Items.Add(openHex);

            // Dieselbe Partition im Wiederherstellungs-Modus öffnen.
            var openRecover = new MenuItem { Header = DalsarioTexts.Instance["Rettung.Oeffnen"] };
            openRecover.Click += (_, _) => OpenDeviceHex(row.Disk.Number, partition, recovery: true);
            menu.Items.Add(openRecover);
        }

        menu.IsOpen = true;
    }

    private void DiskHex_Click(object sender, RoutedEventArgs e)
    {
        if (((FrameworkElement)sender).DataContext is DiskCard card)
        {
            // Passing no partition opens the whole disk.
            OpenDeviceHex(card.Disk.Number, null);
        }
    }

    // Die ganze Platte im Wiederherstellungs-Modus.
    private void DiskRecover_Click(object sender, RoutedEventArgs e)
    {
        if (((FrameworkElement)sender).DataContext is DiskCard card)
        {
            OpenDeviceHex(card.Disk.Number, null, recovery: true);
        }
    }

    // Das Klonen läuft in einem eigenen, erhöhten Prozess.
    private void DiskClone_Click(object sender, RoutedEventArgs e)
    {
        if (((FrameworkElement)sender).DataContext is not DiskCard card)
        {
            return;
        }

        // Abbruch (UAC-Nein am zweiten Fenster) wird benannt wie bei Schreiben/Löschen –
        // nicht still verschluckt.
        if (!CloneLauncher.StartElevated(card.Disk.Number))
        {
            ShowNotice(NoticeKind.Info, DalsarioTexts.Instance["Speicher.AbgebrochenTitel"],
                DalsarioTexts.Instance["Klon.UacAbgelehnt"]);
        }
    }

    // Rohsicht einer Platte in einem erhöhten zweiten Fenster.
    private void OpenDeviceHex(int diskNumber, PartitionInfo partition, bool recovery = false)
    {
        // A false result from the launcher is reported as a cancelled start, using the same title
        // as cancelled storage tasks.
        if (!HexLauncher.StartElevated(diskNumber, partition, recovery))
        {
            ShowNotice(NoticeKind.Info,
                DalsarioTexts.Instance["Speicher.AbgebrochenTitel"],
                DalsarioTexts.Instance["Hex.Abgebrochen"]);
        }
    }

    private void DiskInitialize_Click(object sender, RoutedEventArgs e)
    {
        if (((FrameworkElement)sender).DataContext is DiskCard card)
        {
            OpenStoragePanel(StorageTaskKind.InitializeDisk, card.Disk, null);
        }
    }

    // Laufwerksbuchstabe oder Partitionsnummer, Bezeichnung und Größe, damit man
    // erkennt, was man löscht. Ohne Partition nur die Größe.
    private static string Describe(PartitionRow row)
    {
        DalsarioTexts t = DalsarioTexts.Instance;
        if (row.Partition is null)
        {
            // A row without a partition, such as free space, is described by its formatted size
            // alone.
            return ByteSize.Format(row.Size, CultureInfo.CurrentCulture);
        }

        // Example: letter "E:", label "Data" and size "500 GB" give E: „Data“ (500 GB). Without a
        // letter, the localized partition-number text takes the letter's place.
        string target = row.LetterText.Length > 0
            ? row.LetterText
            : t.Format("Partition.Nummer", row.NumberText);
        string label = row.Label.Length > 0 ? $" „{row.Label}“" : "";
        return $"{target}{label} ({row.SizeText})";
    }

    // ----- Speicher-Eingabe -------------------------------------

    private void StorageCancel_Click(object sender, RoutedEventArgs e) =>
        StoragePanel.Visibility = Visibility.Collapsed;

    private async void StorageRun_Click(object sender, RoutedEventArgs e)
    {
        // Steps run in order: change check, disk present, task built and validated, confirmation
        // for destructive kinds, then the elevated run.
        if (!ChangesAllowed())
        {
            return;
        }

        DalsarioTexts t = DalsarioTexts.Instance;
        if (_storageDisk is not { } disk)
        {
            return;
        }

        if (!TryBuildStorageTask(disk, _storageRow?.Partition, out StorageTask task, out string error))
        {
            StoragePanelError.Text = error;
            StoragePanelError.Visibility = Visibility.Visible;
            return;
        }

        StoragePanelError.Visibility = Visibility.Collapsed;
        // Only DeletePartition and FormatVolume ask for confirmation, with No as the default
        // button. The && short-circuits, so no dialog appears for other kinds.
        if (task.Kind is StorageTaskKind.DeletePartition or StorageTaskKind.FormatVolume &&
            MessageBox.Show(this,
                t.Format("Speicher.Rueckfrage." + task.Kind, Describe(_storageRow)),
                t["App.Name"], MessageBoxButton.YesNo, MessageBoxImage.Warning,
                MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }

        StorageRunButton.IsEnabled = false;
        SetStatus(t["Speicher.Laeuft"], true);
        StorageTaskResult result;
        // The finally block re-enables the button and resets the status even if RunAsync throws.
        try
        {
            result = await ElevatedStorage.RunAsync(task);
        }
        finally
        {
            StorageRunButton.IsEnabled = true;
            SetStatus(t["Status.Bereit"], false);
        }

        // A null result is reported as a cancelled run; nothing else happens.
        if (result is null)
        {
            ShowNotice(NoticeKind.Info,
                t["Speicher.AbgebrochenTitel"], t["Speicher.Abgebrochen"]);
            return;
        }

        if (!result.Succeeded)
        {
            // A Windows code is shown only when the error is WindowsError and the code is not
            // zero. Otherwise the text resource is looked up by the error's name. The disks are
            // reloaded after a failure as well.
            string text = result.Error == StorageError.WindowsError && result.WindowsCode != 0
                ? t.Format("Speicher.Fehler.WindowsCode", result.WindowsCode)
                : t["Speicher.Fehler." + result.Error];
            ShowNotice(NoticeKind.Error, t["Speicher.FehlerTitel"], text);
            await LoadDisksAsync();
            return;
        }

        StoragePanel.Visibility = Visibility.Collapsed;
        ShowNotice(NoticeKind.Success, t["Speicher.ErledigtTitel"], t["Speicher.Erledigt." + task.Kind]);

        // Geänderte Zuordnungen in der Navigation spiegeln – der Ordner bleibt, wo er ist.
        _driveNames.Clear();
        // Drive names are cleared before the navigation is rebuilt, so changed letters are read
        // anew.
        BuildNavigation();
        LoadDriveItemsAsync();
        await LoadDisksAsync();
    }

    // Aus den Eingaben die Aufgabe bauen und Grenzen und Bezeichnung prüfen.
    private bool TryBuildStorageTask(DiskInfo disk, PartitionInfo partition,
        out StorageTask task, out string error)
    {
        DalsarioTexts t = DalsarioTexts.Instance;
        // The offset comes from the partition. Without a partition it comes from the row's free
        // region, and it may be null. The task starts with kind, disk, partition number and
        // offset; later steps fill in only the fields whose inputs are visible.
        long? offset = partition is null ? _storageRow?.Region?.Offset : partition.Offset;
        task = new StorageTask(_storageKind, disk.Number, partition?.Number, offset,
            null, null, null, null, true);
        error = "";

        if (_storageKind is StorageTaskKind.CreatePartition or StorageTaskKind.ResizePartition)
        {
            // The size is entered in whole MiB and must lie between _sizeMin and _sizeMax. The
            // message rounds the minimum up so the shown value can be entered. Example: a minimum
            // of 1.5 MiB shows as 2.
            if (!long.TryParse(SizeBox.Text.Trim(), NumberStyles.Integer,
                    CultureInfo.CurrentCulture, out long mib)
                || mib * MiB < _sizeMin || mib * MiB > _sizeMax)
            {
                error = t.Format("Speicher.GroesseFalsch",
                    (_sizeMin + MiB - 1) / MiB, _sizeMax / MiB);
                return false;
            }

            long size = mib * MiB;
            // A size within one MiB of the maximum snaps to the exact maximum, so the full space
            // can be used even when the maximum is not a whole MiB. Example: with a maximum of
            // 10.4 MiB, entering 10 gives 10 MiB ≥ 9.4 MiB, so the size becomes 10.4 MiB. Entering
            // 9 stays 9 MiB.
            task = task with { Size = size >= _sizeMax - MiB ? _sizeMax : size };
        }

        if (LetterField.Visibility == Visibility.Visible)
        {
            // Only a two-character item such as "E:" gives a letter ('E'). Anything else,
            // including no selection, leaves DriveLetter null.
            string letter = LetterBox.SelectedItem as string;
            task = task with
            {
                DriveLetter = letter is { Length: 2 } && letter[1] == ':' ? letter[0] : null,
            };
        }

        if (FileSystemField.Visibility == Visibility.Visible)
        {
            task = task with
            {
                FileSystem = FileSystemBox.SelectedItem as string,
                QuickFormat = QuickBox.IsChecked == true,
            };
        }

        if (LabelField.Visibility == Visibility.Visible)
        {
            task = task with { Label = LabelBox.Text.Trim() };
        }

        // Ohne neue Angaben gelten Dateisystem und Größe der Partition.
        string fs = task.FileSystem ?? partition?.FileSystem;
        long effectiveSize = task.Size ?? partition?.Size ?? 0;

        // Any problem CheckFormat reports is shown with the FAT32 size text.
        if (task.FileSystem is not null
            && PartitionRules.CheckFormat(task.FileSystem, null, effectiveSize) is { } bad)
        {
            error = t["Speicher.Fat32ZuGross"];
            return false;
        }

        if (PartitionRules.CheckLabel(fs, task.Label) is { } labelError)
        {
            // The length limit in the message depends on whether the file system name contains
            // "FAT", ignoring case.
            error = t.Format("Speicher.BezeichnungFalsch",
                fs?.Contains("FAT", StringComparison.OrdinalIgnoreCase) == true ? PartitionRules.MaxFatLabelLength : PartitionRules.MaxLabelLength);
            return false;
        }

        return true;
    }

    // Markierung 150 ms halten – überspringt das schnelle Vorbeiziehen mit der Tastatur.
    private void InitializePreview()
    {
        // The Tick handler stops the timer first, so each pause in selection changes produces one
        // preview.
        _previewTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
        _previewTimer.Tick += async (_, _) =>
        {
            _previewTimer.Stop();
            await ShowPreviewAsync();
        };
        ApplyPreviewVisibility();
    }

    private void SchedulePreview()
    {
        if (!_settings.ShowPreview)
        {
            return;
        }

        // Stop then Start restarts the 150 ms interval. With keys every 50 ms the preview keeps
        // waiting and appears 150 ms after the last change.
        _previewTimer.Stop();
        _previewTimer.Start();
    }

    private void TogglePreview_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        _settings.ShowPreview = !_settings.ShowPreview;
        _settings.Save();
        ApplyPreviewVisibility();
        if (_settings.ShowPreview)
        {
            // Switching the preview on shows it at once instead of waiting for the timer.
            _ = ShowPreviewAsync();
        }
    }

    private void ApplyPreviewVisibility()
    {
        ShowPreviewItem.IsChecked = _settings.ShowPreview;
        // Both panes and both splitters share one visibility. When the preview is off, widths and
        // minimum widths drop to 0 so the columns collapse. Switching it on resets them to the
        // fixed default widths.
        PreviewPane.Visibility = DupPreviewPane.Visibility = _settings.ShowPreview
            ? Visibility.Visible
            : Visibility.Collapsed;
        PreviewSplitter.Visibility = DupPreviewSplitter.Visibility = PreviewPane.Visibility;
        PreviewColumn.MinWidth = _settings.ShowPreview ? 240 : 0;
        PreviewColumn.Width = new GridLength(_settings.ShowPreview ? 340 : 0);
        DupPreviewColumn.MinWidth = _settings.ShowPreview ? 220 : 0;
        DupPreviewColumn.Width = new GridLength(_settings.ShowPreview ? 300 : 0);
    }

    private void Duplicates_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_settings.ShowPreview)
        {
            return;
        }

        // The duplicates timer is created on the first selection change while the preview is
        // shown. It then uses the same 150 ms restart delay as the folder preview.
        if (_dupPreviewTimer is null)
        {
            _dupPreviewTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
            _dupPreviewTimer.Tick += async (_, _) =>
            {
                _dupPreviewTimer.Stop();
                await ShowDuplicatePreviewAsync();
            };
        }

        _dupPreviewTimer.Stop();
        _dupPreviewTimer.Start();
    }
}
