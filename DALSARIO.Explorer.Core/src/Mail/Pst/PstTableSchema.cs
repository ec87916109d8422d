/*
 * Builds and holds the byte layout of table-context rows: which column tag sits at which offset,
 * with what width and which bit index (CEnd) in the existence bitmap. Fixed layouts are given as
 * static instances, and For derives one from any tag set by packing columns widest first after the
 * two fixed leading columns. The constructor sorts the columns by tag, indexes them for Find, and
 * derives Rgib from the offsets and widths, so callers read CebOffset and RowSize rather than
 * computing them.
 */
using System.Collections.Generic;
using System.Linq;

namespace DALSARIO.Explorer.Core.Mail.Pst;

/// <summary>
/// Column layout of a table context row. The 4- and 8-byte columns come first, then the
/// 2-byte columns, then the 1-byte columns, and after them the cell existence bitmap.
/// Rgib holds the end offsets of these groups; its last entry is the row size.
/// </summary>
internal sealed class PstTableSchema
{
    /// <summary>
    /// Each tuple is tag, byte offset, width and CEnd. CEnd follows list order while offsets put
    /// wider columns first, so the 1-byte column sits mid-list at 52, just past the last 4-byte
    /// column (48+4). That gives Rgib {52, 52, 53, 55}, since 13 columns need 2 bitmap bytes.
    /// </summary>
    public static readonly PstTableSchema Hierarchy = new(
        (0x67F20003u, 0, 4, 0),
        (0x67F30003u, 4, 4, 1),
        (0x3001001Fu, 8, 4, 2),
        (0x36020003u, 12, 4, 3),
        (0x36030003u, 16, 4, 4),
        (0x360A000Bu, 52, 1, 5),
        (0x0E300102u, 20, 4, 6),
        (0x0E330014u, 24, 8, 7),
        (0x0E340102u, 32, 4, 8),
        (0x0E380003u, 36, 4, 9),
        (0x3613001Fu, 40, 4, 10),
        (0x66350003u, 44, 4, 11),
        (0x66360003u, 48, 4, 12));
    /// <summary>
    /// 8-byte columns share the first group with 4-byte ones rather than preceding them. Here the
    /// 4/8-byte group ends at 116+4=120, the two 1-byte columns take 120 and 121, and 28 columns
    /// need (28+7)/8=4 bitmap bytes, so the row size is 126.
    /// </summary>
    public static readonly PstTableSchema Contents = new(
        (0x67F20003u, 0, 4, 0),
        (0x67F30003u, 4, 4, 1),
        (0x0E170003u, 8, 4, 2),
        (0x001A001Fu, 12, 4, 3),
        (0x0E070003u, 16, 4, 4),
        (0x00170003u, 20, 4, 5),
        (0x0042001Fu, 24, 4, 6),
        (0x0037001Fu, 28, 4, 7),
        (0x0E060040u, 32, 8, 8),
        (0x00390040u, 40, 8, 9),
        (0x0E080003u, 48, 4, 10),
        (0x0E04001Fu, 52, 4, 11),
        (0x0E03001Fu, 56, 4, 12),
        (0x0057000Bu, 120, 1, 13),
        (0x0058000Bu, 121, 1, 14),
        (0x00360003u, 60, 4, 15),
        (0x10970003u, 64, 4, 16),
        (0x0070001Fu, 68, 4, 17),
        (0x00710102u, 72, 4, 18),
        (0x30130102u, 76, 4, 19),
        (0x65C60003u, 80, 4, 20),
        (0x30080040u, 84, 8, 21),
        (0x0E300102u, 92, 4, 22),
        (0x0E330014u, 96, 8, 23),
        (0x0E340102u, 104, 4, 24),
        (0x0E3D0102u, 108, 4, 25),
        (0x0E3C0102u, 112, 4, 26),
        (0x0E380003u, 116, 4, 27));
    public static readonly PstTableSchema AssociatedContents = new(
        (0x67F20003u, 0, 4, 0),
        (0x67F30003u, 4, 4, 1),
        (0x0E170003u, 8, 4, 2),
        (0x001A001Fu, 12, 4, 3),
        (0x0E070003u, 16, 4, 4),
        (0x3001001Fu, 20, 4, 5),
        (0x70030003u, 24, 4, 6),
        (0x70040102u, 28, 4, 7),
        (0x70050102u, 32, 4, 8),
        (0x7006001Fu, 36, 4, 9),
        (0x70070003u, 40, 4, 10),
        (0x6800001Fu, 44, 4, 11),
        (0x6803000Bu, 56, 1, 12),
        (0x68051003u, 48, 4, 13),
        (0x682F001Fu, 52, 4, 14));
    public static readonly PstTableSchema SearchContents = new(
        (0x67F20003u, 0, 4, 0),
        (0x67F30003u, 4, 4, 1),
        (0x67F10003u, 8, 4, 2),
        (0x0E05001Fu, 12, 4, 3),
        (0x0E170003u, 16, 4, 4),
        (0x001A001Fu, 20, 4, 5),
        (0x0E070003u, 24, 4, 6),
        (0x00170003u, 28, 4, 7),
        (0x0042001Fu, 32, 4, 8),
        (0x0037001Fu, 36, 4, 9),
        (0x0E060040u, 40, 8, 10),
        (0x0E080003u, 48, 4, 11),
        (0x0E04001Fu, 52, 4, 12),
        (0x0E03001Fu, 56, 4, 13),
        (0x0057000Bu, 72, 1, 14),
        (0x0058000Bu, 73, 1, 15),
        (0x00360003u, 60, 4, 16),
        (0x0E2A000Bu, 74, 1, 17),
        (0x30080040u, 64, 8, 18));
    public static readonly PstTableSchema Attachments = new(
        (0x67F20003u, 0, 4, 0),
        (0x67F30003u, 4, 4, 1),
        (0x370B0003u, 8, 4, 2),
        (0x0E200003u, 12, 4, 3),
        (0x37050003u, 16, 4, 4),
        (0x3704001Fu, 20, 4, 5));
    public static readonly PstTableSchema Recipients = new(
        (0x67F20003u, 0, 4, 0),
        (0x67F30003u, 4, 4, 1),
        (0x0E0F000Bu, 48, 1, 2),
        (0x3002001Fu, 8, 4, 3),
        (0x3003001Fu, 12, 4, 4),
        (0x0FFF0102u, 16, 4, 5),
        (0x3001001Fu, 20, 4, 6),
        (0x0C150003u, 24, 4, 7),
        (0x300B0102u, 28, 4, 8),
        (0x0FF90102u, 32, 4, 9),
        (0x0FFE0003u, 36, 4, 10),
        (0x39000003u, 40, 4, 11),
        (0x3A40000Bu, 49, 1, 12),
        (0x39FF001Fu, 44, 4, 13));
    public static readonly PstTableSchema ReceiveFolders = new(
        (0x67F20003u, 0, 4, 0),
        (0x67F30003u, 4, 4, 1),
        (0x66050003u, 8, 4, 2),
        (0x001A001Fu, 12, 4, 3));
    public static readonly PstTableSchema OutgoingQueue = new(
        (0x67F20003u, 0, 4, 0),
        (0x67F30003u, 4, 4, 1),
        (0x0E140003u, 8, 4, 2),
        (0x0E100003u, 12, 4, 3),
        (0x00390040u, 16, 8, 4),
        (0x67F10003u, 24, 4, 5),
        (0x0E29001Fu, 28, 4, 6),
        (0x0E070003u, 32, 4, 7),
        (0x000F0040u, 36, 8, 8));
    public static readonly PstTableSchema ChangeHistory = new(
        (0x67F20003u, 0, 4, 0),
        (0x67F30003u, 4, 4, 1),
        (0x0E330014u, 8, 8, 2),
        (0x0E370102u, 16, 4, 3),
        (0x0E380003u, 20, 4, 4));
    public static readonly PstTableSchema Tombstones = new(
        (0x67F20003u, 0, 4, 0),
        (0x67F30003u, 4, 4, 1),
        (0x0E3E0102u, 8, 4, 2),
        (0x0E310102u, 12, 4, 3),
        (0x0E300102u, 16, 4, 4),
        (0x0E380003u, 20, 4, 5),
        (0x0E340102u, 24, 4, 6),
        (0x0E330014u, 28, 8, 7),
        (0x001A001Fu, 36, 4, 8));
    public static readonly PstTableSchema TombstoneDates = new(
        (0x67F20003u, 0, 4, 0),
        (0x67F30003u, 4, 4, 1),
        (0x30070040u, 8, 8, 2),
        (0x0E330014u, 16, 8, 3));
    public static PstTableSchema For(System.Collections.Generic.IEnumerable<uint> tags)
    {
        // Distinct keeps the constructor's ToDictionary from meeting a repeated tag. The two fixed
        // tags are removed because they are always re-added at offsets 0 and 4. The sort puts
        // 8-byte columns first, then 4, 2 and 1 byte, with ties in ascending tag order.
        var ordered = tags.Distinct()
            .Where(t => t != 0x67F20003u && t != 0x67F30003u)
            .OrderByDescending(t => ColumnWidth((ushort)t) == 8).ThenByDescending(t => ColumnWidth((ushort)t)).ThenBy(t => t)
            .ToList();
        // Offsets and CEnd numbering start after the two fixed 4-byte columns, at byte 8 and bit
        // 2.
        var cols = new List<(uint, ushort, byte, byte)>{(0x67F20003u, 0, 4, 0), (0x67F30003u, 4, 4, 1)};
        ushort ib = 8;
        byte cEnd = 2;
        foreach (var t in ordered)
        {
            byte w = ColumnWidth((ushort)t);
            // For tags 0x0E330014, 0x3001001F and 0x360A000B, the widths are 8, 4 and 1. They get
            // offsets 8, 16 and 20 with CEnd 2, 3 and 4, leaving ib at 21; the constructor then
            // gives Rgib {20, 20, 21, 22}.
            cols.Add((t, ib, w, cEnd++));
            ib += w;
        }
        return new PstTableSchema(cols.ToArray());
    }
    public PstTableSchema(params (uint Tag, ushort Ib, byte Width, byte CEnd)[] columns)
    {
        // Columns are ordered by tag, not by offset or CEnd, so list position says nothing about
        // row layout. Duplicate tags make ToDictionary throw.
        Columns = columns.OrderBy(c => c.Tag).ToList();
        _byTag = Columns.ToDictionary(c => c.Tag);
        // Each group end is the largest Ib+Width among its columns, clamped to be at least the
        // previous end, so an absent width class yields an empty group rather than a smaller
        // offset.
        ushort b8 = (ushort)Columns.Where(c => c.Width >= 4).Select(c => c.Ib + c.Width).DefaultIfEmpty(0).Max();
        ushort b2 = (ushort)System.Math.Max(b8, Columns.Where(c => c.Width == 2).Select(c => c.Ib + c.Width).DefaultIfEmpty(0).Max());
        ushort b1 = (ushort)System.Math.Max(b2, Columns.Where(c => c.Width == 1).Select(c => c.Ib + c.Width).DefaultIfEmpty(0).Max());
        // The bitmap takes one bit per column, rounded up to whole bytes: for example, 9 columns
        // need (9+7)/8 = 2 bytes.
        Rgib = new[] { b8, b2, b1, (ushort)(b1 + (Columns.Count + 7) / 8) };
    }
    public IReadOnlyList<(uint Tag, ushort Ib, byte Width, byte CEnd)> Columns { get; }
    public ushort[] Rgib { get; }
    /// <summary>
    /// The existence bitmap begins where the 1-byte group ends.
    /// </summary>
    public int CebOffset => Rgib[2];
    public int RowSize => Rgib[3];
    /// <summary>
    /// Returns null when the tag is not in this schema.
    /// </summary>
    public (uint Tag, ushort Ib, byte Width, byte CEnd)? Find(uint tag) => _byTag.TryGetValue(tag, out var c) ? c : null;
    /// <summary>
    /// Takes the low 16 bits of a tag. Types 5, 6, 7, 20 and 64 get 8 bytes, type 2 gets 2 bytes,
    /// type 11 gets 1 byte, and every other type gets 4 bytes.
    /// </summary>
    internal static byte ColumnWidth(ushort type) => type switch { 5 or 6 or 7 or 20 or 64 => 8, 2 => 2, 11 => 1, _ => 4 };
    private readonly System.Collections.Generic.Dictionary<uint, (uint Tag, ushort Ib, byte Width, byte CEnd)> _byTag;
}
