/*
 * Fills two preview panes, one beside the file list and one beside the duplicate list, with a
 * decoded image, the start of a text file, a shell thumbnail or a hint. Both handlers raise their
 * own version counter before awaiting LoadPreviewAsync and discard any result whose counter has
 * moved on since, so a slow load cannot overwrite a newer selection. LoadPreviewAsync does the
 * file reading and decoding inside Task.Run and returns an image/text pair. ShowPreviewContent and
 * ShowPreviewEmpty then set the pane's controls. FindAncestor and FindChild are tree-walking
 * helpers.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Dalsario.Design;
using DALSARIO.Explorer.Core.FileSystem;
using DALSARIO.Explorer.Core.Preview;

namespace DALSARIO.Explorer;

// Die Vorschau neben der Dateiliste und neben den Duplikaten: Bild, Textanfang oder ein Hinweis.
public partial class MainWindow
{
    private async Task ShowPreviewAsync()
    {
        if (!_settings.ShowPreview)
            return;
        DalsarioTexts t = DalsarioTexts.Instance;
        // A newer selection takes a new number; a load that finishes for an older one is dropped.
        int version = ++_previewVersion;
        // Only a folder location yields rows; any other kind counts as no selection and gets the
        // choose hint.
        List<FileRow> rows = _location.Kind == NavigationKind.Folder ? SelectedRows() : [];
        // Old image, text and busy indicator are cleared first, so nothing from the previous
        // selection stays visible while the new one is handled.
        PreviewImage.Source = null;
        PreviewTextScroll.Visibility = Visibility.Collapsed;
        PreviewBusy.Visibility = Visibility.Collapsed;
        if (rows.Count != 1)
        {
            // Two or more selected rows put their count in the title; no rows leave it blank.
            PreviewTitle.Text = rows.Count > 1 ? t.Format("Vorschau.Mehrere", rows.Count) : "";
            PreviewDetails.ItemsSource = null;
            ShowPreviewEmpty(PreviewEmpty, PreviewEmptyText, t["Vorschau.Waehlen"]);
            return;
        }

        FileRow row = rows[0];
        PreviewTitle.Text = row.Name;
        var details = new List<string> { t.Format("Vorschau.Typ", row.TypeName) };
        // The size line is left out when SizeText is empty.
        if (row.SizeText.Length > 0)
            details.Add(t.Format("Vorschau.Groesse", row.SizeText));
        details.Add(t.Format("Vorschau.Geaendert", row.ModifiedText));
        PreviewDetails.ItemsSource = details;
        // A folder keeps its detail lines but shows the no-preview hint instead of loading
        // anything.
        if (row.Entry.IsDirectory)
        {
            ShowPreviewEmpty(PreviewEmpty, PreviewEmptyText, t["Vorschau.Keine"]);
            return;
        }

        PreviewEmpty.Visibility = Visibility.Collapsed;
        PreviewBusy.Visibility = Visibility.Visible;
        (ImageSource? image, string? text) = await LoadPreviewAsync(row.Entry.FullPath, row.Thumbnail);
        // Example: A is selected (version 5), then B (version 6) before A finishes; A's await
        // returns with 5 != 6 and is dropped, leaving the busy indicator and pane to B's call.
        if (version != _previewVersion)
            return;
        PreviewBusy.Visibility = Visibility.Collapsed;
        ShowPreviewContent(image, text, PreviewImage, PreviewTextScroll, PreviewText, PreviewEmpty, PreviewEmptyText);
    }

    private async Task ShowDuplicatePreviewAsync()
    {
        if (!_settings.ShowPreview)
            return;
        DalsarioTexts t = DalsarioTexts.Instance;
        int version = ++_dupPreviewVersion;
        DupPreviewImage.Source = null;
        DupPreviewTextScroll.Visibility = Visibility.Collapsed;
        if (Duplicates.SelectedItem is not DuplicateRow row)
        {
            DupPreviewTitle.Text = "";
            DupPreviewInfo.Text = "";
            // DupPreviewEmpty is passed both as the element to show and as the TextBlock that
            // receives the hint.
            ShowPreviewEmpty(DupPreviewEmpty, DupPreviewEmpty, t["Vorschau.Waehlen"]);
            return;
        }

        DupPreviewTitle.Text = row.Name;
        // The size comes from the duplicate group's length, and the time uses the current
        // culture's short date and time ("g").
        DupPreviewInfo.Text = string.Join("\n", row.Folder,
            t.Format("Vorschau.Groesse", ByteSize.Format(row.Group.Length, CultureInfo.CurrentCulture)),
            t.Format("Vorschau.Geaendert", row.File.ModifiedAt.LocalDateTime.ToString("g", CultureInfo.CurrentCulture)));
        DupPreviewEmpty.Visibility = Visibility.Collapsed;
        (ImageSource? image, string? text) = await LoadPreviewAsync(row.File.Path, null);
        if (version != _dupPreviewVersion)
            return;
        ShowPreviewContent(image, text, DupPreviewImage, DupPreviewTextScroll, DupPreviewText, DupPreviewEmpty, DupPreviewEmpty);
    }

    /// Ein Bild (verkleinert auf PreviewPixels) oder der Textanfang, im Hintergrund gelesen; für
    /// andere Dateien das Vorschaubild der Shell, soweit die Miniaturen es schon geladen haben.
    private static async Task<(ImageSource? Image, string? Text)> LoadPreviewAsync(string path, ImageSource? thumbnail)
    {
        try
        {
            // KindOf reads a file without extension to tell text, so it runs in the background too.
            switch (await Task.Run(() => FilePreview.KindOf(path)))
            {
                case PreviewKind.Image:
                    return (await Task.Run(() =>
                    {
                        // The sharing flags let other programs keep writing, renaming or deleting
                        // the file while it is read.
                        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                        var image = new BitmapImage();
                        image.BeginInit();
                        // OnLoad decodes everything during EndInit, so the stream can be disposed
                        // when the using block ends.
                        image.CacheOption = BitmapCacheOption.OnLoad;
                        // Only the width is set; WPF scales the height to keep the aspect ratio.
                        image.DecodePixelWidth = PreviewPixels;
                        image.StreamSource = stream;
                        image.EndInit();
                        // Freezing lets the bitmap built on a pool thread be used by the UI
                        // thread.
                        image.Freeze();
                        return image;
                    }), null);
                case PreviewKind.Text:
                    TextPreview? text = await Task.Run(() => FilePreview.ReadText(path));
                    // A null result gives no text; a truncated one gets a newline and an ellipsis
                    // appended.
                    return (null, text is null ? null : text.IsTruncated ? text.Text + "\n…" : text.Text);
                default:
                    // The thumbnail may itself be null, which leads to the no-preview hint.
                    return (thumbnail, null);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException
                                       or FormatException or ArgumentException)
        {
            // An unreadable or undecodable file simply has no preview.
            return (null, null);
        }
    }

    private static void ShowPreviewContent(ImageSource? image, string? text, System.Windows.Controls.Image imageBox,
        System.Windows.Controls.ScrollViewer textScroll, System.Windows.Controls.TextBlock textBox,
        FrameworkElement empty, System.Windows.Controls.TextBlock emptyText)
    {
        imageBox.Source = image;
        textBox.Text = text ?? "";
        textScroll.Visibility = text is null ? Visibility.Collapsed : Visibility.Visible;
        // Resets the scroll offset so a new text starts at the top.
        textScroll.ScrollToHome();
        if (image is null && text is null)
            ShowPreviewEmpty(empty, emptyText, DalsarioTexts.Instance["Vorschau.Keine"]);
        else
            empty.Visibility = Visibility.Collapsed;
    }

    private static void ShowPreviewEmpty(FrameworkElement empty, System.Windows.Controls.TextBlock text, string hint)
    {
        text.Text = hint;
        empty.Visibility = Visibility.Visible;
    }

    /// Das nächste Element vom Typ T auf dem Weg vom Element nach oben, es selbst eingeschlossen.
    private static T? FindAncestor<T>(DependencyObject? element) where T : DependencyObject
    {
        // Stops at the first T or at the top of the tree, where element becomes null and null is
        // returned.
        while (element is not null and not T)
        {
            // Runs and other content elements have no visual parent, only a logical one.
            element = element is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(element)
                : LogicalTreeHelper.GetParent(element);
        }
        return element as T;
    }

    /// Das erste Element vom Typ T im sichtbaren Baum unter dem Element, es selbst eingeschlossen.
    private static T? FindChild<T>(DependencyObject element) where T : DependencyObject
    {
        if (element is T found)
            return found;
        // Depth-first: the first child's whole subtree is searched before the second child; only
        // visual children are visited.
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(element); i++)
        {
            if (FindChild<T>(VisualTreeHelper.GetChild(element, i)) is { } child)
                return child;
        }
        return null;
    }
}
