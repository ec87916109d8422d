/*
 * Runs the main window's longer jobs: clearing empty folders, calculating folder sizes in the
 * background, and loading the saved duplicate index. It also holds a comparer for sorting file
 * rows. Empty-folder clearing scans each root, lets the user confirm, deletes through the shell
 * and then refreshes cached sizes and the view. Size calculation keeps one cancellation source in
 * _sizeCts so that a new request cancels the previous one. Results from a cancelled or outdated
 * run are dropped.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using DALSARIO.Explorer.Core.Cleanup;
using DALSARIO.Explorer.Core.Duplicates;
using DALSARIO.Explorer.Core.FileSystem;
using DALSARIO.Explorer.Core.Sizes;
using DALSARIO.Explorer.Shell;
using Directory = System.IO.Directory;
using MessageBox = System.Windows.MessageBox;

namespace DALSARIO.Explorer;

public partial class MainWindow : Window
{
    private static readonly long[] MinimumSizes = [1, 1024, 100 * 1024, MiB, 10 * MiB];
    private static readonly TimeSpan FirstScanDelay = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan ScanInterval = TimeSpan.FromHours(1);

    /// <summary>
    /// Non-generic comparer for sorting rows; any pair that is not two FileRow objects compares as
    /// equal (0).
    /// </summary>
    private sealed class FileRowComparer(FileEntryColumn column, bool descending) : IComparer
    {
        /// <summary>
        /// The lambda gives the entry comparer each entry's shell type name, for use when sorting
        /// by type.
        /// </summary>
        private readonly FileEntryComparer _entries = new(column, descending, e => ShellInfo.TypeName(e.FullPath, e.IsDirectory));

        public int Compare(object? x, object? y) => x is FileRow a && y is FileRow b ? _entries.Compare(a.Entry, b.Entry) : 0;
    }

}
public partial class MainWindow
{
    private async Task ClearEmptyFoldersAsync(IReadOnlyList<string> roots)
    {
        var t = Dalsario.Design.DalsarioTexts.Instance;
        // If any root lies inside a protected root, the whole request is refused before scanning.
        if (roots.Any(CleanupRules.IsInsideProtectedRoot))
        {
            ShowNotice(NoticeKind.Warning, t["Leer.GeschuetztTitel"], t["Leer.Geschuetzt"]);
            return;
        }
        SetStatus(t["Leer.Sucht"], busy: true);

        var candidates = new List<string>();
        var folders = 0;
        try
        {
            foreach (var root in roots)
            {
                var result = await EmptyFolderFinder.FindAsync(root, CancellationToken.None, _keep.IsKept);
                candidates.AddRange(result.TopMost);
                folders += result.FolderCount;
            }
        }
        finally
        {
            // Runs in finally so that a failing scan still clears the busy status.
            SetStatus(t["Status.Bereit"]);
        }

        // The finder already skips kept entries through IsKept; this second filter drops top-most
        // candidates whose removal would still reach a kept item.
        candidates = candidates.Where(f => !_keep.WouldTouchKept(f)).ToList();
        if (candidates.Count == 0)
        {
            ShowNotice(NoticeKind.Info, t["Leer.KeineTitel"], t["Leer.Keine"]);
            return;
        }

        // With one root, paths are shown relative to it; with several roots, they are shown
        // relative to the current location.
        var baseFolder = roots.Count == 1 ? roots[0] : _location.Path;
        // Only the first 8 paths are listed. For example, 12 candidates give 8 lines plus a final
        // "…" line.
        var listing = string.Join(Environment.NewLine, candidates.Take(8).Select(f => "  " + Path.GetRelativePath(baseFolder, f)));
        if (candidates.Count > 8)
        {
            listing += Environment.NewLine + "  …";
        }

        // folders is the folder count summed over all roots, not the number of candidates.
        var prompt = t.Format("Leer.Rueckfrage", folders, listing);
        if (MessageBox.Show(this, prompt, t["App.Name"], MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }

        // Nicht nur candidates nehmen: ein verschobener Kind-Kandidat soll nicht trotzdem "erledigt" melden.
        ShellOperations.Delete(this, candidates, false);
        // Only candidates that no longer exist are counted as removed, so a cancelled or partial
        // delete reports fewer.
        var removed = candidates.Count(f => !Directory.Exists(f));
        foreach (var root in roots)
        {
            InvalidateSizes(root);
        }
        if (_location.Kind == NavigationKind.Folder)
        {
            ShowFolder(_location.Path, null, true, true);
        }
        if (removed > 0)
        {
            ShowNotice(NoticeKind.Success, t["Leer.ErledigtTitel"], t.Format("Leer.Erledigt", removed));
        }
    }
}

public partial class MainWindow
{
    private async Task CalculateSizesAsync(string path)
    {
        // Cancels any running calculation before this one takes over _sizeCts.
        CancelSizes();
        var cts = new CancellationTokenSource();
        _sizeCts = cts;
        var t = Dalsario.Design.DalsarioTexts.Instance;
        SizesBusy.Visibility = Visibility.Visible;
        Sizes.Visibility = Visibility.Hidden;
        SizesIncomplete.Visibility = Visibility.Collapsed;
        SizesBusyText.Text = "";
        SetStatus(t["Groessen.Laeuft"], busy: true);

        var progress = new Progress<FolderSizeProgress>(p =>
        {
            // Progress reports are posted asynchronously and can arrive after cancellation; those
            // reports are ignored.
            if (cts.IsCancellationRequested)
            {
                return;
            }

            var text = t.Format("Groessen.Fortschritt", p.FileCount, ByteSize.Format(p.Size, CultureInfo.CurrentCulture));
            SizesBusyText.Text = text;
            SetStatus(text, busy: true);
        });

        try
        {
            var sizes = await FolderSizeCalculator.CalculateAsync(
                path,
                1,
                progress,
                folder => _sizeCache[CacheKey(folder.FullPath)] = folder,
                cts.Token,
                _keep.IsKept);

            // Drops the result if it is null, if the run was cancelled, or if the user has moved
            // to a different folder.
            if (sizes is null || cts.IsCancellationRequested || !SamePath(_shownFolder, path))
            {
                return;
            }

            ShowSizes(sizes);
            SetStatus(t["Status.Bereit"]);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            if (cts.IsCancellationRequested)
            {
                return;
            }

            SizesBusy.Visibility = Visibility.Collapsed;
            SetStatus(t["Status.Bereit"]);
            ShowNotice(NoticeKind.Error, t["Groessen.FehlerTitel"], ex.Message);
        }
        finally
        {
            // A newer call may already have replaced _sizeCts, so it is cleared only if it still
            // holds this source.
            if (_sizeCts == cts)
            {
                _sizeCts = null;
            }
            cts.Dispose();
        }
    }

    private async Task LoadDuplicateIndexAsync()
    {
        var groups = await Task.Run(_duplicateStore.Load);
        // The index is only set if it is still empty, so an index filled while the load was
        // running is not overwritten.
        if (_duplicateIndex.Count == 0)
        {
            SetDuplicateIndex(groups);
        }
    }
}
