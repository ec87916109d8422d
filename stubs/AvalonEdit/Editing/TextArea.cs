// Stand-in for AvalonEdit's TextArea and Caret: the TextBox that holds the text, and a caret with
// 1-based line and column computed from the text (see TextEditor.cs).
using System.Windows;
using System.Windows.Controls;
using ICSharpCode.AvalonEdit.Document;

namespace ICSharpCode.AvalonEdit.Editing;

public class TextArea : TextBox
{
    public TextArea()
    {
        AcceptsReturn = true;
        AcceptsTab = true;
        TextWrapping = TextWrapping.NoWrap;
        Caret = new Caret(this);
    }

    public Caret Caret { get; }
}

public sealed class Caret
{
    private readonly TextArea _area;

    internal Caret(TextArea area)
    {
        _area = area;
        area.SelectionChanged += (_, _) => PositionChanged?.Invoke(this, EventArgs.Empty);
    }

    public event EventHandler? PositionChanged;

    public int Line
    {
        get => TextDocument.LineNumberAt(_area.Text, _area.CaretIndex);
        set => Move(value, 1);
    }

    public int Column
    {
        get => _area.CaretIndex - TextDocument.LineStart(_area.Text, Line) + 1;
        set => Move(Line, value);
    }

    /// <summary>Column is clamped to the line's end, as a caret cannot stand past it.</summary>
    private void Move(int line, int column)
    {
        var text = _area.Text;
        var start = TextDocument.LineStart(text, line);
        var end = start;
        while (end < text.Length && text[end] is not ('\r' or '\n')) end++;
        _area.CaretIndex = Math.Min(start + Math.Max(0, column - 1), end);
    }
}
