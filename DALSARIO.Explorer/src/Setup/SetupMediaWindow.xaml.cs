/*
 * Builds a Windows installation medium from a setup source: the user picks an ISO or folder, an
 * edition, optional driver and update folders, a work folder and one target (USB stick, empty
 * folder or ISO file). Opening a source disposes the previous SetupSource, lists its images as
 * editions and refreshes the work-space estimate, which also follows edition, target and
 * work-folder changes. Start_Click validates the inputs in a fixed order, packs them into
 * SetupMediaOptions and RunAsync runs SetupMediaBuilder on a background task. While a run is
 * active _cts is set, and closing or cancelling must go through AskCancel. The USB list is loaded
 * when the window loads and again after every run.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Dalsario.Design;
using DALSARIO.Explorer.Cloning;
using DALSARIO.Explorer.Core;
using DALSARIO.Explorer.Core.FileSystem;
using DALSARIO.Explorer.Core.Setup;
using DALSARIO.Explorer.Core.Storage;
using Microsoft.Win32;

namespace DALSARIO.Explorer.Setup;

/// <summary>
/// Erstellt aus einer Windows-ISO oder einem Installationsordner ein Installationsmedium auf einem
/// USB-Stick, in einem leeren Ordner oder als ISO-Datei. Nur möglich, wenn Änderungen erlaubt sind
/// (<see cref="UserSettings.AllowChanges"/>).
/// </summary>
public partial class SetupMediaWindow : Window
{
    // Kleinster Stick, der als Ziel angeboten wird.
    private const long MinimumStick = 7_000_000_000L;

    // Nur ein Stick bis zu dieser Größe wird vorausgewählt; größere nur nach ausdrücklicher Auswahl.
    private const long MaximumPreselectedStick = 256_000_000_000L;

    /// <summary>
    /// Created once per window with a timestamped log file. The same runner serves source opening
    /// and the build, and its log path appears in run error messages.
    /// </summary>
    private readonly ToolRunner _runner;
    /// <summary>
    /// Currently opened source. It is disposed when another source is opened, when the path is
    /// cleared, or when the window closes.
    /// </summary>
    private SetupSource? _source;
    /// <summary>
    /// Set only while RunAsync is running. OnClosing and AskCancel treat a null value as "nothing
    /// running".
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Set when the user confirmed cancelling while trying to close. RunAsync then closes the
    /// window in its finally block.
    /// </summary>
    private bool _closeWhenDone;

    public SetupMediaWindow()
    {
        InitializeComponent();

        var t = DalsarioTexts.Instance;
        Title = t["Setup.Titel"];
        // The folder is created before the log path inside it is handed to the runner.
        var temp = Path.Combine(Path.GetTempPath(), "DALSARIO.Explorer");
        Directory.CreateDirectory(temp);
        _runner = new ToolRunner(Path.Combine(temp, $"installationsmedium-{DateTime.Now:yyyyMMdd-HHmmss}.txt"));
        // The work folder defaults to the user's temp folder, so the space estimate has a drive to
        // measure from the start.
        WorkFolderBox.Text = Path.GetTempPath();
        SetStatus(t["Status.Bereit"], null);

        Closing += OnClosing;
        // The source is released only after the window has closed. OnClosing keeps the window open
        // while a build still uses it.
        Closed += async (_, _) =>
        {
            if (_source is not null)
                await _source.DisposeAsync();
        };
        // Stick detection waits until the window has loaded.
        Loaded += async (_, _) => await LoadUsbAsync();
        // Fills the updates hint once for the initial empty folder box. The handler ignores its
        // arguments, so null is passed.
        UpdateFolder_TextChanged(this, null!);
    }

    // MARK: - Herkunft

    private async void SourceIso_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Filter = DalsarioTexts.Instance["Setup.IsoFilter"],
            CheckFileExists = true,
        };
        if (dialog.ShowDialog(this) != true)
            return;

        SourceBox.Text = dialog.FileName;
        // OpenSourceAsync reads the path from SourceBox, so the box is filled first.
        await OpenSourceAsync();
    }

    private async void SourceFolder_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog();
        if (dialog.ShowDialog(this) != true)
            return;

        SourceBox.Text = dialog.FolderName;
        // OpenSourceAsync reads the path from SourceBox, so the box is filled first.
        await OpenSourceAsync();
    }

    private async void SourceBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
            await OpenSourceAsync();
    }

    /// <summary>
    /// Reopens the source from SourceBox and refills the edition list. On every path, including
    /// failure, no stale editions are left behind.
    /// </summary>
    private async Task OpenSourceAsync()
    {
        var t = DalsarioTexts.Instance;
        SourceError.Visibility = Visibility.Collapsed;
        EditionBox.ItemsSource = null;
        EditionBox.IsEnabled = false;

        // The previous source is released before the path is checked, so clearing the box and
        // pressing Enter also frees it.
        if (_source is not null)
        {
            await _source.DisposeAsync();
            _source = null;
        }

        // Strips surrounding blanks and quotes, as in a pasted path like "D:\win.iso" with quotes.
        var path = SourceBox.Text.Trim().Trim('"');
        if (path.Length == 0)
            return;

        // A progress value of -1 makes SetStatus show an indeterminate bar while the images are
        // read.
        SetStatus(t["Setup.QuelleLiest"], -1);
        try
        {
            _source = await SetupSource.OpenAsync(path, _runner);
            var editions = (await _source.ImagesAsync()).Select(i =>
                    new EditionChoice(i, t.Format("Setup.EditionZeile", i.Index, i.Name, ByteSize.Format(i.Size))))
                .ToList();
            EditionBox.ItemsSource = editions;
            // Prefers the first name ending in " Pro", ignoring case. "Windows 11 Pro" matches but
            // "Windows 11 Pro N" does not. Without a match the first edition is used, and with no
            // editions the selection is null.
            EditionBox.SelectedItem = editions.FirstOrDefault(c => c.Image.Name.EndsWith(" Pro", StringComparison.OrdinalIgnoreCase))
                                      ?? editions.FirstOrDefault();
            EditionBox.IsEnabled = editions.Count > 0;
            if (editions.Count == 0)
                ShowFieldError(SourceError, t["Setup.Fehler.KeineEdition"]);
            // The estimated need depends on the selected image size, so it is recomputed once the
            // editions are known.
            UpdateWorkSpace();
        }
        catch (FileNotFoundException)
        {
            ShowFieldError(SourceError, t["Setup.Fehler.QuelleFehlt"]);
        }
        catch (SetupToolException ex)
        {
            // Exit code -2 gets its own message for a source without an image. Any other tool
            // failure shows the tool's message.
            ShowFieldError(SourceError, ex.ExitCode == -2
                ? t["Setup.Fehler.KeinAbbild"]
                : t.Format("Setup.Fehler.Quelle", ex.Message));
        }
        finally
        {
            // The status is reset on success and on failure.
            SetStatus(t["Status.Bereit"], null);
        }
    }

    // MARK: - Optionen

    private void DriverFolder_Click(object sender, RoutedEventArgs e) => PickFolder(DriverFolderBox);

    private void UpdateFolder_Click(object sender, RoutedEventArgs e) => PickFolder(UpdateFolderBox);

    private void TargetFolder_Click(object sender, RoutedEventArgs e)
    {
        PickFolder(TargetFolderBox);
        // The folder radio is checked even if the folder dialog was cancelled.
        FolderRadio.IsChecked = true;
    }

    private void TargetIso_Click(object sender, RoutedEventArgs e)
    {
        var t = DalsarioTexts.Instance;
        // Suggests a file name from the edition's volume label, lowercased with underscores turned
        // into hyphens. Without a selected edition it suggests "windows.iso".
        var dialog = new SaveFileDialog
        {
            Filter = t["Setup.IsoFilter"],
            DefaultExt = ".iso",
            FileName = EditionBox.SelectedItem is EditionChoice c
                ? IsoWriter.VolumeLabel(c.Image.Name).ToLowerInvariant().Replace('_', '-') + ".iso"
                : "windows.iso",
            OverwritePrompt = true,
        };
        if (dialog.ShowDialog(this) != true)
            return;

        TargetIsoBox.Text = dialog.FileName;
        // Unlike the folder target, the ISO radio is only checked when a file was confirmed.
        IsoRadio.IsChecked = true;
    }

    private void WorkFolder_Click(object sender, RoutedEventArgs e) => PickFolder(WorkFolderBox);

    private void PickFolder(TextBox box)
    {
        var dialog = new OpenFolderDialog();
        // The dialog only opens in the box's folder when that folder exists.
        if (Directory.Exists(box.Text))
            dialog.InitialDirectory = box.Text;
        if (dialog.ShowDialog(this) == true)
            box.Text = dialog.FolderName;
    }

    private void UpdateFolder_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Guards against being called before the named element is assigned, for example while
        // InitializeComponent is still running.
        if (UpdateCountText is null)
            return;

        var t = DalsarioTexts.Instance;
        var updates = SetupMediaBuilder.UpdateFiles(UpdateFolderBox.Text.Trim());
        // An empty box shows the hint and a folder without update files shows "none". Otherwise
        // the count is shown with the file names, without their paths.
        UpdateCountText.Text = UpdateFolderBox.Text.Trim().Length == 0
            ? t["Setup.UpdatesHinweis"]
            : updates.Count == 0
                ? t["Setup.UpdatesKeine"]
                : t.Format("Setup.UpdatesGefunden", updates.Count,
                    string.Join(", ", updates.Select(Path.GetFileName)));
    }

    private void Edition_Changed(object sender, SelectionChangedEventArgs e) => UpdateWorkSpace();

    private void WorkFolder_TextChanged(object sender, TextChangedEventArgs e) => UpdateWorkSpace();

    /// <summary>Zeigt den freien und den benötigten Platz im Arbeitsordner.</summary>
    private void UpdateWorkSpace()
    {
        // Same guard as in UpdateFolder_TextChanged, for calls before the element exists.
        if (WorkSpaceText is null)
            return;

        var t = DalsarioTexts.Instance;
        var free = FreeSpace(WorkFolderBox.Text);
        var needed = NeededWorkSpace();
        // A missing work folder replaces the whole line. Without a selected edition the needed
        // space shows as a dash.
        WorkSpaceText.Text = free is null
            ? t["Setup.ArbeitsordnerFehlt"]
            : t.Format("Setup.ArbeitsordnerPlatz", ByteSize.Format(free.Value), needed is null ? "–" : ByteSize.Format(needed.Value));
    }

    /// <summary>Platzbedarf: das gewählte Abbild plus 12 GiB, beim ISO-Ziel plus 20 GiB.</summary>
    private long? NeededWorkSpace()
    {
        // Without an edition there is nothing to estimate, and callers show a dash.
        if (EditionBox.SelectedItem is not EditionChoice edition)
            return null;

        var sourceCopy = edition.Image.Size;
        // Example: a 5,000,000,000-byte image needs 5,000,000,000 + 12,884,901,888 =
        // 17,884,901,888 bytes, or 26,474,836,480 with the ISO target (20 GiB).
        var extra = IsoRadio?.IsChecked == true ? 20L : 12L;
        return sourceCopy + extra * 1024L * 1024L * 1024L;
    }

    private static long? FreeSpace(string folder)
    {
        try
        {
            // Measures free space on the drive root of the folder's full path. A missing folder,
            // or a path that DriveInfo or GetFullPath rejects, yields null.
            return Directory.Exists(folder)
                ? new DriveInfo(Path.GetPathRoot(Path.GetFullPath(folder))!).AvailableFreeSpace
                : null;
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private void Target_Checked(object sender, RoutedEventArgs e)
    {
        // Die Hauptaktion spiegelt das gewählte Ziel (Gefahr beim USB-Stick).
        if (StartButton is null)
            return;
        // Switching to or from the ISO target changes the estimate, so the space line is refreshed
        // as well.
        StartButton.Style = (Style)FindResource(UsbRadio.IsChecked == true ? "Dalsario.Button.Gefahr" : "Dalsario.Button.Primaer");
        UpdateWorkSpace();
    }

    private async void RefreshUsb_Click(object sender, RoutedEventArgs e) => await LoadUsbAsync();

    private async Task LoadUsbAsync()
    {
        var t = DalsarioTexts.Instance;
        try
        {
            // Only USB disks of at least MinimumStick bytes that are neither system nor boot disks
            // remain after the filter below.
            var disks = await DiskReader.ReadAsync();
            // Nur USB-Datenträger, nie der System- oder Startdatenträger.
            var sticks = disks
                .Where(d => d.BusType.Equals("USB", StringComparison.OrdinalIgnoreCase) && !d.IsSystem && !d.IsBoot && !(d.Size < MinimumStick))
                .Select(d => new UsbChoice(d, UsbText(d)))
                .ToList();
            // Replacing the list drops any earlier selection, so after a run the user may have to
            // pick the stick again.
            UsbBox.ItemsSource = sticks;
            // Nur ein einzelner, nicht zu großer Stick wird vorausgewählt; sonst muss bewusst gewählt werden.
            UsbBox.SelectedItem = sticks.Count == 1 && sticks[0].Disk.Size <= MaximumPreselectedStick ? sticks[0] : null;
            // When sticks are found the status line is left unchanged.
            if (sticks.Count == 0)
                SetStatus(t["Setup.KeinStick"], null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ManagementException)
        {
            // On a read failure the list is emptied and the error text goes to the status line.
            UsbBox.ItemsSource = null;
            SetStatus(ex.Message, null);
        }
    }

    /// <summary>
    /// Lists the partitions that have a letter or a label, such as "E: DATA" or "DATA". A disk with
    /// none of these shows the empty-stick text.
    /// </summary>
    private static string UsbText(DALSARIO.Explorer.Core.Storage.DiskInfo disk)
    {
        var t = DalsarioTexts.Instance;
        var volumes = disk.Partitions
            .Where(p => p.DriveLetter is not null || p.Label.Length > 0)
            .Select(p => (p.DriveLetter is { } letter ? letter + ": " : "") + p.Label)
            .ToList();
        return t.Format("Setup.StickZeile", disk.Number, disk.FriendlyName, ByteSize.Format(disk.Size),
            volumes.Count == 0 ? t["Setup.StickLeer"] : string.Join(", ", volumes));
    }

    // MARK: - Erstellen

    private async void Start_Click(object sender, RoutedEventArgs e)
    {
        // Each check below shows its message in StartError and stops at the first failure, so the
        // build only starts when all of them pass.
        var t = DalsarioTexts.Instance;
        StartError.Visibility = Visibility.Collapsed;
        // The settings are read again on each start, so a change made elsewhere applies without
        // reopening the window.
        if (!UserSettings.Load().AllowChanges)
        {
            ShowFieldError(StartError, t["Aendern.GesperrtFenster"]);
            return;
        }

        if (_source is null || EditionBox.SelectedItem is not EditionChoice edition)
        {
            ShowFieldError(StartError, t["Setup.Fehler.KeineQuelle"]);
            return;
        }

        var workFolder = WorkFolderBox.Text.Trim();
        var free = FreeSpace(workFolder);
        if (free is null)
        {
            ShowFieldError(StartError, t["Setup.ArbeitsordnerFehlt"]);
            return;
        }
        var needed = NeededWorkSpace();
        // Here an edition is selected, so needed has a value and the comparison is defined.
        if (free.Value < needed)
        {
            ShowFieldError(StartError, t.Format("Setup.Fehler.ArbeitPlatz", ByteSize.Format(needed.Value)));
            return;
        }

        // Exactly one of these three is set, chosen by the checked target radio. The builder
        // receives the other two as null.
        UsbTarget? target = null;
        string? folder = null;
        string? isoFile = null;

        if (IsoRadio.IsChecked == true)
        {
            isoFile = TargetIsoBox.Text.Trim().Trim('"');
            // The path must be fully qualified and its folder must exist. The name itself may
            // still lack an extension.
            if (isoFile.Length == 0 || !Path.IsPathFullyQualified(isoFile) ||
                !Directory.Exists(Path.GetDirectoryName(isoFile)))
            {
                ShowFieldError(StartError, t["Setup.Fehler.KeineIso"]);
                return;
            }
            // Example: "C:\out\win" becomes "C:\out\win.iso" before the overwrite check, so that
            // check sees the final name.
            if (!isoFile.EndsWith(".iso", StringComparison.OrdinalIgnoreCase))
                isoFile += ".iso";
            if (File.Exists(isoFile))
            {
                // Defaults to No. An existing file is deleted only after confirmation, and before
                // the build starts.
                if (MessageBox.Show(this, t.Format("Setup.IsoErsetzen", isoFile), t["Setup.ZielIso"],
                        MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
                    return;
                try
                {
                    File.Delete(isoFile);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    ShowFieldError(StartError, ex.Message);
                    return;
                }
            }
        }
        else if (UsbRadio.IsChecked == true)
        {
            if (UsbBox.SelectedItem is not UsbChoice stick)
            {
                ShowFieldError(StartError, t["Setup.Fehler.KeinStick"]);
                return;
            }
            // Defaults to No. The question shows the stick's display line so the user can
            // recognise the disk that will be overwritten.
            if (MessageBox.Show(this, t.Format("Setup.StickFrage", stick.Display), t["Setup.StickFrageTitel"],
                    MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
                return;
            // Besides the disk number, the size and serial number of the selected disk are also
            // passed on to the builder.
            target = new UsbTarget(stick.Disk.Number, stick.Disk.Size, stick.Disk.SerialNumber);
        }
        else
        {
            // The folder may be missing or empty. An empty box or a folder with any entry is
            // rejected with the same message.
            folder = TargetFolderBox.Text.Trim();
            if (folder.Length == 0 || Directory.Exists(folder) && Directory.EnumerateFileSystemEntries(folder).Any())
            {
                ShowFieldError(StartError, t["Setup.Fehler.OrdnerNichtLeer"]);
                return;
            }
        }

        // The driver folder is optional, but when given it must exist.
        var driverPath = DriverFolderBox.Text.Trim();
        if (driverPath.Length > 0 && !Directory.Exists(driverPath))
        {
            ShowFieldError(StartError, t["Setup.Fehler.TreiberOrdner"]);
            return;
        }

        // Empty driver and update boxes are passed as null rather than as empty strings.
        var options = new SetupMediaOptions(
            ImageIndex: edition.Image.Index,
            DriversFromThisPc: DriversThisPcBox.IsChecked == true,
            DriverFolder: driverPath.Length > 0 ? driverPath : null,
            UpdateFolder: UpdateFolderBox.Text.Trim() is { Length: > 0 } udf ? udf : null,
            BootDrivers: BootDriversBox.IsChecked == true,
            CleanupComponents: CleanupBox.IsChecked == true,
            WorkFolder: workFolder,
            TargetFolder: folder,
            Usb: target,
            IsoFile: isoFile,
            EditionName: edition.Image.Name);
        await RunAsync(options);
    }

    private async Task RunAsync(SetupMediaOptions options)
    {
        var t = DalsarioTexts.Instance;
        // The source is disposed when the method ends, after the finally block has set _cts back
        // to null.
        using var cts = _cts = new CancellationTokenSource();
        Form.IsEnabled = false;
        Notice.Visibility = Visibility.Collapsed;
        ProgressCard.Visibility = Visibility.Visible;
        CancelButton.IsEnabled = true;
        var started = Stopwatch.StartNew();
        // Created on the UI thread, so ShowProgress runs on that thread even though the build runs
        // on the pool.
        var progress = new Progress<SetupProgress>(ShowProgress);
        try
        {
            // Start_Click returns before this point when _source is null, so the forgiving
            // operator relies on that check.
            var result = await Task.Run(() =>
                new SetupMediaBuilder(_runner).BuildAsync(_source!, options, progress, cts.Token));

            // The base message is extended with notes for a split image, for an ISO target and for
            // any skipped updates.
            ShowNotice("Dalsario.Hinweis.Erfolg", "Dalsario.Symbol.Erfolg", t["Setup.ErledigtTitel"],
                t.Format("Setup.Erledigt", result.Target, ByteSize.Format(result.ImageSize), result.DriverCount, result.UpdateCount, result.BootDriverCount,
                    CloneWindow.Duration(started.Elapsed))
                + (result.Split ? " " + t["Setup.Geteilt"] : "")
                + (options.IsoFile is not null ? " " + t["Setup.IsoRufus"] : "")
                + (result.SkippedUpdates.Count > 0
                    ? " " + t.Format("Setup.Uebersprungen", string.Join(", ", result.SkippedUpdates))
                    : ""));
        }
        catch (OperationCanceledException)
        {
            ShowNotice("Dalsario.Hinweis.Warnung", "Dalsario.Symbol.Warnung", t["Setup.AbgebrochenTitel"], t["Setup.Abgebrochen"]);
        }
        catch (SetupSpaceException ex)
        {
            ShowNotice("Dalsario.Hinweis.Fehler", "Dalsario.Symbol.Fehler", t["Setup.FehlerTitel"],
                t.Format("Setup.Fehler.ZielPlatz", ByteSize.Format(ex.Needed), ByteSize.Format(ex.Free)));
        }
        catch (Exception ex) when (ex is SetupToolException or IOException or UnauthorizedAccessException)
        {
            ShowNotice("Dalsario.Hinweis.Fehler", "Dalsario.Symbol.Fehler", t["Setup.FehlerTitel"],
                t.Format("Setup.Fehler.Lauf", ex.Message, _runner.LogFile));
        }
        finally
        {
            // Clearing _cts first lets a close in this block pass OnClosing. The USB list is then
            // reloaded because the stick's partitions may have changed.
            _cts = null;
            ProgressCard.Visibility = Visibility.Collapsed;
            Form.IsEnabled = true;
            SetStatus(t["Status.Bereit"], null);
            await LoadUsbAsync();
            if (_closeWhenDone)
                Close();
        }
    }

    private void ShowProgress(SetupProgress p)
    {
        var t = DalsarioTexts.Instance;
        // The phase name is looked up as a text key, for example "Setup.Phase." followed by the
        // phase.
        var phase = t["Setup.Phase." + p.Phase];
        PhaseText.Text = phase;
        RunProgress.IsIndeterminate = p.Fraction is null;
        RunProgress.Value = p.Fraction ?? 0;
        // With a fraction of 0.42 and a detail, the line reads detail · 42 % (percent format of
        // the current culture). Without a fraction only the detail is shown.
        ProgressText.Text = p.Fraction is { } fraction
            ? (p.Detail.Length > 0 ? p.Detail + " · " : "") + fraction.ToString("P0", System.Globalization.CultureInfo.CurrentCulture)
            : p.Detail;
        // A missing fraction becomes -1, which SetStatus shows as an indeterminate bar.
        SetStatus(phase, p.Fraction ?? -1);
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => AskCancel();

    private bool AskCancel()
    {
        // Returning true when nothing runs lets OnClosing and the caller go ahead.
        if (_cts is null)
            return true;
        var t = DalsarioTexts.Instance;
        if (MessageBox.Show(this, t["Setup.AbbrechenFrage"], t["Setup.Abbrechen"],
                MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            return false;
        // This only requests cancellation. The run ends through the OperationCanceledException
        // branch of RunAsync, which resets the form.
        _cts?.Cancel();
        CancelButton.IsEnabled = false;
        return true;
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        if (_cts is null)
            return;
        // Closing is always refused during a run. After a confirmed cancel, RunAsync closes the
        // window once the builder has stopped.
        e.Cancel = true;
        if (AskCancel())
            _closeWhenDone = true;
    }

    // MARK: - Screenshots

    /// <summary>Für Screenshots; zeigt auch den ISO-Zielweg.</summary>
    internal void ShowIsoForSnapshot(string iso)
    {
        // Fills the ISO target and selects it, which also runs Target_Checked and updates the
        // button style and space line.
        TargetIsoBox.Text = iso;
        IsoRadio.IsChecked = true;
        // Erst nach dem Layout bis ans Ende scrollen, damit das ISO-Ziel sichtbar ist.
        Dispatcher.BeginInvoke(() => Form.ScrollToEnd(), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    // MARK: - Anzeige

    private void SetStatus(string text, double? progress)
    {
        // Null hides the bar, a negative value makes it indeterminate, and any other value is
        // shown as is.
        StatusText.Text = text;
        StatusProgress.Visibility = progress is null ? Visibility.Collapsed : Visibility.Visible;
        StatusProgress.IsIndeterminate = progress is < 0;
        StatusProgress.Value = progress is >= 0 ? progress.Value : 0;
    }

    private void ShowNotice(string style, string symbol, string title, string text)
    {
        // Style and symbol are resource keys, such as "Dalsario.Hinweis.Fehler" and
        // "Dalsario.Symbol.Fehler".
        Notice.Style = (Style)FindResource(style);
        NoticeSymbol.Text = (string)FindResource(symbol);
        NoticeTitle.Text = title;
        NoticeText.Text = text;
        Notice.Visibility = Visibility.Visible;
    }

    private static void ShowFieldError(TextBlock block, string text)
    {
        // The error stays visible until the handler that owns the field collapses it on the next
        // attempt.
        block.Text = text;
        block.Visibility = Visibility.Visible;
    }
}
