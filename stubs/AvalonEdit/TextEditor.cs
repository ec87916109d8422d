// Stand-in for AvalonEdit's TextEditor (no package source here serves AvalonEdit): a Control that
// hosts one TextBox (the TextArea) and offers only the members EditorWindow uses. The TextBox
// cannot colour text or draw a line-number margin: SyntaxHighlighting, ShowLineNumbers and
// Options.HighlightCurrentLine are kept, not drawn; Options.ConvertTabsToSpaces is kept, Tab types a tab.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Highlighting;

[assembly: XmlnsDefinition("http://icsharpcode.net/sharpdevelop/avalonedit", "ICSharpCode.AvalonEdit")]

namespace ICSharpCode.AvalonEdit;

public class TextEditor : Control
{
    public TextEditor()
    {
        TextArea = new TextArea();
        Document = new TextDocument(TextArea);
        AddLogicalChild(TextArea);
        AddVisualChild(TextArea);
        TextArea.TextChanged += (_, _) => TextChanged?.Invoke(this, EventArgs.Empty);
    }

    public TextArea TextArea { get; }

    public TextDocument Document { get; }

    public TextEditorOptions Options { get; } = new();

    public event EventHandler? TextChanged;

    public IHighlightingDefinition? SyntaxHighlighting { get; set; }

    public bool ShowLineNumbers { get; set; }

    public string Text
    {
        get => TextArea.Text;
        set => TextArea.Text = value;
    }

    public bool IsReadOnly
    {
        get => TextArea.IsReadOnly;
        set => TextArea.IsReadOnly = value;
    }

    public bool WordWrap
    {
        get => TextArea.TextWrapping != TextWrapping.NoWrap;
        set => TextArea.TextWrapping = value ? TextWrapping.Wrap : TextWrapping.NoWrap;
    }

    public ScrollBarVisibility HorizontalScrollBarVisibility
    {
        get => TextArea.HorizontalScrollBarVisibility;
        set => TextArea.HorizontalScrollBarVisibility = value;
    }

    public ScrollBarVisibility VerticalScrollBarVisibility
    {
        get => TextArea.VerticalScrollBarVisibility;
        set => TextArea.VerticalScrollBarVisibility = value;
    }

    public int SelectionStart => TextArea.SelectionStart;

    public int SelectionLength => TextArea.SelectionLength;

    public string SelectedText => TextArea.SelectedText;

    public void Select(int start, int length) => TextArea.Select(start, length);

    public void ScrollToHome() => TextArea.ScrollToHome();

    /// <summary>Scrolls the 1-based line into view; the TextBox scrolls by whole lines.</summary>
    public void ScrollTo(int line, int column) => TextArea.ScrollToLine(Math.Max(0, line - 1));

    protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        base.OnGotKeyboardFocus(e);
        // Focus belongs to the text, not to the frame around it.
        if (ReferenceEquals(e.NewFocus, this)) TextArea.Focus();
    }

    protected override System.Collections.IEnumerator LogicalChildren => new[] { TextArea }.GetEnumerator();

    protected override int VisualChildrenCount => 1;

    protected override Visual GetVisualChild(int index) => TextArea;

    protected override Size MeasureOverride(Size constraint)
    {
        TextArea.Measure(constraint);
        return TextArea.DesiredSize;
    }

    protected override Size ArrangeOverride(Size arrangeBounds)
    {
        TextArea.Arrange(new Rect(arrangeBounds));
        return arrangeBounds;
    }
}

public class TextEditorOptions
{
    public bool ConvertTabsToSpaces { get; set; }

    public bool HighlightCurrentLine { get; set; }
}
