/*
 * Offers two jobs on one source disk: cloning it onto another disk, or saving it into a forensic
 * image file with a text and JSON report next to it. The constructor and the Loaded handler fill
 * the target list, split sizes and offline option, scan partitions for BitLocker and preview the
 * copy plan. Both click handlers validate the input, re-read the disks through FreshAsync and then
 * hand the work to RunAsync. RunAsync owns the one CancellationTokenSource, whose non-null value
 * marks a running job for the clone button, the cancel question and window closing. CloneAsync and
 * ForensicAsync take disks offline, copy through DiskCopier with Progress(), map unreadable
 * ranges, optionally verify, and put the online state back in their finally blocks.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Management;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Dalsario.Design;
using DALSARIO.Explorer.Core.Cloning;
using DALSARIO.Explorer.Core.FileSystem;
using DALSARIO.Explorer.Core.Hex;
using DALSARIO.Explorer.Core.Storage;
using Microsoft.Win32;
using File = System.IO.File;
using Path = System.IO.Path;

namespace DALSARIO.Explorer.Cloning;

/// <summary>Kopieren und forensische Sicherung sind eine Aufgabe; die Reiter teilen sich den Ablauf, die Daten kommen getrennt.</summary>
public partial class CloneWindow
{
    /// <summary>
    /// The disk the window was opened for. FreshAsync looks it up again by number, serial number
    /// and size before each job, so the run uses current data.
    /// </summary>
    private readonly DiskInfo _source;
    /// <summary>
    /// When false, the Loaded handler skips the BitLocker scan and the preview shows the full size
    /// without reading the disk.
    /// </summary>
    private readonly bool _canRun;
    /// <summary>
    /// Set only while RunAsync runs a job. Non-null means busy: the clone button stays disabled,
    /// and closing or cancelling asks first.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Set when the user confirmed a cancel while closing. RunAsync then closes the window once the
    /// job has unwound.
    /// </summary>
    private bool _closeWhenDone;
    /// <summary>
    /// Source of the timestamps for the snapshot note, the report's start and finish times, and the
    /// suggested image file name.
    /// </summary>
    private readonly TimeProvider _clock = TimeProvider.System;
    /// <summary>
    /// Question shown by AskCancel. RunAsync sets it per job, and the verify phases replace it so
    /// the question fits the phase that is running.
    /// </summary>
    private string _cancelQuestion = "";

    /// <summary>Versätze der Partitionen der Quelle, die mit BitLocker verschlüsselt sind.</summary>
    private HashSet<long> _bitLocker = [];

    /// <param name="canRun">
    /// Ob Klonen und forensische Sicherung auf diesem Rechner ausführbar sind. Ist das nicht der Fall,
    /// zeigen die Reiter ihren Grund; der Plan bleibt sichtbar.
    /// </param>
    public CloneWindow(DiskInfo source, IReadOnlyList<DiskInfo> disks, bool canRun = true)
    {
        _source = source;
        _canRun = canRun;
        InitializeComponent();
        var t = DalsarioTexts.Instance;
        var culture = CultureInfo.CurrentCulture;

        Title = t.Format("Klon.Fenstertitel", source.Number);
        Heading.Text = t.Format("Datentraeger.Titel", source.Number, source.FriendlyName);
        SourceText.Text = Describe(source);
        ShowNotice("Dalsario.Hinweis", "Dalsario.Symbol.Hinweis", t["Klon.NurLesenTitel"], t["Klon.NurLesen"]);

        // Every disk except the source becomes a choice. Blocked disks stay in the list with their
        // block reason appended, so the user sees why they can't be picked.
        var targets = disks.Where(d => d.Number != source.Number)
            .Select(d =>
            {
                var block = CloneRules.CheckClone(source, d);
                var display = t.Format("Datentraeger.Titel", d.Number, d.FriendlyName) + " · " + ByteSize.Format(d.Size, culture);
                return new TargetChoice(d, block, block == CloneBlock.None ? display : display + " – " + t["Klon.Sperre." + block]);
            })
            .ToList();
        TargetBox.ItemsSource = targets;
        // Preselects the first allowed target. If there is none, the selection is null and
        // UpdateTarget leaves the clone button off.
        TargetBox.SelectedItem = targets.FirstOrDefault(c => c.IsAllowed);
        // Three cases: no other disk at all, at least one fitting disk, or only unfitting disks,
        // which are then listed with their reasons under the hint.
        TargetHint.Text = targets.Count == 0 ? t["Klon.KeinZiel"]
            : targets.Any(c => c.IsAllowed) ? t.Format("Klon.ZielHinweis", source.Size)
            : t.Format("Klon.KeinPassendesZiel", ByteSize.Format(source.Size, culture), source.Size)
                + Environment.NewLine + string.Join(Environment.NewLine, targets.Select(c => "   " + c.Display));
        // Shown when the source needs shadow copies, the same condition CloneAsync uses to copy
        // while the disk is in use.
        LiveHint.Visibility = CloneRules.NeedsSnapshot(source) ? Visibility.Visible : Visibility.Collapsed;
        // Must run after ItemsSource and SelectedItem are set, because it reads the selected
        // choice to build the loss text and confirmation label.
        UpdateTarget();

        // A segment size of 0 means one image file. The other two sizes are passed to ImageFile as
        // the split size.
        SplitBox.ItemsSource = new[]
        {
            new SplitChoice(0, t["Forensik.Teilen.Nein"]),
            new SplitChoice(CloneRules.TwoGiB, t["Forensik.Teilen.Zwei"]),
            new SplitChoice(CloneRules.Fat32SegmentSize, t["Forensik.Teilen.Fat32"]),
        };
        // Selecting an item raises SplitBox_SelectionChanged and so UpdateSpace, which returns
        // early while SpaceText does not exist yet.
        SplitBox.SelectedIndex = 0;

        // Nicht auf einem Datenträger, den das System selbst verwendet — dann bleibt das Häkchen
        // aus, aber das Feld zeigt weiter, mit welcher Erwartung die Abbildung steht.
        if (!CloneRules.CanTakeOffline(source))
        {
            // The box is forced off and disabled. Forensic_Click also checks CanTakeOffline again
            // on the fresh disk data.
            OfflineBox.IsChecked = false;
            OfflineBox.IsEnabled = false;
            OfflineHint.Text = t["Forensik.OfflineNichtMoeglich"];
        }
        // Fills the space line once, because the path box may still be empty and raise no change
        // event.
        UpdateSpace();
        SetStatus(t["Status.Bereit"]);
        // Hooked so that closing during a job asks to cancel instead of closing at once.
        Closing += OnClosing;
        // The BitLocker scan runs before the preview because the preview reads _bitLocker to
        // reduce the shown size of encrypted partitions.
        Loaded += async (_, _) =>
        {
            // BitLocker am Anfang der Partitionen erkennen; dazu muss der Datenträger lesbar sein.
            if (_canRun)
            {
                try
                {
                    // Read-only handle, disposed right after the scan so it is not held open
                    // during the preview.
                    using var disk = OpenDisk(_source, writable: false);
                    ShowBitLocker(disk);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
            await ShowPreviewAsync();
        };
    }

    private void TargetBox_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateTarget();

    private void ConfirmBox_TextChanged(object sender, TextChangedEventArgs e) => UpdateCloneButton();

    /// <summary>Greift erst, wenn das Fenster fertig geladen ist; davor fehlen Liste, Quelle und Knopf.</summary>
    private async void Scope_Checked(object sender, RoutedEventArgs e)
    {
        // Radio buttons can raise Checked while the XAML is being built, before the source and
        // controls this method needs are ready.
        if (IsLoaded) await ShowPreviewAsync();
    }

    /// <summary>
    /// Runs on every target change. It clears the error and the typed confirmation, so a word typed
    /// for an earlier target can't confirm a new one.
    /// </summary>
    private void UpdateTarget()
    {
        var t = DalsarioTexts.Instance;
        CloneError.Visibility = Visibility.Collapsed;
        ConfirmBox.Text = "";
        var target = TargetBox.SelectedItem as TargetChoice;
        if (target is null || !target.IsAllowed)
        {
            TargetLoss.Visibility = Visibility.Collapsed;
            ConfirmLabel.Text = t["Klon.BestaetigenOhneZiel"];
            UpdateCloneButton();
            return;
        }
        // Lists the target's partitions, all of which the clone overwrites. An empty list gets its
        // own "target is empty" text.
        var lost = target.Disk.Partitions.Select(DescribePartition).ToList();
        TargetLoss.Text = lost.Count == 0
            ? t["Klon.ZielLeer"]
            : t.Format("Klon.ZielVerlust", string.Join(" · ", lost));
        TargetLoss.Visibility = Visibility.Visible;
        // The label names the exact word to type, from ConfirmWord, so it matches the check in
        // UpdateCloneButton.
        ConfirmLabel.Text = t.Format("Klon.Bestaetigen", ConfirmWord(target.Disk));
        UpdateCloneButton();
    }

    private void BitLockerBox_Click(object sender, RoutedEventArgs e) => UpdateCloneButton();

    /// <summary>
    /// Der Knopf bleibt aus, solange ein Ablauf läuft, das Ziel nicht passt, das Bestätigungswort nicht stimmt oder BitLocker
    /// ohne Bestätigung bleiben soll. Die Prüfung beim Start ist es, die die Fehler sowieso fängt.
    /// </summary>
    private void UpdateCloneButton()
    {
        // All four conditions must hold. For example, if the BitLocker panel is visible and its
        // box is unchecked, the button stays disabled even with a valid target and word.
        CloneButton.IsEnabled = _cts is null
            && TargetBox.SelectedItem is TargetChoice { IsAllowed: true } target
            && string.Equals(ConfirmBox.Text.Trim(), ConfirmWord(target.Disk), StringComparison.OrdinalIgnoreCase)
            && (BitLockerPanel.Visibility != Visibility.Visible || BitLockerBox.IsChecked == true);
    }

    /// <summary>
    /// Reads the first sector of each partition and keeps the offsets of those that
    /// CloneRules.IsBitLocker recognises. It does this only for sources that need snapshots, the
    /// in-use case.
    /// </summary>
    private void ShowBitLocker(IByteSource disk)
    {
        if (!CloneRules.NeedsSnapshot(_source)) return;
        // The buffer holds at least 512 bytes, and more on disks with larger sectors, such as
        // 4096. A hit requires that at least 512 bytes were actually read.
        var sector = new byte[Math.Max(512, disk.SectorSize)];
        List<PartitionInfo> hits = [];
        foreach (var p in _source.Partitions)
        {
            try
            {
                // A read error on one partition skips only that partition. The others are still
                // checked.
                if (disk.Read(p.Offset, sector) >= 512 && CloneRules.IsBitLocker(sector)) hits.Add(p);
            }
            catch (IOException) { }
        }
        // Replaces the whole set, so a repeated scan can't keep stale offsets.
        _bitLocker = hits.Select(p => p.Offset).ToHashSet();
        // Without hits the panel stays hidden, and UpdateCloneButton does not require the
        // BitLocker checkbox.
        if (hits.Count == 0) return;
        BitLockerText.Text = DalsarioTexts.Instance.Format("Klon.BitLocker",
            string.Join(", ", hits.Select(DescribePartition)));
        BitLockerPanel.Visibility = Visibility.Visible;
        // The panel is now visible, so the button is re-evaluated and needs the BitLocker box
        // checked.
        UpdateCloneButton();
    }

    /// <summary>
    /// Uses the serial number when the disk reports one. Otherwise it uses a localized word built
    /// from the disk number.
    /// </summary>
    private static string ConfirmWord(DiskInfo disk) =>
        disk.SerialNumber.Length > 0 ? disk.SerialNumber : DalsarioTexts.Instance.Format("Klon.BestaetigenWort", disk.Number);

    /// <summary>
    /// Shows the plan text for the current scope. Full mode, or a machine that can't run the job,
    /// just shows the whole disk size without reading anything.
    /// </summary>
    private async Task ShowPreviewAsync()
    {
        var t = DalsarioTexts.Instance;
        var culture = CultureInfo.CurrentCulture;
        if (FullRadio.IsChecked == true || !_canRun)
        {
            PlanText.Text = t.Format("Klon.PlanAlles", ByteSize.Format(_source.Size, culture));
            return;
        }
        PlanText.Text = t["Klon.PlanRechnet"];
        try
        {
            // The allocation map reads the disk, so it is built on a worker thread with its own
            // read-only handle.
            var plan = await Task.Run(() =>
            {
                using var disk = OpenDisk(_source, writable: false);
                return BuildPlan(disk, _source);
            });
            var total = plan.TotalBytes;
            // Each plan entry is matched to a source partition by offset to get its display name.
            // If nothing matches, the name is empty.
            var described = plan.Partitions.Select(p =>
            {
                var partition = _source.Partitions.FirstOrDefault(x => x.Offset == p.Offset);
                var name = partition is null ? "" : DescribePartition(partition);
                // For a BitLocker partition the plan copies whole, the known free space is
                // subtracted for display only. A 100 GB partition with 40 GB free shows 60 GB, and
                // the total drops by 40 GB, while the plan itself is unchanged.
                if (!p.UsedOnly && _bitLocker.Contains(p.Offset) && partition?.FreeSpace is { } free)
                {
                    total -= free;
                    return t.Format("Klon.PlanPartitionBitLocker", name, ByteSize.Format(p.Size - free, culture));
                }
                return p.UsedOnly
                    ? t.Format("Klon.PlanPartitionBelegt", name, ByteSize.Format(p.CopyBytes, culture), ByteSize.Format(p.Size, culture))
                    : t.Format("Klon.PlanPartitionGanz", name, ByteSize.Format(p.Size, culture));
            }).ToList();
            PlanText.Text = t.Format("Klon.PlanBelegt", ByteSize.Format(total, culture), ByteSize.Format(_source.Size, culture))
                + Environment.NewLine + string.Join(Environment.NewLine, described);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A read failure replaces the plan text with the error message. The window stays
            // usable.
            PlanText.Text = t.Format("Klon.PlanFehler", ex.Message);
        }
    }

    // --- Klonen --------------------------------------------------------------

    private async void Clone_Click(object sender, RoutedEventArgs e)
    {
        // Guards against a click arriving while the selection is empty or blocked.
        if (TargetBox.SelectedItem is not TargetChoice { IsAllowed: true } selected) return;
        var t = DalsarioTexts.Instance;
        CloneError.Visibility = Visibility.Collapsed;
        // Settings are reloaded on each click, so a change made elsewhere since the window opened
        // takes effect.
        if (!UserSettings.Load().AllowChanges)
        {
            ShowFieldError(CloneError, t["Aendern.GesperrtFenster"]);
            return;
        }

        // Kurz vor dem eigentlichen Beginn nachsehen, ob es noch passt; der Start prüft das selbst noch einmal.
        var (source, target) = await FreshAsync(selected.Disk);
        // A missing disk or a new block reason aborts with the "changed" message instead of
        // cloning stale data.
        if (source is null || target is null || CloneRules.CheckClone(source, target) != CloneBlock.None)
        {
            ShowFieldError(CloneError, t["Klon.Fehler.Geaendert"]);
            return;
        }
        var question = t.Format("Klon.Frage", t.Format("Datentraeger.Titel", target.Number, target.FriendlyName),
            ByteSize.Format(target.Size, CultureInfo.CurrentCulture), t.Format("Datentraeger.Titel", source.Number, source.FriendlyName));
        // Cancel is the default answer, so pressing Enter does not start the overwrite.
        if (MessageBox.Show(this, question, t["Klon.FrageTitel"], MessageBoxButton.OKCancel,
                MessageBoxImage.Warning, MessageBoxResult.Cancel) != MessageBoxResult.OK) return;
        // Options are read on the UI thread before RunAsync disables the tabs and the work runs.
        var usedOnly = UsedOnlyRadio.IsChecked == true;
        var verify = CloneVerifyBox.IsChecked == true;
        var online = OnlineBox.IsChecked == true;
        await RunAsync(t["Klon.AbbrechenFrage"], ct => CloneAsync(source, target, usedOnly, verify, online, ct));
    }

    /// <summary>
    /// Quelle nur lesend; im laufenden Betrieb über Schattenkopien. Verschwindet eine davon während
    /// des Kopierens, gilt der Klon als fehlgeschlagen.
    /// </summary>
    private async Task CloneAsync(DiskInfo source, DiskInfo target, bool usedOnly, bool verify, bool online,
        CancellationToken ct)
    {
        var t = DalsarioTexts.Instance;
        var culture = CultureInfo.CurrentCulture;
        var live = CloneRules.NeedsSnapshot(source);
        // True only if this run took the source offline. The finally block then brings it back
        // online, and only in that case.
        var sourceOffline = false;
        var shadows = new List<ShadowCopy>();
        var volumes = new List<DiskByteSource>();
        // Partitions that could not get a shadow copy but were not fatal. They are named in the
        // final message.
        var withoutShadow = new List<string>();
        try
        {
            SetPhase(t["Klon.PhaseVorbereiten"]);
            // An in-use source stays online and is read through shadow copies. The target is taken
            // offline in every case. TakeOfflineAsync returns false for a disk that is already
            // offline.
            if (!live) sourceOffline = await TakeOfflineAsync(source);
            await TakeOfflineAsync(target);
            using var raw = OpenDisk(source, writable: false);
            using var writer = OpenDisk(target, writable: true);
            // Both handles are already cut to whole sectors, so this compares the usable lengths.
            if (writer.Length < raw.Length)
                throw new IOException(t["Klon.Sperre.TargetTooSmall"]);
            // Without snapshots, planning, copying and comparing all read the raw disk.
            IByteSource reader = raw;
            // Overwritten after the shadow copies exist. Without snapshots it stays unused, since
            // ExtraLive is only added for live runs.
            var snapshotAt = _clock.GetLocalNow();
            if (live)
            {
                SetPhase(t["Klon.PhaseSchattenkopie"]);
                List<Overlay> overlays = [];
                foreach (var partition in CloneRules.SnapshotPartitions(source))
                {
                    try
                    {
                        // Creating a shadow copy is not cancellable here. It runs on a worker
                        // thread with CancellationToken.None.
                        var shadow = await Task.Run(() => ShadowCopy.Create(partition.VolumePath), CancellationToken.None);
                        shadows.Add(shadow);
                        var volume = DiskByteSource.OpenVolume(shadow.DevicePath, source.LogicalSectorSize, DescribePartition(partition));
                        volumes.Add(volume);
                        // The overlay length is the partition size rounded down to whole logical
                        // sectors and capped at the shadow volume's length. For example,
                        // 1,000,000,300 bytes with 512-byte sectors gives 1,000,000,000.
                        var length = Math.Min(volume.Length, partition.Size / source.LogicalSectorSize * source.LogicalSectorSize);
                        // Maps the partition's byte range on the disk to the shadow volume,
                        // starting at the partition offset.
                        overlays.Add(new Overlay(partition.Offset, length, volume));
                    }
                    catch (IOException ex) when (!IsWindowsPartition(partition))
                    {
                        withoutShadow.Add(DescribePartition(partition) + " (" + ShadowMessage(ex) + ")");
                    }
                    catch (IOException ex)
                    {
                        throw new IOException(t.Format("Klon.Fehler.Schattenkopie", DescribePartition(partition), ShadowMessage(ex)), ex);
                    }
                }
                // The snapshot time is taken after all shadow copies exist and is reported as the
                // state of the clone.
                snapshotAt = _clock.GetLocalNow();
                // Prüfung, Plan und Kopieren gegen dieselben Bytes — eine Mitte der Prüfung geänderte Stelle
                // bliebe sonst unverglichen.
                reader = new OverlayByteSource(raw, overlays);
            }

            SetPhase(t["Klon.PhasePlan"]);
            // The used-only plan is built from the same reader as the copy, so it describes the
            // snapshot and not the changing live disk. Full mode copies the whole raw length.
            var plan = usedOnly
                ? await Task.Run(() => BuildPlan(reader, source), CancellationToken.None)
                : CopyPlan.Full(raw.Length);
            SetPhase(t.Format("Klon.PhaseKopieren", ByteSize.Format(plan.TotalBytes, culture)));
            var copy = await DiskCopier.CopyAsync(reader, writer, plan.Ranges, new CopyOptions(), Progress(), ct);
            // The target's partition table has changed, so the layout is refreshed even when the
            // copy was cancelled.
            writer.RefreshLayout();
            // A cancelled copy shows only a warning and returns. The finally block still releases
            // the shadow copies and brings the source back online.
            if (copy.Cancelled)
            {
                ShowNotice("Dalsario.Hinweis.Warnung", "Dalsario.Symbol.Warnung", t["Klon.AbgebrochenTitel"], t["Klon.Abgebrochen"]);
                return;
            }
            // Unreadable ranges are mapped to partitions and files before the verify step, and the
            // list is shown in the bad-spot card.
            if (copy.BadRanges.Count > 0)
            {
                SetPhase(t["Klon.PhaseZuordnen"]);
                ShowBadSpots(await Task.Run(() => BadSpotLocator.Locate(reader, PartitionsOf(source), copy.BadRanges,
                    CancellationToken.None)), source);
            }
            // If any shadow copy disappeared, the bytes read may not all come from one snapshot,
            // so the clone is reported as failed.
            if (shadows.Any(s => !s.StillExists())) throw new IOException(t["Klon.Fehler.SchattenkopieWeg"]);

            // Stays null when verification is off. The checks below treat that as "no difference
            // found".
            CopyResult? check = null;
            if (verify)
            {
                // From here a cancel stops the comparison, not the copy, so the question changes
                // accordingly.
                _cancelQuestion = t["Klon.AbbrechenFrageVergleich"];
                SetPhase(t["Klon.PhaseVergleichen"]);
                check = await DiskCopier.CompareAsync(reader, writer, plan.Ranges, new CopyOptions(), Progress(), ct);
            }
            // GPT-Sicherheitskopie an das Ende eines größeren Zieles setzen — auch ohne Prüfung.
            {
                var extra = "";
                // Runs when the target is larger and no difference was found, including when
                // nothing was compared. For GPT disks the backup table is moved to the target's
                // end. The size difference is reported for every style.
                if (writer.Length > raw.Length && check?.FirstDifference is null)
                {
                    if (source.Style == PartitionStyle.Gpt)
                    {
                        SetPhase(t["Klon.PhaseTabelle"]);
                        await Task.Run(() => GptLayout.MoveBackupToEnd(writer), CancellationToken.None);
                        writer.RefreshLayout();
                    }
                    extra += t.Format("Klon.ExtraGroesser", ByteSize.Format(writer.Length - raw.Length, culture));
                }
                // The target is brought online only when the clone matched or was not compared,
                // and only if the option was chosen. Otherwise it stays offline.
                if (check?.FirstDifference is null)
                {
                    // Null means the option was off, which yields the "left offline" text. A
                    // failed result shows the localized storage error.
                    var onlineResult = online ? await Task.Run(() => StorageAdmin.SetOffline(target.Number, false), CancellationToken.None) : null;
                    extra += onlineResult is null ? t["Klon.ExtraOffline"]
                        : onlineResult.Succeeded ? t["Klon.ExtraOnline"]
                        : t.Format("Klon.ExtraOnlineFehler", t["Speicher.Fehler." + onlineResult.Error]);
                }
                // Live clones state the snapshot time. In-use BitLocker partitions add their own
                // note.
                if (live) extra += t.Format("Klon.ExtraLive", snapshotAt.ToString("t", culture));
                if (live && _bitLocker.Count > 0) extra += t["Klon.ExtraBitLocker"];
                if (withoutShadow.Count > 0)
                {
                    extra += t.Format("Klon.ExtraOhneSchattenkopie", string.Join("; ", withoutShadow));
                }
                // The reported duration covers copying plus comparing.
                var duration = Duration(copy.Elapsed + (check?.Elapsed ?? TimeSpan.Zero));
                // A difference wins over every other result and stops before the success or
                // bad-sector messages.
                if (check?.FirstDifference is { } first)
                {
                    ShowNotice("Dalsario.Hinweis.Fehler", "Dalsario.Symbol.Fehler", t["Klon.AbweichungTitel"], t.Format("Klon.Abweichung", first));
                    return;
                }
                // The bad byte count is shown in sectors, so 4096 bad bytes on 512-byte sectors
                // reads as 8. The Math.Max guards against a sector size of 0.
                if (copy.BadRanges.Count > 0)
                {
                    ShowNotice("Dalsario.Hinweis.Warnung", "Dalsario.Symbol.Warnung", t["Klon.LesefehlerTitel"],
                        t.Format("Klon.Lesefehler", copy.BadBytes / Math.Max(1, source.LogicalSectorSize), FormatBad(copy.BadRanges)) + extra);
                    return;
                }
                // Tells whether the comparison was skipped, cancelled part way, or finished
                // without a difference.
                var detail = check is null ? t["Klon.NichtVerglichen"] : check.Cancelled ? t["Klon.VergleichAbgebrochen"] : t["Klon.Verglichen"];
                ShowNotice("Dalsario.Hinweis.Erfolg", "Dalsario.Symbol.Erfolg", t["Klon.ErledigtTitel"],
                    t.Format("Klon.Erledigt", ByteSize.Format(copy.BytesDone, culture), duration, detail) + extra);
            }
        }
        finally
        {
            // The volume handles are closed before the shadow copies they read from are deleted.
            foreach (var volume in volumes) volume.Dispose();
            if (shadows.Count > 0)
            {
                // Deleting shadow copies can take time, so it runs on a worker thread and can't be
                // cancelled.
                await Task.Run(() => shadows.ForEach(s => s.Dispose()), CancellationToken.None);
            }
            if (sourceOffline) await Task.Run(() => StorageAdmin.SetOffline(source.Number, false), CancellationToken.None);
        }
    }

    /// <summary>
    /// Flattens the partitions into the tuple list that BadSpotLocator.Locate takes.
    /// </summary>
    private static List<(int Number, long Offset, long Size)> PartitionsOf(DiskInfo disk) =>
        disk.Partitions.Select(p => (p.Number, p.Offset, p.Size)).ToList();

    /// <summary>
    /// The card is hidden again when no spots were found, because RunAsync only clears it at the
    /// start of a job.
    /// </summary>
    private void ShowBadSpots(IReadOnlyList<BadSpot> spots, DiskInfo disk)
    {
        BadList.Text = string.Join(Environment.NewLine, spots.Select(s => DescribeBadSpot(s, disk)));
        BadCard.Visibility = spots.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    internal static string DescribeBadSpot(BadSpot spot, DiskInfo disk)
    {
        var t = DalsarioTexts.Instance;
        var culture = CultureInfo.CurrentCulture;
        // A spot with a partition number that is found on the disk names that partition. Otherwise
        // it gets the "outside partitions" text.
        var place = spot.Partition is { } number && disk.Partitions.FirstOrDefault(p => p.Number == number) is { } p
            ? DescribePartitionShort(p)
            : t["Klon.FehlerAusserhalb"];
        // Spots outside any partition add no file text. Spots inside one list their files, or a
        // "no file" text when none were found.
        var files = spot.Partition is null ? "" : spot.Files.Count > 0
            ? string.Join("; ", spot.Files)
            : t["Klon.FehlerKeineDatei"];
        var line = t.Format("Klon.FehlerZeile", spot.Offset, ByteSize.Format(spot.Length, culture), place);
        return files.Length > 0 ? line + " · " + files : line;
    }

    private static string DescribePartitionShort(PartitionInfo partition)
    {
        var d = DalsarioTexts.Instance.Format("Klon.Partition", partition.Number);
        if (partition.DriveLetter is not { } letter) return d;
        return $"{d} ({letter}:)";
    }

    /// <summary>
    /// Startpartition oder die Partition mit dem Windows-Verzeichnis — ohne Schattenkopie lässt sie
    /// sich im laufenden Betrieb nicht klonen.
    /// </summary>
    private static bool IsWindowsPartition(PartitionInfo partition)
    {
        // The boot partition, or the partition whose drive letter matches the first character of
        // the system directory, for example 'C' from a system directory on C:.
        if (partition.IsBoot) return true;
        if (partition.DriveLetter is not { } letter) return false;
        return char.ToUpperInvariant(Environment.SystemDirectory[0]) == letter;
    }

    /// <summary>Meldung zu einer Schattenkopie — bekannte VSS-Codes (<see cref="ShadowCopyException"/>) mit eigenem Text, sonst allgemein mit Code.</summary>
    private static string ShadowMessage(Exception ex)
    {
        var t = DalsarioTexts.Instance;
        // Exceptions other than ShadowCopyException keep their own message.
        if (ex is not ShadowCopyException { Code: var code }) return ex.Message!;
        // Only these three VSS codes have their own localized text. Any other code is shown as a
        // number inside the general text.
        var known = code is 6 or 11 or 12;
        return known ? t["Klon.Vss." + code.ToString(CultureInfo.InvariantCulture)] : t.Format("Klon.Vss.Allgemein", code);
    }

    // --- Forensik ------------------------------------------------------------

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var t = DalsarioTexts.Instance;
        // Builds a default name from the disk number, the serial number or a fixed placeholder,
        // and a local timestamp formatted as yyyyMMdd-HHmm with the invariant culture.
        var serial = _source.SerialNumber.Length > 0 ? _source.SerialNumber : "ohneSerie";
        var name = string.Create(CultureInfo.InvariantCulture, $"Datentraeger{_source.Number}_{serial}_{_clock.GetLocalNow():yyyyMMdd-HHmm}.dd");
        var dialog = new SaveFileDialog
        {
            Title = t["Forensik.DateiWaehlen"],
            Filter = t["Forensik.Filter"],
            FileName = string.Concat(name.Split(Path.GetInvalidFileNameChars())),
            OverwritePrompt = true,
        };
        // Setting the text raises ImagePath_TextChanged, which updates the free-space line.
        if (dialog.ShowDialog(this) == true) ImagePathBox.Text = dialog.FileName;
    }

    private void ImagePath_TextChanged(object sender, TextChangedEventArgs e) => UpdateSpace();
    private void SplitBox_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateSpace();

    private void UpdateSpace()
    {
        // Change events can fire while the XAML is still loading, before SpaceText exists.
        if (SpaceText is null) return;
        var t = DalsarioTexts.Instance;
        var culture = CultureInfo.CurrentCulture;
        var needed = ByteSize.Format(_source.Size, culture);
        // The needed size is always the whole source disk. An unknown free space shows the needed
        // size alone.
        SpaceText.Text = FreeSpace(ImagePathBox.Text) is { } free
            ? t.Format("Forensik.Platz", needed, ByteSize.Format(free, culture))
            : t.Format("Forensik.PlatzUnbekannt", needed);
    }

    private async void Forensic_Click(object sender, RoutedEventArgs e)
    {
        var t = DalsarioTexts.Instance;
        ForensicError.Visibility = Visibility.Collapsed;
        var path = ImagePathBox.Text.Trim();
        // No selection falls back to 0, meaning one unsplit file.
        var segment = (SplitBox.SelectedItem as SplitChoice)?.SegmentSize ?? 0;
        // The image length matches OpenDisk, which is the disk size rounded down to whole logical
        // sectors.
        var bytes = _source.Size / _source.LogicalSectorSize * _source.LogicalSectorSize;
        string? problem = null;
        // The checks run in order and only the first failure is reported: the path itself, an
        // image on the source disk, existing segment files, then free space.
        if (path.Length == 0 || !Path.IsPathFullyQualified(path) || !Directory.Exists(Path.GetDirectoryName(path)))
            problem = t["Forensik.Fehler.Pfad"];
        else if (CloneRules.IsOnDisk(path, _source))
            problem = t["Forensik.Fehler.AufQuelle"];
        else if (ImageFile.PathsFor(path, bytes, segment).FirstOrDefault(File.Exists) is { } existing)
            problem = t.Format("Forensik.Fehler.Vorhanden", existing);
        else if (FreeSpace(path) is { } free && free < bytes + 16L * 1024 * 1024)
            problem = t["Forensik.Fehler.Platz"];
        if (problem is not null) { ShowFieldError(ForensicError, problem); return; }

        // Only the source is re-read. A forensic run has no target disk.
        var (source, _) = await FreshAsync(null);
        if (source is null) { ShowFieldError(ForensicError, t["Klon.Fehler.Geaendert"]); return; }
        var details = new ForensicCase(CaseBox.Text.Trim(), EvidenceBox.Text.Trim(), ExaminerBox.Text.Trim(), DescriptionBox.Text.Trim());
        // The fresh source must still allow going offline, even when the checkbox was ticked
        // earlier.
        var offline = OfflineBox.IsChecked == true && CloneRules.CanTakeOffline(source);
        var verify = ImageVerifyBox.IsChecked == true;
        await RunAsync(t["Forensik.AbbrechenFrage"], ct => ForensicAsync(source, path, segment, details, offline, verify, ct));
    }

    /// <summary>
    /// Sichert den ganzen Datenträger in eine Abbilddatei, wahlweise geteilt, und legt einen Bericht als
    /// Text und JSON daneben. Bei einem Abbruch werden die angefangenen Abbilddateien gelöscht.
    /// </summary>
    private async Task ForensicAsync(DiskInfo source, string path, long segment, ForensicCase details, bool offline,
        bool verify, CancellationToken ct)
    {
        var t = DalsarioTexts.Instance;
        // True only if this run took the source offline, so the finally block restores only what
        // this run changed.
        var wasOffline = false;
        try
        {
            SetPhase(t["Forensik.PhaseVorbereiten"]);
            if (offline) wasOffline = await TakeOfflineAsync(source);
            // Taken after going offline and before reading, so the report's start time covers the
            // whole copy.
            var started = _clock.GetLocalNow();
            IReadOnlyList<BadSpot>? badSpots = null;
            IReadOnlyList<string> paths;
            CopyResult copy;
            // The reader and the image writer are closed at the end of this block, before the
            // image is deleted, re-read for verification or described in the report.
            using (var reader = OpenDisk(source, writable: false))
            {
                var length = reader.Length;
                using var image = ImageFile.Create(path, length, segment);
                // Kept outside the block for deleting, verifying and the report's file list.
                paths = image.Paths;
                SetPhase(t.Format("Forensik.PhaseSichern", ByteSize.Format(length, CultureInfo.CurrentCulture)));
                // One range covering the whole disk, with hashing on. The report's hashes come
                // from this pass.
                copy = await DiskCopier.CopyAsync(reader, image, [new ByteRange(0, length)],
                    new CopyOptions(Hash: true), Progress(), ct);
                // Der Bericht nennt auch die unlesbaren Stellen, zugeordnet wie beim Klonen.
                if (!copy.Cancelled && copy.BadRanges.Count > 0)
                {
                    SetPhase(t["Klon.PhaseZuordnen"]);
                    var bad = copy.BadRanges;
                    badSpots = await Task.Run(() => BadSpotLocator.Locate(reader, PartitionsOf(source), bad,
                        CancellationToken.None));
                    ShowBadSpots(badSpots, source);
                }
            }
            // Without hashes no report can be written, so this case is treated like a cancel and
            // every segment file created is deleted.
            if (copy.Cancelled || copy.Hashes is null)
            {
                foreach (var file in paths) File.Delete(file);
                ShowNotice("Dalsario.Hinweis.Warnung", "Dalsario.Symbol.Warnung", t["Forensik.AbgebrochenTitel"], t["Forensik.Abgebrochen"]);
                return;
            }
            CopyHashes? verified = null;
            if (verify)
            {
                _cancelQuestion = t["Forensik.AbbrechenFragePruefen"];
                SetPhase(t["Forensik.PhasePruefen"]);
                using var check = ImageFile.Open(paths);
                // Copying to a null target only reads and hashes the image files, giving hashes
                // for the report to compare with the ones taken while saving.
                verified = (await DiskCopier.CopyAsync(check, null, [new ByteRange(0, check.Length)], new CopyOptions(Hash: true), Progress(), ct)).Hashes;
            }
            // The product version is the informational version up to any '+'. If the attribute is
            // missing, it is an empty string.
            var record = new ForensicRecord("DALSARIO.Explorer",
                typeof(CloneWindow).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0] ?? "",
                Environment.MachineName, Environment.OSVersion.VersionString, details,
                new ForensicSource(source.Number, source.FriendlyName, source.SerialNumber, source.BusType,
                    copy.BytesDone, source.LogicalSectorSize, source.Style.ToString(), wasOffline || source.IsOffline),
                Files: [.. paths.Select(Path.GetFileName).OfType<string>()],
                SegmentSize: paths.Count > 1 ? segment : 0,
                StartedAt: started, FinishedAt: _clock.GetLocalNow(), Hashes: copy.Hashes, BadRanges: copy.BadRanges,
                VerifyHashes: verified, BadSpots: badSpots);
            // The reports get the image's path without its extension, and FreePath adds " (2)" and
            // up rather than overwrite existing reports.
            var basePath = Path.Combine(Path.GetDirectoryName(path)!, Path.GetFileNameWithoutExtension(path));
            var txtPath = FreePath(basePath + ".txt");
            await File.WriteAllTextAsync(txtPath, ForensicReportText.Build(record, source), Encoding.UTF8);
            await File.WriteAllTextAsync(FreePath(basePath + ".json"), record.ToJson());
            // Verified false means the re-read hashes differ, and that outranks read errors.
            // Otherwise the success text names the SHA-256 and the report file.
            if (record.Verified == false) ShowNotice("Dalsario.Hinweis.Fehler", "Dalsario.Symbol.Fehler", t["Forensik.AbweichungTitel"], t["Forensik.Abweichung"]);
            else if (copy.BadRanges.Count > 0) ShowNotice("Dalsario.Hinweis.Warnung", "Dalsario.Symbol.Warnung", t["Forensik.LesefehlerTitel"],
                t.Format("Forensik.Lesefehler", copy.BadBytes / Math.Max(1, source.LogicalSectorSize), Path.GetFileName(txtPath)));
            else ShowNotice("Dalsario.Hinweis.Erfolg", "Dalsario.Symbol.Erfolg", t["Forensik.ErledigtTitel"],
                t.Format("Forensik.Erledigt", record.Verified == true ? t["Forensik.Geprueft"] : t["Forensik.NichtGeprueft"], copy.Hashes.Sha256, Path.GetFileName(txtPath)));
            // Opens Explorer with the text report selected. The returned process object is only
            // disposed.
            Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + txtPath + "\"") { UseShellExecute = true })?.Dispose();
        }
        finally
        {
            // Brings the source back online even after a failure or cancel, but only if this run
            // took it offline.
            if (wasOffline) await Task.Run(() => StorageAdmin.SetOffline(source.Number, false), CancellationToken.None);
        }
    }

    // --- Ablauf --------------------------------------------------------------

    private async Task RunAsync(string cancelQuestion, Func<CancellationToken, Task> work)
    {
        var t = DalsarioTexts.Instance;
        // The token source lives only for this job. _cts is cleared in finally before the using
        // statement disposes it.
        using var cts = new CancellationTokenSource();
        _cts = cts;
        _cancelQuestion = cancelQuestion;
        // Disabling the tabs stops a second job from starting and freezes the options while this
        // one runs.
        Tabs.IsEnabled = false;
        CancelButton.IsEnabled = true;
        // Resets the notice and bad-spot card left from an earlier job.
        ShowNotice("Dalsario.Hinweis", "Dalsario.Symbol.Hinweis", t["Klon.NurLesenTitel"], t["Klon.NurLesen"]);
        BadCard.Visibility = Visibility.Collapsed;
        BadList.Text = "";
        ProgressCard.Visibility = Visibility.Visible;
        RunProgress.Value = 0;
        ProgressText.Text = "";
        // These exception types become an error notice. Other types are not caught here.
        try { await work(cts.Token); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ManagementException or InvalidOperationException)
        {
            ShowNotice("Dalsario.Hinweis.Fehler", "Dalsario.Symbol.Fehler", t["Klon.FehlerTitel"], ex.Message);
        }
        finally
        {
            // Clearing _cts first lets UpdateCloneButton enable the button again and lets closing
            // proceed without asking.
            _cts = null;
            Tabs.IsEnabled = true;
            ProgressCard.Visibility = Visibility.Collapsed;
            SetStatus(t["Status.Bereit"]);
            UpdateCloneButton();
        }
        // Runs after cleanup, so a close requested during the job happens only once the disks are
        // restored.
        if (_closeWhenDone) Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => AskCancel();

    /// <summary>
    /// Returns true when nothing is running or the user confirmed the cancel, and false when the
    /// user declined.
    /// </summary>
    private bool AskCancel()
    {
        if (_cts is null) return true;
        if (MessageBox.Show(this, _cancelQuestion, DalsarioTexts.Instance["Klon.AbbrechenTitel"],
            MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel) != MessageBoxResult.OK) return false;
        // Cancelling only signals the token. The job stops on its own, and RunAsync's finally
        // resets the window.
        _cts?.Cancel();
        CancelButton.IsEnabled = false;
        return true;
    }

    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_cts is null) return;
        // While a job runs, closing is always refused here. After a confirmed cancel, RunAsync
        // closes the window once the job ends.
        e.Cancel = true;
        if (AskCancel()) _closeWhenDone = true;
    }

    /// <summary>
    /// Progress&lt;T&gt; posts reports to the context it was created in, so creating it on the UI
    /// thread lets the callback set controls directly.
    /// </summary>
    private Progress<CopyProgress> Progress()
    {
        var t = DalsarioTexts.Instance;
        var culture = CultureInfo.CurrentCulture;
        return new Progress<CopyProgress>(p =>
        {
            RunProgress.Value = p.Fraction;
            // Shows a dash while the copier gives no remaining-time estimate.
            var remaining = p.Remaining is { } r ? Duration(r) : "–";
            var text = t.Format("Klon.Fortschritt", ByteSize.Format(p.Done, culture), ByteSize.Format(p.Total, culture),
                ByteSize.Format((long)p.BytesPerSecond, culture), remaining);
            if (p.BadSectorCount > 0) text += " · " + t.Format("Klon.FortschrittFehler", p.BadSectorCount);
            ProgressText.Text = text;
            SetStatus(text, p.Fraction);
        });
    }

    /// <summary>
    /// Each phase starts its progress bar and text from zero.
    /// </summary>
    private void SetPhase(string text)
    {
        PhaseText.Text = text;
        RunProgress.Value = 0;
        ProgressText.Text = "";
        SetStatus(text, 0);
    }

    /// <summary>Beide Geräte neu lesen — eines kann sich seit dem Öffnen des Fensters geändert haben.</summary>
    private async Task<(DiskInfo? Source, DiskInfo? Target)> FreshAsync(DiskInfo? target)
    {
        var list = await DiskReader.ReadAsync(CancellationToken.None);
        // FindDisk returns null if the disk's number, serial number or size no longer match, which
        // the callers treat as "changed".
        return (FindDisk(list, _source),
                target is null ? null : FindDisk(list, target));
    }

    /// <returns>Ob der Datenträger danach wieder eingebunden werden muss.</returns>
    private static async Task<bool> TakeOfflineAsync(DiskInfo disk)
    {
        if (disk.IsOffline) return false;
        var result = await Task.Run(() => StorageAdmin.SetOffline(disk.Number, true));
        if (result.Succeeded) return true;
        var t = DalsarioTexts.Instance;
        // WindowsError with a Windows code shows that code; every other error uses its own
        // text.
        var message = result.Error == StorageError.WindowsError && result.WindowsCode != 0
            ? t.Format("Speicher.Fehler.WindowsCode", result.WindowsCode)
            : t["Speicher.Fehler." + result.Error];
        throw new IOException(t.Format("Klon.Fehler.Offline", disk.Number, message));
    }

    /// <summary>Öffnet den Datenträger, auf ganze Sektoren gekürzt.</summary>
    internal static DiskByteSource OpenDisk(DiskInfo disk, bool writable)
    {
        long aligned = disk.Size / disk.LogicalSectorSize * disk.LogicalSectorSize;
        return new DiskByteSource(disk.Number, 0, aligned, disk.LogicalSectorSize, writable, disk.FriendlyName, ByteSourceKind.Disk);
    }

    /// <summary>
    /// The plan covers the partition ranges passed by offset and size. AllocationMap decides which
    /// parts are copied.
    /// </summary>
    private static CopyPlan BuildPlan(IByteSource disk, DiskInfo info) =>
        AllocationMap.Build(disk, [.. info.Partitions.Select(p => (p.Offset, p.Size))], CancellationToken.None);

    private static string Describe(DiskInfo disk)
    {
        var t = DalsarioTexts.Instance;
        var culture = CultureInfo.CurrentCulture;
        // A missing serial number or bus type is shown as a placeholder text or a dash.
        var serial = disk.SerialNumber.Length > 0 ? disk.SerialNumber : t["Klon.OhneSerie"];
        return t.Format("Klon.Quelle", ByteSize.Format(disk.Size, culture), disk.Size, disk.LogicalSectorSize, serial,
            disk.BusType.Length > 0 ? disk.BusType : "–", disk.Partitions.Count);
    }

    /// <summary>
    /// Builds the partition number, then appends the drive letter, label, file system and size when
    /// present, and the used space when free space is known.
    /// </summary>
    private static string DescribePartition(PartitionInfo partition)
    {
        var t = DalsarioTexts.Instance;
        var culture = CultureInfo.CurrentCulture;
        var number = t.Format("Klon.Partition", partition.Number);
        var name = partition.DriveLetter is { } letter ? number + $" ({letter}:)" : number;
        if (partition.Label.Length > 0) name += $" „{partition.Label}“";
        if (partition.FileSystem.Length > 0) name += ", " + partition.FileSystem;
        name += ", " + ByteSize.Format(partition.Size, culture);
        return partition.FreeSpace is { } free
            ? name + t.Format("Klon.PartitionBelegt", ByteSize.Format(partition.Size - free, culture))
            : name;
    }

    /// <summary>
    /// Lists at most the first five bad offsets and adds an ellipsis when there are more.
    /// </summary>
    private static string FormatBad(IReadOnlyList<BadRange> bad) =>
        string.Join(", ", bad.Take(5).Select(b => b.Offset.ToString("N0", CultureInfo.CurrentCulture))) + (bad.Count > 5 ? " …" : "");

    /// <summary>
    /// Under an hour shows minutes and seconds, so 95 seconds becomes "1:35". From one hour on,
    /// hours are added: "1:02:03".
    /// </summary>
    internal static string Duration(TimeSpan span) =>
        span.TotalHours >= 1 ? span.ToString(@"h\:mm\:ss", CultureInfo.InvariantCulture) : span.ToString(@"m\:ss", CultureInfo.InvariantCulture);

    /// <summary>
    /// Freier Platz auf dem Laufwerk des Pfades; null, wenn der Pfad nicht absolut ist, kein
    /// Laufwerksbuchstabe davorsteht oder das Laufwerk keine Auskunft gibt.
    /// </summary>
    private static long? FreeSpace(string? path)
    {
        try
        {
            // Returns null for relative paths, and for roots without a drive letter such as UNC
            // shares, where root[1] is a backslash.
            if (!Path.IsPathFullyQualified(path!)) return null;
            var root = Path.GetPathRoot(path);
            return root is null || root.Length < 2 || root[1] != ':' ? null : new DriveInfo(root).AvailableFreeSpace;
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Returns the path unchanged if it is free. Otherwise it counts up from 2: "report.txt"
    /// becomes "report (2).txt", then "report (3).txt".
    /// </summary>
    private static string FreePath(string path)
    {
        if (!File.Exists(path)) return path;
        var dir = Path.GetDirectoryName(path)!;
        var name = Path.GetFileNameWithoutExtension(path);
        for (var n = 2; ; n++)
        {
            var candidate = Path.Combine(dir, $"{name} ({n}){Path.GetExtension(path)}");
            if (!File.Exists(candidate)) return candidate;
        }
    }

    // --- Anzeige -------------------------------------------------------------

    private static void ShowFieldError(TextBlock field, string text)
    {
        field.Text = text;
        field.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Without a progress value the status bar is hidden and reset to 0.
    /// </summary>
    private void SetStatus(string text, double? progress = null)
    {
        StatusText.Text = text;
        StatusProgress.Visibility = progress is null ? Visibility.Collapsed : Visibility.Visible;
        StatusProgress.Value = progress ?? 0;
    }

    /// <summary>
    /// Style and symbol are resource keys, so they must exist in the window's resources or
    /// FindResource throws.
    /// </summary>
    private void ShowNotice(string style, string symbol, string title, string text)
    {
        Notice.Style = (Style)FindResource(style);
        NoticeSymbol.Text = (string)FindResource(symbol);
        NoticeTitle.Text = title;
        NoticeText.Text = text;
        Notice.Visibility = Visibility.Visible;
    }

    /// <summary>Findet denselben Datenträger in einer neu gelesenen Liste — gleiche Nummer, Seriennummer und Größe.</summary>
    internal static DiskInfo? FindDisk(IReadOnlyList<DiskInfo> list, DiskInfo wanted) =>
        list.FirstOrDefault(d => d.Number == wanted.Number && d.SerialNumber == wanted.SerialNumber && d.Size == wanted.Size);
}
