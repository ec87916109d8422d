/*
 * Builds the LTP layer of a PST file for writing: PstProp values are collected, PropertyContext
 * and Table lay them out in a PstHeapBuilder as a BTH or a table context, and Write turns the heap
 * pages into data blocks through PstNdbWriter. Heap allocations get HIDs as they are added, while
 * values too big for a heap item go to their own data blocks and are reached through subnode NIDs.
 * Header items are allocated first with placeholder bytes and filled later via Replace, because
 * their content depends on HIDs handed out afterwards. UserRoot must be set before Write, which
 * emits the pages and the subnode list together.
 */
using System.Buffers.Binary;

namespace DALSARIO.Explorer.Core.Mail.Pst;

/// <summary>Ein Merkmal für den Knotenkontext: Tag-ID, Tag-Typ und Rohwert.</summary>
internal readonly record struct PstProp(ushort Id, ushort Type, byte[] Value)
{
    /// <summary>
    /// Tag packs the property ID into the high 16 bits and the type into the low 16; ID 0x3001 with
    /// type 0x001F gives 0x3001001F, the form that table column descriptors and schema.Find use.
    /// </summary>
    public uint Tag => ((uint)Id << 16) | Type;

    public static PstProp Int32(ushort id, int value) => new(id, 0x0003, BitConverter.GetBytes(value));
    public static PstProp Bool(ushort id, bool value) => new(id, 0x000B, [value ? (byte)1 : (byte)0]);
    /// <summary>
    /// Text is UTF-16 without a terminator, so an empty string gives an empty array, which the heap
    /// later stores as reference 0.
    /// </summary>
    public static PstProp Text(ushort id, string value) => new(id, 0x001F, System.Text.Encoding.Unicode.GetBytes(value));
    public static PstProp Binary(ushort id, byte[] value) => new(id, 0x0102, value);
    public static PstProp Int64(ushort id, long value) => new(id, 0x0014, BitConverter.GetBytes(value));
    /// <summary>
    /// Time stores the value as a FILETIME via ToFileTimeUtc, so a Local or Unspecified DateTime is
    /// first converted by the usual .NET rules.
    /// </summary>
    public static PstProp Time(ushort id, DateTime value) => new(id, 0x0040, BitConverter.GetBytes(value.ToFileTimeUtc()));

    /// <summary>
    /// All copies each property of source whose TryGet succeeds, in the order of source.Ids; keep
    /// receives ID and type and filters them, and a null keep takes all.
    /// </summary>
    public static List<PstProp> All(PstProperties source, Func<ushort, ushort, bool>? keep = null)
    {
        List<PstProp> list = new();
        foreach (ushort id in source.Ids)
        {
            if (!source.TryGet(id, out ushort type, out byte[] value))
            {
                continue;
            }
            if (keep == null || keep(id, type))
            {
                list.Add(new PstProp(id, type, value));
            }
        }
        return list;
    }
}

/// <summary>
/// Heap-Aufbau: Blöcke mit Kopf (Blocksignatur, Client-Signatur, Wurzel), Allokationen mit 32-Bit-HIDs
/// und der Zeigerliste am Blockende; große Werte liegen in Subknoten. Die Wurzel setzt der Besitzer über UserRoot.
/// </summary>
internal sealed class PstHeapBuilder
{
    /// <summary>
    /// MaxAllocation caps one heap item; Value sends anything larger to a subnode, and Tree uses it
    /// to size leaf and intermediate nodes.
    /// </summary>
    public const int MaxAllocation = 3580;
    /// <summary>
    /// This matches the 11-bit index field of a HID, and Replace also uses it as the 0x7FF mask.
    /// </summary>
    private const int MaxAllocationsPerBlock = 2047;
    private readonly PstNdbWriter _ndb;
    private readonly byte _clientSignature;
    /// <summary>
    /// _blocks holds each heap page's entries in allocation order and _used their summed byte
    /// length; both lists grow in step and always hold at least one page.
    /// </summary>
    private readonly List<List<byte[]>> _blocks = [new()];
    private readonly List<int> _used = [0];
    private readonly List<(uint Nid, ulong DataBid, ulong Sub)> _subnodes = new();
    private uint _nextSubnode = 1;

    public PstHeapBuilder(PstNdbWriter ndb, byte clientSignature)
    {
        _ndb = ndb;
        _clientSignature = clientSignature;
    }

    public uint UserRoot { get; set; }

    /// <summary>
    /// Page 0 has a 12-byte header with signatures and UserRoot, page 8 and every 128th page after
    /// it (8, 136, 264 …) have 66 bytes, and all others 2 bytes holding only the map offset.
    /// </summary>
    private static int HeaderSize(int block) => block == 0 ? 12 : (block - 8) % 128 == 0 && block >= 8 ? 2 + 64 : 2;

    /// <summary>
    /// The page map is two 16-bit counts plus count + 1 offsets, the last marking the end of the
    /// final entry; 3 entries give 4 + 8 = 12 bytes.
    /// </summary>
    private static int MapSize(int count) => 4 + ((count + 1) * 2);

    /// <summary>Einen Eintrag anlegen; HID = Blockindex und laufender Index, Typ 0.</summary>
    public uint Allocate(byte[] data)
    {
        if (data.Length > MaxAllocation)
        {
            throw new ArgumentException("Zu groß für den Heap.", nameof(data));
        }
        int block = _blocks.Count - 1;
        List<byte[]> entries = _blocks[block];
        // A new page starts when the index field would overflow, or when header, data, a map
        // already counting this entry and one byte of alignment padding no longer fit into
        // MaxBlockData.
        if (entries.Count >= MaxAllocationsPerBlock ||
            HeaderSize(block) + _used[block] + data.Length + MapSize(entries.Count + 1) + 1 > PstNdbWriter.MaxBlockData)
        {
            _blocks.Add(new List<byte[]>());
            _used.Add(0);
            block++;
            entries = _blocks[block];
        }
        entries.Add(data);
        _used[block] += data.Length;
        // The index is 1-based and sits above the 5 low type bits; the first allocation in page 1
        // gives (1 << 16) | (1 << 5) = 0x10020.
        return (uint)((block << 16) | (entries.Count << 5));
    }

    /// <summary>Einen Eintrag mit neuen Daten gleicher Länge überschreiben.</summary>
    public void Replace(uint hid, byte[] data)
    {
        List<byte[]> entries = _blocks[(int)(hid >> 16)];
        // Replace reverses the HID layout from Allocate, so hid must come from Allocate; requiring
        // equal length keeps _used exact, so later fit checks and Write offsets stay correct.
        int index = ((int)(hid >> 5) & MaxAllocationsPerBlock) - 1;
        if (entries[index].Length != data.Length)
        {
            throw new ArgumentException("Andere Länge.", nameof(data));
        }
        entries[index] = data;
    }

    /// <summary>Einen Wert ablegen: passt er auf einen Block, liegt er im Heap, größere
    /// Werte kommen als eigener Datenblock über einen Subknoten (MS-PST §2.3.3.2).</summary>
    public uint Value(byte[] data)
    {
        // An empty value gets reference 0 and nothing is stored.
        if (data.Length == 0)
        {
            return 0;
        }
        if (data.Length <= MaxAllocation)
        {
            return Allocate(data);
        }
        // Larger values are written as data through PstNdbWriter and referenced by a fresh subnode
        // NID instead of a HID.
        ulong dataBid = _ndb.WriteData(data);
        return AddSubnode(dataBid, 0, null);
    }

    /// <summary>Subbaum aus Datenknoten-Bid (und Sub-Bid) unter einem neuen NID anlegen.</summary>
    public uint AddSubnode(ulong dataBid, ulong subBid, uint? nid = null)
    {
        // Generated NIDs put a counter above the low bits 0x1F; the first is (1 << 5) | 0x1F =
        // 0x3F. Nonzero low bits are what PstTable.Read uses to tell a NID from a HID.
        uint identity = nid ?? ((_nextSubnode++ << 5) | 0x1Fu);
        _subnodes.Add((identity, dataBid, subBid));
        return identity;
    }

    /// <summary>Heap-Knoten schreiben; Ergebnis Heap-Bid und Subknoten-Bid.</summary>
    public (ulong Heap, ulong Sub) Write()
    {
        List<byte[]> datas = new();
        for (int block = 0; block < _blocks.Count; block++)
        {
            List<byte[]> entries = _blocks[block];
            int headerSize = HeaderSize(block);
            int mapStart = headerSize + _used[block];
            // An odd end offset is raised by one so the map starts on a 2-byte boundary; this is
            // the padding byte Allocate reserved.
            mapStart += mapStart & 1; // wortausgerichtet
            byte[] data = new byte[mapStart + MapSize(entries.Count)];
            Span<byte> span = data.AsSpan();
            // Every page begins with the map offset; page 0 adds heap signature 0xEC, the client
            // signature and UserRoot, so UserRoot must be final before Write.
            BinaryPrimitives.WriteUInt16LittleEndian(span, (ushort)mapStart);
            if (block == 0)
            {
                data[2] = 0xEC;
                data[3] = _clientSignature;
                BinaryPrimitives.WriteUInt32LittleEndian(span[4..], UserRoot);
            }
            int offset = headerSize;
            // The free count after the allocation count stays zero; page 0 entries of 8 and 6
            // bytes get offsets 12 and 20 and the closing offset 26.
            BinaryPrimitives.WriteUInt16LittleEndian(span[mapStart..], (ushort)entries.Count);
            for (int i = 0; i < entries.Count; i++)
            {
                BinaryPrimitives.WriteUInt16LittleEndian(span[(mapStart + 4 + (i * 2))..], (ushort)offset);
                entries[i].CopyTo(data, offset);
                offset += entries[i].Length;
            }
            BinaryPrimitives.WriteUInt16LittleEndian(span[(mapStart + 4 + (entries.Count * 2))..], (ushort)offset);
            datas.Add(data);
        }
        return (_ndb.WriteDataBlocks(datas), _ndb.WriteSubnodes(_subnodes));
    }

    /// <summary>BTH mit sortierten Datensätzen; Ergebnis HID des Kopfes.</summary>
    public uint Tree(int keySize, int dataSize, IReadOnlyList<(byte[] Key, byte[] Data)> records)
    {
        // Kopf als erste Allokation – sein Inhalt wird danach ersetzt.
        uint root = Allocate(new byte[8]);
        uint topNodeHid = 0;
        int depth = 0;
        if (records.Count > 0)
        {
            // Keys and data are packed back to back; for property records (2 + 6 bytes) one leaf
            // holds 3580 / 8 = 447 records. records must already be sorted by key, since each node
            // is filed under its first key.
            int perLeaf = MaxAllocation / (keySize + dataSize);
            List<(byte[] Key, uint Hid)> level0 = new();
            for (int i = 0; i < records.Count; i += perLeaf)
            {
                List<(byte[] Key, byte[] Data)> part = records.Skip(i).Take(perLeaf).ToList();
                byte[] leaf = new byte[part.Count * (keySize + dataSize)];
                for (int j = 0; j < part.Count; j++)
                {
                    part[j].Key.CopyTo(leaf, j * (keySize + dataSize));
                    part[j].Data.CopyTo(leaf, (j * (keySize + dataSize)) + keySize);
                }
                level0.Add((part[0].Key, Allocate(leaf)));
            }
            // Intermediate entries pair a key with a 4-byte HID, so with 2-byte keys one node
            // indexes 596 children; 500 property records need two leaves and one intermediate
            // level, giving depth 1.
            int perIntermediate = MaxAllocation / (keySize + 4);
            List<(byte[] Key, uint Hid)> levelEntries = level0;
            // The loop stops at one node. Depth counts only intermediate levels, so it stays 0
            // when all records fit in one leaf. With no records, both the top node and the depth
            // remain 0.
            while (levelEntries.Count > 1)
            {
                depth++;
                List<(byte[] Key, uint Hid)> next = new();
                for (int i = 0; i < levelEntries.Count; i += perIntermediate)
                {
                    List<(byte[] Key, uint Hid)> part = levelEntries.Skip(i).Take(perIntermediate).ToList();
                    byte[] node = new byte[part.Count * (keySize + 4)];
                    for (int j = 0; j < part.Count; j++)
                    {
                        part[j].Key.CopyTo(node, j * (keySize + 4));
                        BinaryPrimitives.WriteUInt32LittleEndian(node.AsSpan((j * (keySize + 4)) + keySize), part[j].Hid);
                    }
                    next.Add((part[0].Key, Allocate(node)));
                }
                levelEntries = next;
            }
            topNodeHid = levelEntries[0].Hid;
        }
        byte[] header = new byte[8];
        // The header holds signature 0xB5, key and data sizes, the number of intermediate levels
        // and the top node's HID.
        header[0] = 0xB5;
        header[1] = (byte)keySize;
        header[2] = (byte)dataSize;
        header[3] = (byte)depth;
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(4), topNodeHid);
        // The placeholder also had 8 bytes, so Replace accepts it and the returned HID is the one
        // allocated first.
        Replace(root, header);
        return root;
    }
}

/// <summary>Aufbau von Merkmalsgruppen- und Tabellenknoten – Gegenstück zu PstLtp.</summary>
internal static class PstLtpWriter
{
    /// <summary>Merkmalsgruppe als Subbaum eines eigenen Datenknotens.</summary>
    public static (ulong Heap, ulong Sub) PropertyContext(PstNdbWriter ndb, IEnumerable<PstProp> properties, Action<PstHeapBuilder>? extra = null)
    {
        // 0xBC marks a property context; the BTH header HID becomes UserRoot, and extra may add
        // heap items or subnodes before Write.
        PstHeapBuilder heap = new(ndb, 0xBC);
        heap.UserRoot = PropertyTree(heap, properties);
        extra?.Invoke(heap);
        return heap.Write();
    }

    /// <summary>Merkmals-BTree im Heap; Ergebnis HID des Wurzelknotens.</summary>
    public static uint PropertyTree(PstHeapBuilder heap, IEnumerable<PstProp> properties)
    {
        List<(byte[] Key, byte[] Data)> records = new();
        // Sorting by ID gives the order Tree requires; each record is a 2-byte ID key and 6 bytes
        // of type plus a 4-byte value or reference.
        foreach (PstProp p in properties.OrderBy(p => p.Id))
        {
            byte[] key = BitConverter.GetBytes(p.Id);
            byte[] data = new byte[6];
            BinaryPrimitives.WriteUInt16LittleEndian(data, p.Type);
            uint value;
            // For inline types the first four value bytes are stored directly, zero padded: Bool
            // true becomes 01 00 00 00, value 1.
            if (PropType.IsInline(p.Type))
            {
                byte[] raw = new byte[4];
                p.Value.AsSpan(0, Math.Min(4, p.Value.Length)).CopyTo(raw);
                value = BinaryPrimitives.ReadUInt32LittleEndian(raw);
            }
            else
            {
                // Other types get a HID, a subnode NID for values over MaxAllocation, or 0 when
                // empty.
                value = heap.Value(p.Value);
            }
            BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(2), value);
            records.Add((key, data));
        }
        return heap.Tree(2, 6, records);
    }

    /// <summary>Mehrzeilige Tabelle (Anhangsliste, Empfängerliste) als Datenknoten.</summary>
    public static (ulong Heap, ulong Sub) Table(PstNdbWriter ndb, PstTableSchema schema, IReadOnlyList<IReadOnlyList<PstProp>> rows)
    {
        PstHeapBuilder heap = new(ndb, 0x7C);
        int rowSize = schema.RowSize;
        // Zeilen nach der RowID sortieren; der Index-Baum ordnet jeder RowID ihren Zeilenindex zu.
        List<(IReadOnlyList<PstProp> Row, uint Id)> ordered = rows
            .Select(r => (Row: r, Id: (uint)BinaryPrimitives.ReadInt32LittleEndian(r.First(p => p.Id == 0x67F2).Value)))
            .OrderBy(r => r.Id)
            .ToList();
        // Index records map each 4-byte row ID to the row's position after sorting; rows with IDs
        // 7 and 3 give (3 → 0) and (7 → 1). A row without property 0x67F2 makes First throw.
        List<(byte[] Key, byte[] Data)> records = ordered
            .Select((r, i) => (BitConverter.GetBytes(r.Id), BitConverter.GetBytes((uint)i)))
            .ToList();
        uint rowIndex = heap.Tree(4, 4, records);
        // The table header item is reserved now at its final length and filled by Replace once the
        // row data reference is known.
        uint rootHid = heap.Allocate(new byte[22 + (schema.Columns.Count * 8)]);
        // Zellendaten aneinandergereiht (RowSize Byte je Zeile).
        byte[] all = new byte[ordered.Count * rowSize];
        for (int i = 0; i < ordered.Count; i++)
        {
            Span<byte> row = all.AsSpan(i * rowSize, rowSize);
            foreach (PstProp p in ordered[i].Row)
            {
                (uint Id, ushort Offset, byte Size, byte Bit)? col = schema.Find(p.Tag);
                if (col == null)
                {
                    continue;
                }
                if (PropType.IsFixed(p.Type))
                {
                    // Fixed-size values are copied into the cell, at most Size bytes; variable
                    // ones store the heap reference from Value instead.
                    p.Value.AsSpan(0, Math.Min(col.Value.Size, p.Value.Length)).CopyTo(row[col.Value.Offset..]);
                }
                else
                {
                    BinaryPrimitives.WriteUInt32LittleEndian(row[col.Value.Offset..], heap.Value(p.Value));
                }
                // The cell-exists bitmap is filled most significant bit first: column bit 10 sets
                // byte 1 with mask 0x80 >> 2 = 0x20.
                row[schema.CebOffset + (col.Value.Bit / 8)] |= (byte)(0x80 >> (col.Value.Bit % 8));
            }
        }
        uint hidRows = 0;
        // Rows that fit one heap item are stored there by HID; no rows leaves hidRows 0, which
        // PstTable.Read treats as an empty table.
        if (all.Length > 0 && all.Length <= PstHeapBuilder.MaxAllocation)
        {
            hidRows = heap.Allocate(all);
        }
        else if (all.Length > 0)
        {
            // Zeilen passen nicht auf einen Heap-Block: Datenknoten mit vollständigen Zeilen je Block.
            int bytesPerBlock = PstNdbWriter.MaxBlockData / rowSize * rowSize;
            // Each block takes only whole rows, floor(MaxBlockData / rowSize) of them, because the
            // reader derives rows per block from the first block's length.
            List<byte[]> blocks = new();
            for (int i = 0; i < all.Length; i += bytesPerBlock)
            {
                blocks.Add(all.AsSpan(i, Math.Min(bytesPerBlock, all.Length - i)).ToArray());
            }
            hidRows = heap.AddSubnode(ndb.WriteDataBlocks(blocks), 0);
        }
        byte[] root = new byte[22 + (schema.Columns.Count * 8)];
        Span<byte> rootSpan = root.AsSpan();
        root[0] = 0x7C;
        root[1] = (byte)schema.Columns.Count;
        // The four rgib offsets go to bytes 2 to 9, the row index HID to 10 and the rows reference
        // to 14; bytes 18 to 21 stay zero, and one 8-byte descriptor per column follows from 22.
        for (int i = 0; i < 4; i++)
        {
            BinaryPrimitives.WriteUInt16LittleEndian(rootSpan.Slice(2 + (i * 2), 2), schema.Rgib[i]);
        }
        BinaryPrimitives.WriteUInt32LittleEndian(rootSpan[10..], rowIndex);
        BinaryPrimitives.WriteUInt32LittleEndian(rootSpan[14..], hidRows);
        for (int i = 0; i < schema.Columns.Count; i++)
        {
            (uint Id, ushort Offset, byte Size, byte Bit) col = schema.Columns[i];
            Span<byte> desc = rootSpan.Slice(22 + (i * 8), 8);
            BinaryPrimitives.WriteUInt32LittleEndian(desc, col.Id);
            BinaryPrimitives.WriteUInt16LittleEndian(desc[4..], col.Offset);
            desc[6] = col.Size;
            desc[7] = col.Bit;
        }
        // root has the placeholder's length, so Replace fits; UserRoot then points readers at this
        // header.
        heap.Replace(rootHid, root);
        heap.UserRoot = rootHid;
        return heap.Write();
    }
}
