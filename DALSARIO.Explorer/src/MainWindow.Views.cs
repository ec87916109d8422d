/*
 * Switches the file list between the details table and the thumbnail gallery. The choice and the
 * compact setting are saved in the settings at once. Switching carries the selection over to the
 * other view and moves to the files tab. The thumbnail queue is refilled on a view switch and once
 * scrolling has paused for 120 ms. Each refill starts at the first visible tile and wraps around
 * to the top. Outside the thumbnail view the queue is cleared.
 */
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using DALSARIO.Explorer.Core.FileSystem;
using DALSARIO.Explorer.Core.Remote;
using DALSARIO.Explorer.Shell;
namespace DALSARIO.Explorer;
// Dateiansichten: "Details" ist die vertraute Tabelle, "Miniaturen" eine Kachelgalerie. Beide
// teilen sich dieselbe gefilterte, sortierte Ansicht der Zeilen; Miniaturen laden im Hintergrund.
public partial class MainWindow
{
    /// <summary>
    /// Read from the settings, so the chosen view survives a restart.
    /// </summary>
    private bool IsThumbnailView => _settings.FileView == FileView.Thumbnails;
    // Details- und Kachelansicht fuehren die Auswahl in zwei Listen; diese liefert die der
    // sichtbaren Ansicht.
    private IList ActiveSelectedItems => IsThumbnailView ? Thumbnails.SelectedItems : Files.SelectedItems;
    private void InitializeViews()
    {
        // The queue is created once per window and disposed when the window closes.
        _thumbnails = new ThumbnailQueue(Dispatcher, FilesNotReadable);
        Closed += (_, _) => _thumbnails.Dispose();
        // The gallery uses the same _filesView as the table, so filtering and sorting apply to
        // both alike.
        Thumbnails.ItemsSource = _filesView;
        ApplyFileView();
        ApplyCompact();
    }
    private void ViewDetails_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        SetFileView(FileView.Details);
    }
    private void ViewThumbnails_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        SetFileView(FileView.Thumbnails);
    }
    private void ToggleCompact_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        _settings.CompactList = !_settings.CompactList;
        _settings.Save();
        ApplyCompact();
    }
    private void SetFileView(FileView view)
    {
        if (_settings.FileView == view)
            return;
        // Captured before the switch, because ActiveSelectedItems reads the view that is about to
        // be hidden.
        var selected = ActiveSelectedItems.Cast<FileRow>().ToList();
        _settings.FileView = view;
        _settings.Save();
        ApplyFileView();
        // The first of the previously selected rows is scrolled into view in the new view.
        SelectRows(selected, selected.FirstOrDefault());
        // Wer die Ansicht umschaltet, will die Dateien sehen, auch aus einem anderen Register heraus.
        FolderTabs.SelectedItem = FilesTab;
    }
    private void ApplyFileView()
    {
        Files.Visibility = IsThumbnailView ? Visibility.Collapsed : Visibility.Visible;
        Thumbnails.Visibility = IsThumbnailView ? Visibility.Visible : Visibility.Collapsed;
        ViewDetailsItem.IsChecked = !IsThumbnailView;
        ViewThumbnailsItem.IsChecked = IsThumbnailView;
        // In the details view this only clears the queue.
        QueueThumbnails();
    }
    private void ApplyCompact()
    {
        CompactItem.IsChecked = _settings.CompactList;
        // The Sizes table shares the compact look. A resource reference follows later changes to
        // that style, and ClearValue returns to the default style.
        foreach (DataGrid table in new[] { Files, Sizes })
        {
            if (_settings.CompactList)
                table.SetResourceReference(StyleProperty, "Explorer.Tabelle.Kompakt");
            else
                table.ClearValue(StyleProperty);
        }
    }
    private void QueueThumbnails()
    {
        if (!IsThumbnailView)
        {
            _thumbnails.Clear();
            return;
        }
        List<FileRow> rows = _filesView.Cast<FileRow>().ToList();
        // Die sichtbare Zeile zuerst: die Warteschlange arbeitet der Reihe nach ab.
        int first = FirstVisibleIndex(rows.Count);
        // With 100 rows and row 40 first visible, the order is 40 to 99 and then 0 to 39.
        _thumbnails.Replace(rows.Skip(first).Concat(rows.Take(first)));
    }
    // Der erste sichtbare Eintrag: Zellgroesse aus dem ersten Container gemessen, Spaltenzahl aus der
    // Breite des Sichtfensters; wo das noch nicht steht, wird ganz oben begonnen.
    private int FirstVisibleIndex(int count)
    {
        if (count == 0 || Thumbnails.Items.Count == 0)
            return 0;
        // Until the first tile is generated and measured there is no cell size, so the queue
        // starts at the top.
        if (Thumbnails.ItemContainerGenerator.ContainerFromIndex(0) is not FrameworkElement probe || probe.ActualHeight <= 0)
            return 0;
        ScrollViewer? scroll = FindChild<ScrollViewer>(Thumbnails);
        if (scroll is null)
            return 0;
        double cellWidth = probe.ActualWidth + probe.Margin.Left + probe.Margin.Right;
        double cellHeight = probe.ActualHeight + probe.Margin.Top + probe.Margin.Bottom;
        // For example, a viewport 800 wide with cells 190 wide gives 4 columns. An offset of 950
        // with cells 200 high gives row 4, so index 16, clamped to count − 1.
        int columns = Math.Max(1, (int)(scroll.ViewportWidth / cellWidth));
        return Math.Clamp((int)(scroll.VerticalOffset / cellHeight) * columns, 0, count - 1);
    }
    private void Thumbnails_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // Horizontal scrolling alone does not change which rows are visible, so it is ignored.
        if (e.VerticalChange == 0 && e.ViewportHeightChange == 0 && e.ViewportWidthChange == 0)
            return;
        _scrollTimer ??= CreateScrollTimer();
        // Restarting pushes the tick back, so the queue is rebuilt only once scrolling has rested
        // for 120 ms.
        _scrollTimer.Stop();
        _scrollTimer.Start();
    }
    private DispatcherTimer CreateScrollTimer()
    {
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(120) };
        timer.Tick += (_, _) =>
        {
            // Stopped in the tick so that each pause in scrolling causes a single refill.
            timer.Stop();
            QueueThumbnails();
        };
        return timer;
    }
    // Ersetzt die Auswahl der sichtbaren Ansicht und bringt die Fokus-Zeile ins Bild.
    private void SelectRows(IReadOnlyCollection<FileRow> rows, FileRow? focus)
    {
        if (IsThumbnailView)
        {
            // The selection is replaced, not extended.
            Thumbnails.SelectedItems.Clear();
            foreach (FileRow row in rows)
                Thumbnails.SelectedItems.Add(row);
            if (focus is not null)
                Thumbnails.ScrollIntoView(focus);
        }
        else
        {
            Files.SelectedItems.Clear();
            foreach (FileRow row in rows)
                Files.SelectedItems.Add(row);
            if (focus is not null)
            {
                Files.ScrollIntoView(focus);
                // Setting the current cell to the name column makes keyboard navigation start from
                // the focus row.
                Files.CurrentCell = new DataGridCellInfo(focus, NameColumn);
            }
        }
    }
    private void FocusList()
    {
        if (!IsThumbnailView)
        {
            Files.Focus();
            return;
        }
        // Focuses the selected tile or else the first one. When its container is not generated,
        // the list itself takes focus.
        object? item = Thumbnails.SelectedItem ?? (Thumbnails.Items.Count > 0 ? Thumbnails.Items[0] : null);
        if (item is not null && Thumbnails.ItemContainerGenerator.ContainerFromItem(item) is ListBoxItem container)
            container.Focus();
        else
            Thumbnails.Focus();
    }
    private void ScrollToTop()
    {
        // GetItemAt(0) needs at least one row, so an empty view scrolls nowhere.
        if (_filesView.Count == 0)
            return;
        if (IsThumbnailView)
            Thumbnails.ScrollIntoView(_filesView.GetItemAt(0));
        else
            Files.ScrollIntoView(_filesView.GetItemAt(0));
    }
}
