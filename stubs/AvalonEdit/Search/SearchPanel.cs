// Stand-in for AvalonEdit's search panel: Find (Ctrl+F) on the editor opens a small search box at
// its top right; Enter selects the next match (wrapping round, ignoring case), Escape closes it.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace ICSharpCode.AvalonEdit.Search;

public sealed class SearchPanel
{
    private readonly TextEditor _editor;
    private readonly TextBox _box = new() { Width = 220, Margin = new Thickness(4) };
    private readonly Popup _popup;

    private SearchPanel(TextEditor editor)
    {
        _editor = editor;
        _popup = new Popup
        {
            Child = new Border { Child = _box, Background = SystemColors.WindowBrush, BorderBrush = SystemColors.ActiveBorderBrush, BorderThickness = new Thickness(1) },
            PlacementTarget = editor.TextArea,
            Placement = PlacementMode.Relative,
            StaysOpen = true,
        };
        _box.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter) { FindNext(); e.Handled = true; }
            else if (e.Key == Key.Escape) { _popup.IsOpen = false; _editor.TextArea.Focus(); e.Handled = true; }
        };
        editor.TextArea.CommandBindings.Add(new CommandBinding(ApplicationCommands.Find, (_, _) => Open()));
    }

    public static SearchPanel Install(TextEditor editor) => new(editor);

    private void Open()
    {
        var selected = _editor.SelectedText;
        if (selected.Length > 0 && !selected.Contains('\n')) _box.Text = selected;
        _popup.HorizontalOffset = Math.Max(0, _editor.TextArea.ActualWidth - _box.Width - 30);
        _popup.IsOpen = true;
        _box.Focus();
        _box.SelectAll();
    }

    private void FindNext()
    {
        var needle = _box.Text;
        var text = _editor.Text;
        if (needle.Length == 0) return;
        var from = Math.Min(_editor.SelectionStart + _editor.SelectionLength, text.Length);
        var found = text.IndexOf(needle, from, StringComparison.OrdinalIgnoreCase);
        if (found < 0) found = text.IndexOf(needle, StringComparison.OrdinalIgnoreCase);
        if (found < 0) return;
        _editor.Select(found, needle.Length);
        _editor.ScrollTo(_editor.Document.GetLineByOffset(found).LineNumber, 0);
    }
}
