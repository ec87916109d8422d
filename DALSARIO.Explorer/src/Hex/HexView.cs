/*
 * Draws offset, hex and character columns straight from a HexDocument in OnRender, reading only
 * the visible rows plus one on each paint. The caret offset, top row, side and nibble state are
 * shared by the mouse, keyboard and text handlers, which mostly move the caret through MoveCaret.
 * MoveCaret then calls Refresh, which syncs the optional scroll bar, repaints and raises
 * StateChanged. Each render size change picks 64, 32 or 16 bytes per row to fit the width. Until
 * Open is called, only the background is painted and input does nothing.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

using Linq = System.Linq.Enumerable;

namespace DALSARIO.Explorer.Hex;

/// <summary>Die eigentliche Hex-Ansicht: zeichnet direkt, ohne Zeilencontainer, Offset, Hex-Spalte und Textansicht.</summary>
public sealed class HexView : FrameworkElement
{
    /// <summary>
    /// Only FitRowWidth changes this; RowCount, caret movement and scrolling all depend on it.
    /// </summary>
    public int BytesPerRow { get; private set; } = 16;

    private const double FontSize = 13;

    /// <summary>
    /// Every horizontal position multiplies a character count by this width, so the layout relies
    /// on every glyph being as wide as "0".
    /// </summary>
    private double _charWidth;
    private double _rowHeight;

    private readonly Typeface _typeface = new("Cascadia Mono, Consolas");

    /// <summary>
    /// True means the next typed hex digit replaces the upper four bits. Every caret move, Tab and
    /// Open reset it to true.
    /// </summary>
    private bool _highNibble = true;

    /// <summary>Wird jedes Mal aufgerufen, wenn sich der Inhalt ändert (Kopf, Cursor, Änderung).</summary>
    public event EventHandler? StateChanged;

    public HexDocument? Document { get; private set; }
    /// <summary>
    /// The view only writes to this bar, in UpdateScrollBar; when it is null, scrolling still
    /// works.
    /// </summary>
    public ScrollBar? ScrollBar { get; set; }

    public long CaretOffset { get; private set; }

    /// <summary>True, wenn der Cursor in der Textspalte steht.</summary>
    public bool TextSide { get; private set; }

    public long TopRow { get; private set; }

    /// <summary>
    /// Kept at least 1, e.g. before layout when ActualHeight is 0.
    /// </summary>
    public int VisibleRows => Math.Max(1, (int)(ActualHeight / _rowHeight));

    /// <summary>
    /// Rounds up, so a partial last row counts: a length of 33 at 16 bytes per row gives (33 + 15)
    /// / 16 = 3 rows.
    /// </summary>
    public long RowCount => Document is null ? 0 : (Document.Length + BytesPerRow - 1) / BytesPerRow;

    public HexView()
    {
        Focusable = true;
        FocusVisualStyle = null;
        Cursor = Cursors.IBeam;

        var probe = Text("0", Brushes.Black);
        _charWidth = probe.WidthIncludingTrailingWhitespace;
        // Glyphs are drawn at y + 3, which centres them in the extra 6 pixels.
        _rowHeight = Math.Ceiling(probe.Height + 6);
    }

    public void Open(HexDocument document)
    {
        Document = document;
        CaretOffset = 0;
        TopRow = 0;
        _highNibble = true;
        Refresh();
    }

    public void GoTo(long offset)
    {
        if (Document is null)
        {
            return;
        }

        // An empty document clamps to 0. TopRow is set one row above the target: offset 0x100 at
        // 16 bytes per row gives row 16 and TopRow 15.
        CaretOffset = Math.Clamp(offset, 0, Math.Max(0, Document.Length - 1));
        _highNibble = true;
        TopRow = Math.Max(0, CaretOffset / BytesPerRow - 1);
        Refresh();
    }

    public void Refresh()
    {
        UpdateScrollBar();
        InvalidateVisual();
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    public void ScrollTo(long row)
    {
        // The upper bound lets the last page fill the view. Unlike Refresh, this neither updates
        // the scroll bar nor raises StateChanged.
        TopRow = Math.Clamp(row, 0, Math.Max(0, RowCount - VisibleRows));
        InvalidateVisual();
    }

    // ------------------------------------------------------------------ Geometrie

    private int OffsetDigits => Document is { Length: > uint.MaxValue } ? 12 : 8;
    /// <summary>
    /// Two character widths of gap separate the offset digits from the hex column.
    /// </summary>
    private double HexStart => (OffsetDigits + 2) * _charWidth;

    /// <summary>
    /// The widths are ordered widest first, so FirstOrDefault takes the widest that fits. 16 is the
    /// fallback even when it is too wide.
    /// </summary>
    private static readonly int[] RowWidths = [64, 32, 16];

    private void FitRowWidth()
    {
        var bytes = Linq.FirstOrDefault(RowWidths, b => WidthFor(b) <= ActualWidth, 16);
        if (bytes == BytesPerRow)
        {
            return;
        }

        // Keeps the first visible byte in view: TopRow 10 at 16 bytes is offset 160, and at 64
        // bytes TopRow becomes 2, starting at 128.
        var offset = TopRow * BytesPerRow;
        BytesPerRow = bytes;
        TopRow = offset / BytesPerRow;
        Refresh();
    }

    /// <summary>
    /// Each byte takes two digits plus a space, with one extra space after every eighth byte:
    /// column 9 starts at 27 + 1 = 28 characters.
    /// </summary>
    private static int HexChars(int column) => column * 3 + column / 8;

    private double HexX(int column) => HexStart + HexChars(column) * _charWidth;

    /// <summary>
    /// Starts after the last byte's two digits plus a two-character gap.
    /// </summary>
    private double TextStart => HexStart + (HexChars(BytesPerRow - 1) + 4) * _charWidth;

    /// <summary>Benötigte Breite für eine Zeile mit <paramref name="bytes"/> Bytes.</summary>
    private double WidthFor(int bytes) => (OffsetDigits + 2 + HexChars(bytes - 1) + 4 + bytes) * _charWidth + 8;

    // ------------------------------------------------------------------ Zeichnen

    protected override void OnRender(DrawingContext dc)
    {
        // Theme brushes are looked up on every paint, so resource changes show on the next
        // repaint.
        var background = BrushOf("Dalsario.Grund");

        dc.DrawRectangle(background, null, new Rect(0, 0, ActualWidth, ActualHeight));

        if (Document is null)
        {
            return;
        }

        var textBrush = BrushOf("Dalsario.Text");
        var mutedBrush = BrushOf("Dalsario.Gedimmt");
        var accentBrush = BrushOf("Dalsario.Akzent");
        var accentText = BrushOf("Dalsario.AkzentText");
        var changedBrush = BrushOf("Dalsario.Fehler");
        var linePen = new Pen(BrushOf("Dalsario.Linie"), 1);
        var cardBrush = BrushOf("Dalsario.KarteGrund");

        // The extra row covers a partly visible bottom line. Near the end, got can be smaller than
        // the buffer.
        var rows = VisibleRows + 1;
        var buffer = new byte[rows * BytesPerRow];
        var first = TopRow * BytesPerRow;
        var got = Document.Read(first, buffer);
        // A sector size of 1 or less turns the sector separator lines off.
        var sector = Document.Source.SectorSize;

        for (var row = 0; row < rows; row++)
        {
            var offset = first + row * BytesPerRow;
            if (offset >= Document.Length)
            {
                break;
            }

            var y = row * _rowHeight;

            // Trennlinie an jeder Sektorgrenze.
            if (sector > 1 && offset % sector == 0 && offset > 0)
            {
                dc.DrawLine(linePen, new Point(0, y + 0.5), new Point(ActualWidth, y + 0.5));
            }

            // Offsets switch to 12 digits once the length exceeds uint.MaxValue.
            dc.DrawText(Text(offset.ToString(OffsetDigits == 12 ? "X12" : "X8", CultureInfo.InvariantCulture), mutedBrush), new Point(0, y + 3));

            for (var column = 0; column < BytesPerRow; column++)
            {
                var index = row * BytesPerRow + column;
                var at = offset + column;
                // Stops at the last byte actually read or at the document end, whichever comes
                // first.
                if (index >= got || at >= Document.Length)
                {
                    break;
                }

                var value = buffer[index];
                var isCaret = at == CaretOffset;
                var changed = Document.IsChanged(at);

                var x = HexX(column);
                var tx = TextStart + column * _charWidth;

                if (isCaret)
                {
                    // Both columns mark the caret byte: the active side gets the accent brush, the
                    // other side the card brush.
                    dc.DrawRectangle(TextSide ? cardBrush : accentBrush, null, new Rect(x - 1, y + 1, _charWidth * 2 + 2, _rowHeight - 2));
                    dc.DrawRectangle(TextSide ? accentBrush : cardBrush, null, new Rect(tx, y + 1, _charWidth, _rowHeight - 2));
                }

                var hexBrush = isCaret && !TextSide ? accentText : (changed ? changedBrush : textBrush);
                // Bytes outside 32–126 are dimmed and drawn as a middle dot.
                var charBrush = isCaret && TextSide ? accentText : changed ? changedBrush : value is >= 32 and < 127 ? textBrush : mutedBrush;

                // Changed bytes are drawn in bold with the error brush.
                dc.DrawText(Text(value.ToString("X2", CultureInfo.InvariantCulture), hexBrush, changed), new Point(x, y + 3));
                dc.DrawText(Text(value is >= 32 and < 127 ? ((char)value).ToString() : "·", charBrush, changed), new Point(tx, y + 3));
            }
        }
    }

    /// <summary>
    /// Asks for the width of 16 bytes per row, and a height of 400 when the height is
    /// unconstrained.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) => new(WidthFor(16), double.IsInfinity(availableSize.Height) ? 400 : availableSize.Height);

    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);
        // FitRowWidth runs first because the row count and the scroll range depend on the row
        // width.
        FitRowWidth();
        UpdateScrollBar();
    }

    // ------------------------------------------------------------------ Eingabe

    protected override void OnMouseDown(MouseButtonEventArgs e)
    {
        base.OnMouseDown(e);
        Focus();

        if (Document is null)
        {
            return;
        }

        var point = e.GetPosition(this);
        // The row is not clamped here; MoveCaret clamps the final offset to the document end.
        var row = TopRow + (long)(point.Y / _rowHeight);

        if (point.X >= TextStart)
        {
            TextSide = true;
            // The character column is simply the distance past TextStart in character widths.
            var column = (int)((point.X - TextStart) / _charWidth);
            column = Math.Clamp(column, 0, BytesPerRow - 1);
            MoveCaret(row * BytesPerRow + column);
            return;
        }

        TextSide = false;

        // Nächstgelegene Hex-Spalte zur Klickposition.
        var x = (e.GetPosition(this).X - HexStart) / _charWidth;
        // x is measured in characters from HexStart, and c is a column index. Subtracting 1
        // compares x with the middle of a two-digit cell: column 1 starts at 3, so a click at 4.2
        // is 0.2 away.
        var position = Linq.MinBy(Enumerable.Range(0, BytesPerRow), c => Math.Abs(x - 1 - HexChars(c)));
        position = Math.Clamp(position, 0, BytesPerRow - 1);

        MoveCaret(row * BytesPerRow + position);
    }

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        base.OnMouseWheel(e);
        // Each wheel notch scrolls three rows. A positive delta (wheel up) moves toward the start.
        ScrollTo(TopRow - Math.Sign(e.Delta) * 3);
        UpdateScrollBar();
        e.Handled = true;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (Document is null)
        {
            return;
        }

        var ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        // Targets may fall outside the document; MoveCaret clamps them. With the caret at 37 and
        // 16 bytes per row, Home gives 32 and End gives 47.
        long? target = e.Key switch
        {
            Key.Left => CaretOffset - 1,
            Key.Right => CaretOffset + 1,
            Key.Up => CaretOffset - BytesPerRow,
            Key.Down => CaretOffset + BytesPerRow,
            Key.PageUp => CaretOffset - BytesPerRow * (VisibleRows - 1),
            Key.PageDown => CaretOffset + BytesPerRow * (VisibleRows - 1),
            Key.Home => ctrl ? 0 : CaretOffset / BytesPerRow * BytesPerRow,
            Key.End => ctrl ? Document.Length - 1 : CaretOffset / BytesPerRow * BytesPerRow + BytesPerRow - 1,
            _ => null
        };

        if (target is not null)
        {
            MoveCaret(target.Value);
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Tab)
        {
            // Switching sides restarts hex entry at the high nibble.
            TextSide = !TextSide;
            _highNibble = true;
            Refresh();
            e.Handled = true;
        }
    }

    protected override void OnTextInput(TextCompositionEventArgs e)
    {
        base.OnTextInput(e);
        // Only single characters on an editable document are accepted.
        if (Document is null || !Document.IsEditable || e.Text.Length != 1)
        {
            return;
        }

        var c = e.Text[0];

        if (TextSide)
        {
            // The text side writes only printable ASCII, 0x20 to 0x7E, as the byte value.
            if (c is < ' ' or > '~')
            {
                return;
            }

            Document.SetByte(CaretOffset, (byte)c);
            MoveCaret(CaretOffset + 1);
            e.Handled = true;
            return;
        }

        if (!Uri.IsHexDigit(c))
        {
            return;
        }

        var nibble = Convert.ToByte(c.ToString(), 16);
        var current = Document.ReadByte(CaretOffset);

        // The first digit sets the high nibble and keeps the low one; the second sets the low
        // nibble and advances. For 0x3C, typing A then 5 gives 0xAC, then 0xA5.
        if (_highNibble)
        {
            Document.SetByte(CaretOffset, (byte)((nibble << 4) | (current & 0x0F)));
            _highNibble = false;
            Refresh();
        }
        else
        {
            Document.SetByte(CaretOffset, (byte)((current & 0xF0) | nibble));
            MoveCaret(CaretOffset + 1);
        }

        e.Handled = true;
    }

    private void MoveCaret(long offset)
    {
        if (Document is null)
        {
            return;
        }

        // Scrolls as little as needed: with 20 visible rows, TopRow 0 and the caret on row 25,
        // TopRow becomes 6.
        CaretOffset = Math.Clamp(offset, 0, Math.Max(0, Document.Length - 1));
        _highNibble = true;

        var row = CaretOffset / BytesPerRow;
        if (row < TopRow)
        {
            TopRow = row;
        }
        else if (row >= TopRow + VisibleRows)
        {
            TopRow = row - VisibleRows + 1;
        }

        Refresh();
    }

    private void UpdateScrollBar()
    {
        if (ScrollBar is null)
        {
            return;
        }

        ScrollBar.Minimum = 0;
        // This upper bound matches the one in ScrollTo. ViewportSize sets the thumb in proportion
        // to the visible rows.
        ScrollBar.Maximum = Math.Max(0, RowCount - VisibleRows);
        ScrollBar.ViewportSize = VisibleRows;
        ScrollBar.LargeChange = VisibleRows;
        ScrollBar.SmallChange = 1;
        ScrollBar.Value = TopRow;
    }

    /// <summary>
    /// The bold typeface is built anew on each call. PixelsPerDip follows the element's current
    /// DPI.
    /// </summary>
    private FormattedText Text(string value, Brush brush, bool bold = false) => new(value, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, bold ? new Typeface(_typeface.FontFamily, FontStyles.Normal, FontWeights.Bold, FontStretches.Normal) : _typeface, FontSize, brush, VisualTreeHelper.GetDpi(this).PixelsPerDip);

    /// <summary>
    /// A missing or non-brush resource falls back to gray.
    /// </summary>
    private Brush BrushOf(string key) => TryFindResource(key) as Brush ?? Brushes.Gray;
}
