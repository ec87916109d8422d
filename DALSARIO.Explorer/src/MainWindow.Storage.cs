/*
 * Loads the data behind the This PC and disk views off the UI thread. After each await it checks
 * that the user is still on the matching view, and drops the results otherwise. ReadSmart_Click
 * stores the reports in _smart by disk number and reloads the disks, so each disk card picks up
 * its report. OpenStoragePanel keeps the chosen task, disk and row in fields, shows only the
 * fields the task needs and sets the allowed size range.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Dalsario.Design;
using DALSARIO.Explorer.Core.Smart;
using DALSARIO.Explorer.Core.Storage;
namespace DALSARIO.Explorer;
// "Dieser PC" und Datenträger-Ansicht laden ihre Daten im Hintergrund; die SMART-Prüfung liest
// ihre Berichte über das erhöhte Hilfsprogramm.
public partial class MainWindow
{
    /// <summary>
    /// Empty until a SMART read succeeds, then replaced as a whole. Disks without a report get null
    /// from GetValueOrDefault.
    /// </summary>
    private Dictionary<int, SmartReport> _smart = new();
    private async Task LoadDrivesAsync()
    {
        DalsarioTexts t = DalsarioTexts.Instance;
        SetStatus(t["Status.Laedt"], true);
        // Both reading the drives and building the cards run on the thread pool.
        List<DriveCard> cards = await Task.Run(() => DriveReader.Read().Select(d => new DriveCard(d)).ToList());
        // The status is reset before the location check, so it is also reset when the result is
        // thrown away.
        SetStatus(t["Status.Bereit"], false);
        // The user may have moved elsewhere during the read; the stale cards must not overwrite
        // that view's list and count.
        if (_location.Kind != NavigationKind.ThisPc)
            return;
        Drives.ItemsSource = cards;
        CountText.Text = t.Format("Status.Laufwerke", cards.Count);
    }
    private async Task LoadDisksAsync()
    {
        DalsarioTexts t = DalsarioTexts.Instance;
        SetStatus(t["Status.Laedt"], true);
        try
        {
            // Only the three exception types caught below are handled; any other one leaves the
            // method after the finally block.
            IReadOnlyList<DiskInfo> disks = await DiskReader.ReadAsync();
            if (_location.Kind != NavigationKind.Disks)
                return;
            Disks.ItemsSource = disks.Select(d => new DiskCard(d, _smart.GetValueOrDefault(d.Number))).ToList();
            CountText.Text = t.Format("Status.Datentraeger", disks.Count);
        }
        catch (Exception ex) when (ex is System.Management.ManagementException or System.Runtime.InteropServices.COMException or UnauthorizedAccessException)
        {
            // An error that arrives after the user has left the disk view is dropped silently.
            if (_location.Kind != NavigationKind.Disks)
                return;
            Disks.ItemsSource = null;
            ShowNotice(NoticeKind.Error, t["Datentraeger.FehlerTitel"], t["Datentraeger.Fehler"]);
        }
        finally
        {
            // Runs on every path, including the early returns inside try and catch.
            SetStatus(t["Status.Bereit"], false);
        }
    }
    /// <summary>
    /// Handles a SMART read from start to finish. A null report list means it was cancelled or
    /// failed. Otherwise the reports replace _smart, the disk cards are reloaded, and a notice
    /// matches the worst assessment.
    /// </summary>
    private async void ReadSmart_Click(object sender, RoutedEventArgs e)
    {
        DalsarioTexts t = DalsarioTexts.Instance;
        // Disabled so a second read cannot start while one is in progress; the finally block
        // enables it again even when the read throws.
        ReadSmartButton.IsEnabled = false;
        SetStatus(t["Smart.Laeuft"], true);
        IReadOnlyList<SmartReport>? reports;
        bool canceled;
        try
        {
            (reports, canceled) = await ElevatedSmart.ReadAsync();
        }
        finally
        {
            ReadSmartButton.IsEnabled = true;
            SetStatus(t["Status.Bereit"], false);
        }
        if (reports is null)
        {
            // The canceled flag separates a declined or aborted read, shown as info, from a
            // failure, shown as an error.
            if (canceled)
                ShowNotice(NoticeKind.Info, t["Speicher.AbgebrochenTitel"], t["Smart.Abgebrochen"]);
            else
                ShowNotice(NoticeKind.Error, t["Smart.FehlerTitel"], t["Smart.Fehler"]);
            return;
        }
        // Each report needs its own DiskNumber, because ToDictionary throws on a duplicate key.
        _smart = reports.ToDictionary(r => r.DiskNumber);
        // Reloading rebuilds the disk cards with the new reports; it does nothing visible if the
        // user has left the disk view.
        await LoadDisksAsync();
        // Assessments compare by enum value, and the highest counts as worst. An empty list yields
        // Unknown and takes the else branch.
        SmartAssessment worst = reports.Select(r => r.Assessment).DefaultIfEmpty(SmartAssessment.Unknown).Max();
        if (worst >= SmartAssessment.Warning)
            ShowNotice(worst == SmartAssessment.Bad ? NoticeKind.Error : NoticeKind.Warning,
                t["Smart.AuffaelligTitel"], t["Smart.Auffaellig"]);
        else
        {
            // For example, 3 reports of which 2 hold data give a success notice with 3 and 2. If
            // all 3 are empty, the info text for no data is shown.
            int withSmart = reports.Count(r => !r.IsEmpty);
            ShowNotice(withSmart > 0 ? NoticeKind.Success : NoticeKind.Info, t["Smart.FertigTitel"],
                withSmart > 0 ? t.Format("Smart.Fertig", reports.Count, withSmart) : t["Smart.FertigLeer"]);
        }
    }
    private void DriveCard_Click(object sender, RoutedEventArgs e)
    {
        // The card travels as the button's DataContext; any other context is ignored.
        if (((Button)sender).DataContext is not DriveCard card)
            return;
        // A drive that is not ready, such as an empty reader, gets a notice instead of being
        // opened.
        if (!card.Drive.IsReady)
        {
            DalsarioTexts t = DalsarioTexts.Instance;
            ShowNotice(NoticeKind.Info, t.Format("Laufwerk.NichtBereitTitel", card.Title), t["Laufwerk.NichtBereitHinweis"]);
            return;
        }
        Navigate(new Location(NavigationKind.Folder, card.Drive.RootPath), addToHistory: true);
    }
    private void PartitionOpen_Click(object sender, RoutedEventArgs e)
    {
        // The partition's path rides in the button's Tag; a missing or non-string tag does
        // nothing.
        if (((Button)sender).Tag is string path)
            Navigate(new Location(NavigationKind.Folder, path), addToHistory: true);
    }
    /// <summary>
    /// Öffnet die Eingabe zu einer Aufgabe an Datenträger oder Partition: nur die Felder, die die
    /// Aufgabe braucht, vorbelegt, mit den Grenzen für die Größe.
    /// </summary>
    private void OpenStoragePanel(StorageTaskKind kind, DiskInfo disk, PartitionRow? row)
    {
        DalsarioTexts t = DalsarioTexts.Instance;
        // Kept in fields for the step that later runs the task.
        _storageKind = kind;
        _storageDisk = disk;
        _storageRow = row;
        PartitionInfo? partition = row?.Partition;
        StoragePanelTitle.Text = t["Speicher.Aktion." + kind];
        StorageRunText.Text = t["Speicher.Aktion." + kind];
        // Without a row the panel describes the whole disk; otherwise it describes the chosen row.
        StoragePanelText.Text = row is null ? t.Format("Datentraeger.Titel", disk.Number, disk.FriendlyName) : Describe(row);

        // Create shows size, letter, file system and label. Resize shows only size, SetDriveLetter
        // only the letter, Format the file system and label, and SetLabel only the label.
        bool sized = kind is StorageTaskKind.CreatePartition or StorageTaskKind.ResizePartition;
        SizeField.Visibility = sized ? Visibility.Visible : Visibility.Collapsed;
        LetterField.Visibility = kind is StorageTaskKind.CreatePartition or StorageTaskKind.SetDriveLetter
            ? Visibility.Visible : Visibility.Collapsed;
        FileSystemField.Visibility = kind is StorageTaskKind.CreatePartition or StorageTaskKind.FormatVolume
            ? Visibility.Visible : Visibility.Collapsed;
        LabelField.Visibility = kind is StorageTaskKind.CreatePartition or StorageTaskKind.FormatVolume or StorageTaskKind.SetLabel
            ? Visibility.Visible : Visibility.Collapsed;

        if (kind == StorageTaskKind.CreatePartition && row?.Region is { } region)
        {
            // A new partition takes 16 MiB up to the whole free region.
            (_sizeMin, _sizeMax) = (DiskLayout.MinimumFreeSize, region.Size);
            // The box starts at the whole region, rounded down to whole MiB.
            SizeBox.Text = (_sizeMax / MiB).ToString(CultureInfo.CurrentCulture);
        }
        else if (kind == StorageTaskKind.ResizePartition && partition is not null)
        {
            // Windows names the sizes it can reach; where it does not answer, the partition may grow
            // into the free space right behind it and shrink down to what it holds, yet not under the
            // 16 MiB that the helper accepts.
            (_sizeMin, _sizeMax) = StorageAdmin.TryGetSupportedSize(disk.Number, partition.Number)
                ?? (Math.Max(DiskLayout.MinimumFreeSize, partition.Size - (partition.FreeSpace ?? 0)), partition.Size + DiskLayout.FreeAfter(disk, partition));
            SizeBox.Text = (partition.Size / MiB).ToString(CultureInfo.CurrentCulture);
        }
        if (sized)
            SizeHint.Text = t.Format("Speicher.GroesseBereich", (_sizeMin + MiB - 1) / MiB, _sizeMax / MiB);

        // Candidate letters run from D to Z, 23 in all, and only free ones are kept, in the form
        // "E:".
        List<string> letters = Enumerable.Range('D', 'Z' - 'D' + 1).Select(c => (char)c)
            .Where(StorageAdmin.IsFreeLetter).Select(c => c + ":").ToList();
        // The first entry means no letter. Index 1 preselects the first free letter; with none
        // free, the no-letter entry is selected.
        LetterBox.ItemsSource = letters.Prepend(t["Speicher.KeinBuchstabe"]).ToList();
        LetterBox.SelectedIndex = letters.Count > 0 ? 1 : 0;

        FileSystemBox.ItemsSource = PartitionRules.FormatFileSystems;
        // The partition's current file system is preselected when it is in the list, ignoring
        // case; otherwise NTFS.
        FileSystemBox.SelectedItem = PartitionRules.FormatFileSystems
            .FirstOrDefault(f => string.Equals(f, partition?.FileSystem, StringComparison.OrdinalIgnoreCase)) ?? "NTFS";
        // Quick format is checked again on every opening, and the label starts from the
        // partition's current one.
        QuickBox.IsChecked = true;
        LabelBox.Text = partition?.Label ?? "";

        // Hides an error left over from an earlier use of the panel.
        StoragePanelError.Visibility = Visibility.Collapsed;
        StoragePanel.Visibility = Visibility.Visible;
        StoragePanel.BringIntoView();
    }
}
