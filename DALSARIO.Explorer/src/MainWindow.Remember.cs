/*
 * Records the content hashes of files deleted with remembering and searches the folders they came
 * from for files with the same content; it also handles overwrite-then-delete. A DispatcherTimer
 * waits FirstScanDelay for its first tick, then switches to ScanInterval, and each tick starts a
 * background scan. _scanCts also marks a running scan: ScanBlockedAsync refuses to start while it
 * is set, the scan button cancels through it, and closing the window cancels it. Scan results go
 * to _blockedMatches and _lastScanAt, which ShowBlockedLists renders; removing, forgetting and
 * deleting update that state and then redraw.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Dalsario.Design;
using DALSARIO.Explorer.Core.Blocklist;
using DALSARIO.Explorer.Core.Deletion;
using DALSARIO.Explorer.Core.FileSystem;
using DALSARIO.Explorer.Shell;

namespace DALSARIO.Explorer;

// "Gemerkt": Gelöschtes wird an seinem Inhalt wiedererkannt, wenn es zurückkommt. Die Suche
// läuft 30 Sekunden nach dem Start und dann stündlich im Hintergrund.
public partial class MainWindow
{
    private void InitializeRemember()
    {
        _scanTimer = new DispatcherTimer { Interval = FirstScanDelay };
        _scanTimer.Tick += (_, _) =>
        {
            // The first tick replaces FirstScanDelay, so every later tick comes ScanInterval
            // apart.
            _scanTimer.Interval = ScanInterval;
            // Not awaited; if an earlier scan is still running, this one returns at once.
            _ = ScanBlockedAsync(background: true);
        };
        _scanTimer.Start();
        Closed += (_, _) =>
        {
            _scanTimer.Stop();
            // Null when no scan is running, so nothing is cancelled then.
            _scanCts?.Cancel();
        };
    }

    /// Sucht in den Ordnern, aus denen gemerkt gelöscht wurde. Im Hintergrund meldet sich die Suche
    /// nur, wenn sie mehr findet als beim letzten Hinweis.
    private async Task ScanBlockedAsync(bool background)
    {
        // This guard keeps the timer and the button from ever running two scans at once.
        if (_scanCts is not null)
            return;
        DalsarioTexts t = DalsarioTexts.Instance;
        // Example: entries from "C:\Fotos" and "c:\fotos" give one root, and a root whose folder
        // no longer exists is skipped.
        List<string> roots = _blocklist.Entries.Select(e => e.SourceRoot)
            .Distinct(StringComparer.OrdinalIgnoreCase).Where(Directory.Exists).ToList();
        // The finally block clears _scanCts before this source is disposed at the end of the
        // method, so the button cannot cancel a disposed source.
        using var cts = new CancellationTokenSource();
        _scanCts = cts;
        Texted(ScanBlockedButton, ContentProperty, "Gemerkt.Abbrechen");
        // Progress created here posts its callbacks to the calling thread's context, which lets
        // the callback set BlockedStatus directly.
        var progress = new Progress<BlocklistScanProgress>(p =>
            BlockedStatus.Text = t.Format("Gemerkt.Sucht", p.FileCount, p.CurrentFolder));
        try
        {
            // If the scan is cancelled, both fields keep their previous values.
            _blockedMatches = await BlocklistScanner.ScanAsync(roots, _blocklist, progress, cts.Token);
            _lastScanAt = _clock.GetUtcNow();
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            _scanCts = null;
            Texted(ScanBlockedButton, ContentProperty, "Gemerkt.Suchen");
        }

        ShowBlockedLists();
        // Example: the last notice reported 3 matches; a scan finding 3 stays silent, one finding
        // 5 shows a notice.
        if (background && _blockedMatches.Count > _lastNotifiedCount)
            ShowNotice(NoticeKind.Warning, t["Gemerkt.GefundenTitel"], t.Format("Gemerkt.GefundenHinweis", _blockedMatches.Count),
                t["Gemerkt.Anzeigen"], () => Navigate(new Location(NavigationKind.Blocked)));
        // The baseline is updated after every scan, manual or cancelled too, so a drop lowers it
        // and a later rise notifies again.
        _lastNotifiedCount = _blockedMatches.Count;
    }

    private void ShowBlockedLists()
    {
        DalsarioTexts t = DalsarioTexts.Instance;
        IReadOnlyList<HashEntry> entries = _blocklist.Entries;
        BlockedFound.ItemsSource = _blockedMatches;
        Remembered.ItemsSource = entries;
        // The empty hint tells "never searched" apart from "searched and found nothing".
        BlockedFoundEmpty.Text = _lastScanAt is null ? t["Gemerkt.NochNichtGesucht"] : t["Gemerkt.NichtsGefunden"];
        BlockedFoundEmpty.Visibility = _blockedMatches.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        RememberedEmpty.Text = t["Gemerkt.Leer"];
        RememberedEmpty.Visibility = entries.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // While a scan runs, its progress owns the status line.
        if (_scanCts is null)
            BlockedStatus.Text = _lastScanAt is { } at
                ? t.Format("Gemerkt.ZuletztGesucht", at.ToLocalTime().ToString("t", CultureInfo.CurrentCulture))
                : "";
        // The count line is only written while the remembered view is the current location.
        if (_location.Kind == NavigationKind.Blocked)
            CountText.Text = t.Format("Gemerkt.Anzahl", entries.Count, _blockedMatches.Count);
    }

    private void ScanBlocked_Click(object sender, RoutedEventArgs e)
    {
        // While a scan runs, the button cancels it.
        if (_scanCts is not null)
        {
            _scanCts.Cancel();
            return;
        }
        _ = ScanBlockedAsync(background: false);
    }

    /// Die markierten Funde in den Papierkorb.
    private void RemoveBlocked_Click(object sender, RoutedEventArgs e)
    {
        if (!ChangesAllowed())
            return;
        // Only paths that remain after KeepFilter are deleted; an empty result does nothing.
        IReadOnlyList<string> paths = KeepFilter(BlockedFound.SelectedItems.Cast<BlockedMatch>().Select(m => m.Path).ToList());
        if (paths.Count == 0)
            return;
        ShellOperations.Delete(this, paths, false);
        // The delete can be cancelled or partly fail, so the count is taken from which paths are
        // actually gone rather than from paths.Count.
        int removed = paths.Count(p => !File.Exists(p));
        // Every match whose file no longer exists is dropped, including files removed elsewhere.
        _blockedMatches = _blockedMatches.Where(m => File.Exists(m.Path)).ToList();
        foreach (string path in paths)
            InvalidateSizes(path);
        ShowBlockedLists();
        if (removed > 0)
        {
            DalsarioTexts t = DalsarioTexts.Instance;
            ShowNotice(NoticeKind.Success, t["Gemerkt.EntferntTitel"], t.Format("Gemerkt.Entfernt", removed));
        }
    }

    private void BlockedFound_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Navigates only while the parent folder still exists, then selects the file by name.
        if (BlockedFound.SelectedItem is BlockedMatch match && Path.GetDirectoryName(match.Path) is { } folder
            && Directory.Exists(folder))
            Navigate(new Location(NavigationKind.Folder, folder), selectName: Path.GetFileName(match.Path));
    }

    private void ForgetRemembered_Click(object sender, RoutedEventArgs e)
    {
        // Hashes are compared case-insensitively, so hex digits in either case match.
        var hashes = Remembered.SelectedItems.Cast<HashEntry>().Select(h => h.Hash).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (hashes.Count == 0)
            return;
        _blocklist.Forget(hashes);
        // Matches for the forgotten hashes are removed without a new scan.
        _blockedMatches = _blockedMatches.Where(m => !hashes.Contains(m.Entry.Hash)).ToList();
        ShowBlockedLists();
    }

    /// Löschen in den Papierkorb und den Inhalt merken: kommt eine gleiche Datei wieder, findet die
    /// Suche sie, auch unter anderem Namen.
    private async void DeleteAndRemember_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        if (!ChangesAllowed())
            return;
        DalsarioTexts t = DalsarioTexts.Instance;
        IReadOnlyList<string> paths = KeepFilter(SelectedPaths());
        if (paths.Count == 0)
            return;
        // Captured before the await, so the refresh targets the folder the deletion started in
        // even if the user navigates away.
        string folder = _location.Path!;

        SetStatus(t["Gemerkt.Merkt"], true);
        List<HashEntry> entries;
        try
        {
            entries = await Task.Run(async () =>
            {
                var found = new List<HashEntry>();
                // AttributesToSkip None makes hidden and system files count too, which the default
                // options would skip.
                var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.None };
                // A selected folder expands to every file beneath it; a plain file stands for
                // itself.
                foreach (string file in paths.SelectMany(p => Directory.Exists(p) ? Directory.EnumerateFiles(p, "*", options) : [p]))
                {
                    try
                    {
                        // Each entry records SHA-256, file size, the label, the starting folder,
                        // the original path and the current time.
                        found.Add(new HashEntry(HashEntry.Sha256, await FileHasher.ComputeAsync(file, CancellationToken.None),
                            new FileInfo(file).Length, BlocklistStore.ExplorerLabel, folder, file, _clock.GetUtcNow()));
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        // A file that cannot be read cannot be recognised later; it is still deleted.
                    }
                }
                return found;
            });
        }
        finally
        {
            // The status is reset even if hashing throws, in which case nothing is deleted.
            SetStatus(t["Status.Bereit"]);
        }

        // Deletion follows hashing, so every file is still readable while its hash is taken.
        ShellOperations.Delete(this, paths, false);
        // Only what is really gone is remembered; a cancelled delete leaves the list as it was.
        List<HashEntry> gone = entries.Where(h => !File.Exists(h.OriginalPath)).ToList();
        _blocklist.Add(gone);
        InvalidateSizes(folder);
        ShowFolder(folder, null, false, true);
        if (gone.Count > 0)
            ShowNotice(NoticeKind.Success, t["Gemerkt.GemerktTitel"], t.Format("Gemerkt.Gemerkt", gone.Count));
    }

    /// Überschreiben, dann löschen: nichts davon landet im Papierkorb.
    private async void SecureDelete_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        if (!ChangesAllowed())
            return;
        DalsarioTexts t = DalsarioTexts.Instance;
        IReadOnlyList<string> paths = KeepFilter(SelectedPaths());
        if (paths.Count == 0)
            return;
        // Example: 10 paths show the first 8 names followed by a line with an ellipsis.
        string preview = string.Join("\n", paths.Take(8).Select(Path.GetFileName)) + (paths.Count > 8 ? "\n…" : "");
        // No is the default button: what is overwritten cannot be brought back.
        if (MessageBox.Show(this, t.Format("Sicher.Frage", paths.Count, preview), t["Sicher.Titel"],
                MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;

        string folder = _location.Path!;
        var progress = new Progress<SecureEraser.Progress>(p =>
            SetStatus(t.Format("Sicher.Laeuft", p.FileCount, ByteSize.Format(p.Bytes, CultureInfo.CurrentCulture)), true));
        IReadOnlyList<string> failed;
        try
        {
            // CancellationToken.None: once confirmed, the erase cannot be cancelled from here.
            failed = await SecureEraser.EraseAsync(paths, progress, CancellationToken.None);
        }
        finally
        {
            SetStatus(t["Status.Bereit"]);
        }

        // The folder is refreshed whether or not some files failed.
        InvalidateSizes(folder);
        ShowFolder(folder, null, false, true);
        if (failed.Count == 0)
            ShowNotice(NoticeKind.Success, t["Sicher.ErledigtTitel"], t.Format("Sicher.Erledigt", paths.Count));
        else
            ShowNotice(NoticeKind.Warning, t["Sicher.FehlerTitel"],
                t.Format("Sicher.Fehler", failed.Count, string.Join("\n", failed.Take(3))));
    }
}
