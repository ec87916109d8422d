/*
 * Finds duplicate files under the chosen scope folders, shows them as grouped rows, and deletes
 * marked copies either through the shell or permanently. FindDuplicatesAsync fills _duplicateRows
 * and stores the result. ShowDuplicateRows and ShowDuplicateTexts redraw from those rows and from
 * _duplicateRoots. The marking handlers and MarkedForDelete decide which rows may be deleted.
 * _duplicateCts is non-null exactly while a search or permanent delete runs, and both long
 * operations check it first, so neither can start while the other is active.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using Dalsario.Design;
using DALSARIO.Explorer.Core.Duplicates;
using DALSARIO.Explorer.Core.FileSystem;
using DALSARIO.Explorer.Shell;

namespace DALSARIO.Explorer;

public partial class MainWindow
{
    /// <summary>
    /// Runs one search over _duplicateRoots and replaces the row list with its result. It does
    /// nothing when no scope folder is set or when another operation already holds _duplicateCts.
    /// </summary>
    private async Task FindDuplicatesAsync()
    {
        var t = DalsarioTexts.Instance;
        if (_duplicateRoots.Count == 0 || _duplicateCts is not null)
        {
            return;
        }

        var cts = new CancellationTokenSource();
        try
        {
            _duplicateCts = cts;
            DuplicatesStartButton.Content = t["Duplikate.Abbrechen"];
            DuplicatesProgress.Visibility = Visibility.Visible;
            ShowDuplicateTexts();

            // Progress callbacks arrive on the UI thread. The bar shows Done over Total as a
            // fraction, for example 30 of 120 gives 0.25, and shows 0 while Total is 0 so it never
            // divides by zero. The bar is indeterminate during the listing phase.
            var progress = new Progress<DuplicateProgress>(p =>
            {
                DuplicatesProgress.IsIndeterminate = p.Phase == DuplicatePhase.Listing;
                DuplicatesProgress.Value = p.Total > 0 ? (double)p.Done / p.Total : 0;
                DuplicatesStatus.Text = p.Phase == DuplicatePhase.Listing
                    ? t.Format("Duplikate.Zaehlt", p.Done, p.Current)
                    : t.Format("Duplikate.Vergleicht", p.Done, p.Total);
            });

            IReadOnlyList<DuplicateGroup>? groups;
            try
            {
                groups = await DuplicateFinder.FindAsync(
                    _duplicateRoots,
                    MinimumSizes[Math.Max(0, DuplicatesMinimum.SelectedIndex)],
                    progress,
                    cts.Token);
            }
            finally
            {
                // The finally block restores the idle state even when FindAsync throws. Clearing
                // _duplicateCts here lets the next ShowDuplicateTexts write the result status
                // again.
                _duplicateCts = null;
                DuplicatesStartButton.Content = t["Duplikate.Starten"];
                DuplicatesProgress.Visibility = Visibility.Collapsed;
            }

            if (groups is not null)
            {
                // Flattens groups into rows. Only the first file of each group starts as group
                // head, and every row of a group shares one header string.
                _duplicateRows = groups.SelectMany(g =>
                {
                    var header = Header(g);
                    return g.Files.Select((f, i) => new DuplicateRow(g, f, header, i == 0, RootOf(f.Path)));
                }).ToList();
                foreach (var row in _duplicateRows)
                {
                    // Any row change, such as toggling its mark, refreshes the summary texts.
                    row.PropertyChanged += (_, _) => ShowDuplicateTexts();
                }

                // Captures the current roots before switching threads, so the store receives the
                // scope this result was computed for.
                var roots = _duplicateRoots;
                try
                {
                    // The store write runs off the UI thread; the indexed groups it returns are
                    // used in place of the raw result.
                    var indexed = await Task.Run(() => _duplicateStore.Replace(roots, groups));
                    SetDuplicateIndex(indexed);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // Der Lauf steht auch ohne Verlauf da.
                    SetDuplicateIndex(groups);
                }

                ShowDuplicateRows();
            }

            // Runs even when groups is null, so the texts leave the running state either way.
            ShowDuplicateTexts();
        }
        finally
        {
            cts.Dispose();
        }
    }

    /// Der Ordner mit Umfang, in dem der Eintrag liegt; ein eingebetteter Ordner mit eigenem Eintrag
    /// zählt nicht dazu.
    private string RootOf(string path) => _duplicateRoots
        .Where(r => path.StartsWith(r.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        .MaxBy(r => r.Length)!;

    private static string Header(DuplicateGroup group) =>
        DalsarioTexts.Instance.Format("Duplikate.Gruppe",
            group.Files.Count, ByteSize.Format(group.Length, CultureInfo.CurrentCulture), ByteSize.Format(group.WastedBytes, CultureInfo.CurrentCulture));

    /// <summary>
    /// Rebuilds the visible list from _duplicateRows and the keep settings. Hidden rows stay in
    /// _duplicateRows and still count in the totals.
    /// </summary>
    private void ShowDuplicateRows()
    {
        foreach (var row in _duplicateRows)
        {
            // Kept status has to be current before the hide filter below reads IsKept.
            row.RefreshKept(_keep);
        }

        var hide = _settings.HideKeptDuplicates;
        var rows = new List<DuplicateRow>();
        foreach (var groupRows in _duplicateRows.GroupBy(r => r.Group))
        {
            var all = groupRows.ToList();
            // A group whose rows are all hidden is skipped entirely, header included.
            var visible = hide ? all.Where(r => !r.IsKept).ToList() : all;
            if (visible.Count == 0)
            {
                continue;
            }

            // The header moves to the first visible row and names how many rows were hidden.
            // Example: three files with one kept and hiding on leaves two rows, and the first gets
            // the protected header with count 1. With hiding off, kept is 0 and the plain header
            // is used.
            var kept = all.Count - visible.Count;
            for (var i = 0; i < visible.Count; i++)
            {
                visible[i].IsFirstInGroup = i == 0;
                visible[i].GroupHeader = i == 0
                    ? kept > 0
                        ? DalsarioTexts.Instance.Format("Duplikate.GruppeGeschuetzt", Header(groupRows.Key), kept)
                        : Header(groupRows.Key)
                    : "";
            }

            rows.AddRange(visible);
        }

        Duplicates.ItemsSource = rows;
    }

    private void ShowDuplicateTexts()
    {
        var t = DalsarioTexts.Instance;
        DuplicatesScope.Text = _duplicateRoots.Count == 0
            ? t["Duplikate.KeinUmfang"]
            : t.Format("Duplikate.Umfang", string.Join(", ", _duplicateRoots));
        // Groups are counted by distinct reference, because rows carry their group object.
        var groups = _duplicateRows.Select(r => r.Group).Distinct().ToList();
        var wasted = groups.Sum(g => g.WastedBytes);

        var marked = _duplicateRows.Where(r => r.IsMarked).ToList();
        // While an operation runs, the status line belongs to its progress callback and is left
        // alone.
        if (_duplicateCts is null)
        {
            DuplicatesStatus.Text = groups.Count == 0
                ? ""
                : t.Format("Duplikate.Ergebnis", groups.Count, _duplicateRows.Count, ByteSize.Format(wasted, CultureInfo.CurrentCulture));
        }
        // Each marked row adds its group's Length, which is the size of one copy.
        DuplicatesMarked.Text = t.Format("Duplikate.Markiert", marked.Count, ByteSize.Format(marked.Sum(r => r.Group.Length), CultureInfo.CurrentCulture));
        DuplicatesEmpty.Visibility = _duplicateRows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        DuplicatesEmpty.Text = _duplicateCts is not null
            ? t["Duplikate.Laeuft"]
            : _duplicateRoots.Count == 0
                ? t["Duplikate.Start"]
                : t["Duplikate.Keine"];
        if (_location.Kind == NavigationKind.Duplicates)
        {
            CountText.Text = t.Format("Duplikate.Anzahl", groups.Count);
        }
    }

    /// <summary>
    /// The row with the smallest ModifiedAt stays unmarked in each group.
    /// </summary>
    private void MarkAllButOldest_Click(object sender, RoutedEventArgs e) =>
        MarkAllBut(files => files.MinBy(f => f.File.ModifiedAt)!);

    private void MarkAllButNewest_Click(object sender, RoutedEventArgs e) =>
        MarkAllBut(files => files.MaxBy(f => f.File.ModifiedAt)!);

    private void MarkNone_Click(object sender, RoutedEventArgs e)
    {
        foreach (var row in _duplicateRows)
        {
            row.IsMarked = false;
        }
    }

    /// Markiert alle bis auf den, den die Regel wählt. Wo ein Eintrag geschützt ist, bleibt der frei.
    private void MarkAllBut(Func<IReadOnlyList<DuplicateRow>, DuplicateRow> keep)
    {
        foreach (var groupRows in _duplicateRows.GroupBy(r => r.Group))
        {
            var all = groupRows.ToList();
            var exempt = all.Any(r => r.IsKept) ? null : keep(all);
            foreach (var row in all)
            {
                row.IsMarked = !row.IsKept && row != exempt;
            }
        }
    }

    /// Die markierten Einträge, die gelöscht werden dürfen. Null, wenn Änderungen gesperrt sind, nichts
    /// markiert ist, eine ganze Gruppe verschwinden würde oder der Schutz alles zurückhält.
    private List<DuplicateRow>? MarkedForDelete()
    {
        if (!ChangesAllowed())
        {
            return null;
        }

        var t = DalsarioTexts.Instance;
        var marked = _duplicateRows.Where(r => r.IsMarked).ToList();
        if (marked.Count == 0)
        {
            return null;
        }

        if (_duplicateRows.GroupBy(r => r.Group).Any(g => g.All(r => r.IsMarked)))
        {
            ShowNotice(NoticeKind.Error,
                t["Duplikate.AlleMarkiertTitel"], t["Duplikate.AlleMarkiert"]);
            return null;
        }

        var allowed = KeepFilter(marked.Select(r => r.File.Path).ToList()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var toDelete = marked.Where(r => allowed.Contains(r.File.Path)).ToList();
        return toDelete.Count > 0 ? toDelete : null;
    }

    private void DuplicatesDelete_Click(object sender, RoutedEventArgs e)
    {
        // Shell delete; the result is read from the file system afterwards rather than from the
        // call.
        if (MarkedForDelete() is not { } marked)
        {
            return;
        }

        ShellOperations.Delete(this, marked.Select(r => r.File.Path).ToList(), false);

        // The network flag is taken from the marked paths and passed on with the result.
        var network = marked.Any(r => IsNetworkPath(r.File.Path));
        // Success is judged by whether the file still exists afterwards. Remaining files are
        // reported as Failed.
        var gone = marked.Where(r => !File.Exists(r.File.Path)).ToList();
        // Every marked row whose file still exists becomes a Failed entry; freed bytes count only
        // rows that are gone.
        var failures = marked.Except(gone).Select(r => new DeleteFailure(r.File.Path, DeleteFailureReason.Failed)).ToList();
        AfterDuplicatesDeleted(gone.Select(r => r.File.Path).ToList(), gone.Sum(r => r.Group.Length), failures, network);
    }

    private static bool IsNetworkPath(string path)
    {
        try
        {
            // UNC paths count as network without a drive lookup. A path whose root DriveInfo
            // rejects with ArgumentException counts as local.
            return path.StartsWith(@"\\", StringComparison.Ordinal)
                || new DriveInfo(Path.GetPathRoot(path)!).DriveType == DriveType.Network;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    private async void DuplicatesDeletePermanent_Click(object sender, RoutedEventArgs e)
    {
        // The _duplicateCts check keeps a permanent delete from starting during a search.
        // MarkedForDelete then applies the same rules as the shell delete.
        if (_duplicateCts is not null || MarkedForDelete() is not { } marked)
        {
            return;
        }

        var t = DalsarioTexts.Instance;
        var bytes = ByteSize.Format(marked.Sum(r => r.Group.Length), CultureInfo.CurrentCulture);
        // The dialog defaults to No, so only an explicit Yes proceeds.
        if (MessageBox.Show(this, t.Format("Duplikate.EndgueltigFrage", marked.Count, bytes), t["Duplikate.EndgueltigTitel"], MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }

        var cts = new CancellationTokenSource();
        try
        {
            // Holding _duplicateCts blocks FindDuplicatesAsync, and disabling both delete buttons
            // prevents a second delete from starting.
            _duplicateCts = cts;
            DuplicatesStartButton.Content = t["Duplikate.Abbrechen"];
            DuplicatesDeleteButton.IsEnabled = DuplicatesDeletePermanentButton.IsEnabled = false;
            DuplicatesProgress.Visibility = Visibility.Visible;
            DuplicatesProgress.IsIndeterminate = false;
            var progress = new Progress<(int Done, int Total)>(p =>
            {
                DuplicatesProgress.Value = p.Total > 0 ? (double)p.Done / p.Total : 0;
                DuplicatesStatus.Text = t.Format("Duplikate.LoeschtEndgueltig", p.Done, p.Total);
            });

            DeleteResult result;
            try
            {
                result = await DuplicateDeleter.DeletePermanentlyAsync(
                    marked.Select(r => (r.Group, r.File)).ToList(), progress, cts.Token);
            }
            catch (OperationCanceledException)
            {
                // Was fertig war, ist gelöscht.
                var gone = marked.Where(r => !File.Exists(r.File.Path)).ToList();
                // After cancellation the result is rebuilt from which files no longer exist, with
                // no failures listed.
                result = new DeleteResult(gone.Select(r => r.File.Path).ToList(),
                    gone.Sum(r => r.Group.Length), []);
            }
            finally
            {
                _duplicateCts = null;
                DuplicatesStartButton.Content = t["Duplikate.Starten"];
                DuplicatesDeleteButton.IsEnabled = DuplicatesDeletePermanentButton.IsEnabled = true;
                DuplicatesProgress.Visibility = Visibility.Collapsed;
            }

            // permanently: true is passed on to AfterDuplicatesDeleted along with the deleter's or
            // rebuilt result.
            AfterDuplicatesDeleted(result.Deleted, result.FreedBytes, result.Failures, permanently: true);
        }
        finally
        {
            cts.Dispose();
        }
    }
}
