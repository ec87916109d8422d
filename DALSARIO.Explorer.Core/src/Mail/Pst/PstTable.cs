/*
 * Reads a table context back from a heap: Columns returns the tag of each column descriptor, and
 * Read decodes every row using the header's offsets, the row index BTH and the cell-exists bitmap.
 * Row data comes either from one heap item or from the blocks of a subnode, chosen by the low bits
 * of the stored reference. Each row becomes a PstRow holding only the cells whose bitmap bit is
 * set.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;

namespace DALSARIO.Explorer.Core.Mail.Pst;

/// <summary>
/// Tabelle (TC) auf dem Heap – Beschreibung nach MS-PST §2.3.4.
/// </summary>
public static class PstTable
{
    /// <summary>Spaltenliste eines TC-Heaps.</summary>
    public static List<uint> Columns(PstHeap heap)
    {
        if (heap.ClientSignature != 0x7C)
        {
            throw new InvalidDataException("Keine Tabelle.");
        }
        ReadOnlySpan<byte> h = heap.Get(heap.UserRoot).Span;
        if (h[0] != 0x7C)
        {
            throw new InvalidDataException("Kein Tabellenkopf.");
        }
        List<uint> cols = new();
        // h[1] is the column count; descriptors are 8 bytes each from offset 22, with the tag in
        // their first four bytes.
        for (int i = 0; i < h[1]; i++)
        {
            cols.Add(BinaryPrimitives.ReadUInt32LittleEndian(h.Slice(22 + (i * 8))));
        }
        return cols;
    }

    /// <summary>Liest alle Zeilen einer Tabelle auf dem Heap.</summary>
    public static List<PstRow> Read(PstHeap heap)
    {
        if (heap.ClientSignature != 0x7C)
        {
            throw new InvalidDataException("Keine Tabelle.");
        }
        ReadOnlySpan<byte> h = heap.Get(heap.UserRoot).Span;
        if (h[0] != 0x7C)
        {
            throw new InvalidDataException("Kein Tabellenkopf.");
        }
        int cols = h[1];
        // Offsets 6 and 8 are the third and fourth rgib entries, used here as the start of the
        // cell-exists bitmap and the full row size.
        int cebOffset = BinaryPrimitives.ReadUInt16LittleEndian(h.Slice(6));
        int rowSize = BinaryPrimitives.ReadUInt16LittleEndian(h.Slice(8));
        uint hidIndex = BinaryPrimitives.ReadUInt32LittleEndian(h.Slice(10));
        uint hidRows = BinaryPrimitives.ReadUInt32LittleEndian(h.Slice(14));
        List<(ushort TagType, ushort TagId, int Offset, int Size, int Bit)> layout = new();
        for (int i = 0; i < cols; i++)
        {
            ReadOnlySpan<byte> c = h.Slice(22 + (i * 8));
            uint tag = BinaryPrimitives.ReadUInt32LittleEndian(c);
            // The tag is split into type (low 16 bits) and ID (high 16 bits).
            layout.Add(((ushort)tag, (ushort)(tag >> 16), BinaryPrimitives.ReadUInt16LittleEndian(c.Slice(4)), c[6], c[7]));
        }
        List<PstRow> rows = new();
        if (hidRows == 0 || rowSize == 0)
        {
            return rows;
        }
        List<byte[]> blocks;
        // Nonzero low 5 bits mark a subnode NID whose data blocks hold the rows; otherwise it is a
        // HID and that single heap item is the only block.
        if ((hidRows & 0x1F) != 0)
        {
            blocks = heap.Subnodes.ReadBlocks(hidRows);
        }
        else
        {
            List<byte[]> single = new();
            CollectionsMarshal.SetCount(single, 1);
            CollectionsMarshal.AsSpan(single)[0] = heap.Get(hidRows).ToArray();
            blocks = single;
        }
        if (blocks.Count == 0)
        {
            return rows;
        }
        // Rows never span blocks, so the first block's length gives rows per block; an 8000-byte
        // block with 100-byte rows holds 80, and row 170 then lies in block 2 at offset 1000.
        int rowsPerBlock = Math.Max(1, blocks[0].Length / rowSize);
        List<int> indexOrder = new();
        if (hidIndex != 0)
        {
            foreach ((byte[] _, byte[] data) in heap.ReadTree(hidIndex))
            {
                // Index data is the row position, read as 4 or 2 bytes by its length; sorting
                // returns rows in stored order, not row ID order.
                indexOrder.Add((int) (data.Length >= 4 ? BinaryPrimitives.ReadUInt32LittleEndian(data) : BinaryPrimitives.ReadUInt16LittleEndian(data)));
            }
            indexOrder.Sort();
        }
        else
        {
            // Without an index, every whole row in every block is read.
            indexOrder.AddRange(Enumerable.Range(0, blocks.Sum(b => b.Length / rowSize)));
        }
        foreach (int rowIndex in indexOrder)
        {
            int blockIndex = rowIndex / rowsPerBlock;
            // Positions beyond the available blocks or block length are skipped instead of
            // failing.
            if (blockIndex >= blocks.Count)
            {
                continue;
            }
            int offset = (rowIndex % rowsPerBlock) * rowSize;
            if (offset + rowSize > blocks[blockIndex].Length)
            {
                continue;
            }
            Span<byte> row = blocks[blockIndex].AsSpan(offset, rowSize);
            Dictionary<ushort, (ushort Type, byte[] Data)> values = new();
            foreach ((ushort tagType, ushort tagId, int off, int size, int bit) in layout)
            {
                if ((row[cebOffset + (bit / 8)] & (0x80 >> (bit % 8))) == 0)
                {
                    continue;
                }
                Span<byte> cell = row.Slice(off, size);
                if (PropType.IsFixed(tagType))
                {
                    values[tagId] = (tagType, cell.ToArray());
                }
                else
                {
                    try
                    {
                        // Variable-size cells hold an HNID that GetHnid resolves to the value
                        // bytes.
                        values[tagId] = (tagType, heap.GetHnid(BinaryPrimitives.ReadUInt32LittleEndian(cell)));
                    }
                    catch (InvalidDataException)
                    {
                        // Verlinkter Heap-Block fehlt – Spalte überspringen.
                    }
                }
            }
            rows.Add(new PstRow(values));
        }
        return rows;
    }
}
