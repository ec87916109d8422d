// Stand-in for AvalonEdit's TextDocument and UndoStack over the TextArea's TextBox (see
// TextEditor.cs). Lines end at "\r\n", "\n" or "\r", as in AvalonEdit.
using ICSharpCode.AvalonEdit.Editing;

namespace ICSharpCode.AvalonEdit.Document;

public sealed class TextDocument
{
    private readonly TextArea _area;

    internal TextDocument(TextArea area)
    {
        _area = area;
        UndoStack = new UndoStack(area);
    }

    public UndoStack UndoStack { get; }

    public int LineCount => LineNumberAt(_area.Text, _area.Text.Length);

    public DocumentLine GetLineByOffset(int offset) => new(LineNumberAt(_area.Text, offset));

    /// <summary>Replaces through the TextBox's selection, so the change can be undone.</summary>
    public void Replace(int offset, int length, string text)
    {
        _area.Select(offset, length);
        _area.SelectedText = text;
    }

    /// <summary>Changes between BeginUpdate and EndUpdate are one undo step.</summary>
    public void BeginUpdate() => _area.BeginChange();

    public void EndUpdate() => _area.EndChange();

    internal static int LineNumberAt(string text, int offset)
    {
        var line = 1;
        var end = Math.Min(offset, text.Length);
        for (var i = 0; i < end; i++)
        {
            if (EndsLine(text, i)) line++;
        }
        return line;
    }

    internal static int LineStart(string text, int line)
    {
        var at = 0;
        for (var current = 1; current < line && at < text.Length; at++)
        {
            if (EndsLine(text, at)) current++;
        }
        return at;
    }

    /// <summary>The character at <paramref name="i"/> is the last of a line break ("\n", or "\r" not before "\n").</summary>
    private static bool EndsLine(string text, int i) =>
        text[i] == '\n' || (text[i] == '\r' && (i + 1 >= text.Length || text[i + 1] != '\n'));
}

public sealed record DocumentLine(int LineNumber);

/// <summary>
/// The TextBox keeps the undo steps; the original file is the text at the last MarkAsOriginalFile,
/// so undoing back to it counts as unchanged again.
/// </summary>
public sealed class UndoStack
{
    private readonly TextArea _area;
    private string _original = "";

    internal UndoStack(TextArea area) => _area = area;

    public bool IsOriginalFile => _area.Text == _original;

    public void MarkAsOriginalFile() => _original = _area.Text;

    public void ClearAll()
    {
        // A TextBox empties its undo history when undo is switched off.
        _area.IsUndoEnabled = false;
        _area.IsUndoEnabled = true;
    }
}
