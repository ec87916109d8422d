/*
 * Writes the node database layer of a Unicode PST file in a single forward pass. Callers store
 * payloads with WriteData, WriteDataBlocks or WriteBlock, build subnode trees with WriteSubnodes,
 * register each node with AddNode, and finish with Complete. Every block and page gets its space
 * from Allocate, which moves one end pointer forward and marks 64-byte slots in per-region
 * allocation bitmaps. Written blocks collect in _blocks and nodes in _nodes. Complete turns both
 * into page B-trees, writes the map pages and the density list, and writes the header last so that
 * its fields and CRCs reflect the final state.
 */
using System.Buffers.Binary;

namespace DALSARIO.Explorer.Core.Mail.Pst;

/// <summary>
/// Sequentieller Schreiber für die NDB-Ebene einer Unicode-PST (MS-PST Kap. 2).
/// Dateilayout: Header (0–563), ungenutzter Bereich (564–16895), Density-List (16896–17407),
/// danach AMap-Regionen mit ihren Map-Pages und den Daten.
/// </summary>
internal sealed class PstNdbWriter : IDisposable
{
    /// <summary>
    /// With the 16-byte block trailer, a full payload fills exactly 8192 bytes.
    /// </summary>
    public const int MaxBlockData = 8176;

    private const int PageSize = 512;
    /// <summary>
    /// The first region starts right after the density list page (16896 + 512).
    /// </summary>
    private const long FirstMap = 17408;
    /// <summary>
    /// One region is what a single bitmap describes: 496 bytes × 8 bits × 64 bytes = 253952.
    /// </summary>
    private const long MapSpan = 253952;
    private const long DensityList = 16896;
    /// <summary>
    /// A full XBLOCK holds 8 header bytes plus 1021 × 8 BID bytes, which is 8176, the largest block
    /// payload.
    /// </summary>
    private const int XEntries = 1021;
    /// <summary>
    /// An SL block holds 8 + 340 × 24 = 8168 bytes, and an SI block holds 8 + 510 × 16 = 8168
    /// bytes; both fit in one block.
    /// </summary>
    private const int SlEntries = 340;
    private const int SiEntries = 510;

    /// <summary>
    /// There is one 496-byte bitmap per region, indexed by region number. A set bit marks a used
    /// 64-byte slot, with the most significant bit first.
    /// </summary>
    private readonly List<byte[]> _amaps = [];
    private readonly List<(ulong Bid, long Offset, ushort Size)> _blocks = [];
    /// <summary>
    /// Keyed by NID, so the NBT rows come out in ascending key order without a separate sort.
    /// </summary>
    private readonly SortedDictionary<uint, (ulong DataBid, ulong SubBid, uint ParentNid)> _nodes = [];
    private readonly FileStream _stream;
    private readonly uint _unique;

    private bool _completed;
    /// <summary>
    /// The next free byte. It only moves forward, so no space is ever reused.
    /// </summary>
    private long _end = FirstMap;
    private ulong _nextBid = 4;      // externe BIDs: Vielfache von 4, interne setzen Bit 1
    /// <summary>
    /// The value left after the last tree page is also written to the header and the density list
    /// trailer.
    /// </summary>
    private ulong _nextPageBid = 1;  // Seiten-BIDs: fortlaufend ab 1

    public PstNdbWriter(string path)
    {
        // CreateNew throws if the file already exists. ReadWrite is needed because Complete goes
        // back to write the header and map pages at earlier offsets.
        _stream = new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 256 * 1024);
        // A value from 1 to int.MaxValue − 1, stored in the header as dwUnique.
        _unique = (uint)Random.Shared.Next(1, int.MaxValue);
    }

    public void Dispose() => _stream.Dispose();

    /// <summary>
    /// Until Complete this is the end of the last allocation. Complete then extends the file to the
    /// end of the last region, so the file can end up longer.
    /// </summary>
    public long Length => _end;

    // ---------------------------------------------------------------- Layout

    private static long Align(long value, long alignment) => (value + alignment - 1) / alignment * alignment;

    private static long RegionStart(long region) => FirstMap + region * MapSpan;

    /// <summary>
    /// Anzahl der am Anfang reservierten Seiten einer AMap-Region: die AMap-Page selbst,
    /// jede 8. Region eine PMap-Page, ab Region 128 alle 496 Regionen eine FMap-Page
    /// und ab Region 8192 alle 3968 Regionen eine FPMap-Page.
    /// </summary>
    private static int ReservedPages(long region)
    {
        // Examples: region 1 needs 1 page, region 0 needs 2 (AMap, PMap), region 128 needs 3
        // (AMap, PMap, FMap), and region 8192 needs 3 (AMap, PMap, FPMap).
        var pages = 1;

        if (region % 8 == 0)
        {
            pages++;
        }

        if (region >= 128 && (region - 128) % 496 == 0)
        {
            pages++;
        }

        if (region >= 8192 && (region - 8192) % 3968 == 0)
        {
            pages++;
        }

        return pages;
    }

    private void EnsureRegion(long region)
    {
        // Creates a bitmap for every region up to the requested one, so regions that were jumped
        // over still get one.
        while (_amaps.Count <= region)
        {
            var bits = new byte[496];

            // Reservierte Seiten am Regionsanfang sind voll belegt.
            for (var p = 0; p < ReservedPages(_amaps.Count) * PageSize / 64; p++)
            {
                // Each reserved 512-byte page covers 8 slots. Region 0 reserves two pages, which
                // is 16 bits, so bytes 0 and 1 become 0xFF.
                bits[p / 8] |= (byte)(0x80 >> (p % 8));
            }

            _amaps.Add(bits);
        }
    }

    /// <summary>Reserviert einen Block an der nächsten freien Stelle (nicht über eine Regionsgrenze hinweg).</summary>
    private long Allocate(long size, int alignment)
    {
        // Space skipped for alignment is never marked, so it later counts as free. Example: the
        // first 128-byte block starts with _end = 17408 in region 0, whose data begins at 17408 +
        // 2 × 512 = 18432. It is placed at 18432, slots 16–17 are marked, and _end becomes 18560.
        var offset = Align(_end, alignment);

        while (true)
        {
            var region = (offset - FirstMap) / MapSpan;
            EnsureRegion(region);
            var start = RegionStart(region);
            var dataStart = start + ReservedPages(region) * PageSize;

            // An offset inside the reserved pages is moved to the first data byte of the region.
            if (offset < dataStart)
            {
                offset = Align(dataStart, alignment);
                continue;
            }

            // An allocation that would cross the region end jumps to the next region's start. The
            // next pass then skips that region's reserved pages, so a size must fit in a region's
            // data area.
            if (offset + size > start + MapSpan)
            {
                offset = start + MapSpan;
                continue;
            }

            break;
        }

        var bits = _amaps[(int)((offset - FirstMap) / MapSpan)];
        var startSlot = (int)((offset - RegionStart((offset - FirstMap) / MapSpan)) / 64);

        // Only size / 64 slots are marked, so sizes are expected to be multiples of 64. The
        // callers pass 64-aligned block sizes and 512.
        for (var slot = startSlot; slot < startSlot + size / 64; slot++)
        {
            bits[slot / 8] |= (byte)(0x80 >> (slot % 8));
        }

        _end = offset + size;

        return offset;
    }

    private void WriteAt(long offset, ReadOnlySpan<byte> data)
    {
        // Seeks only when needed. Consecutive appends keep the position, while Complete writes at
        // earlier offsets.
        if (_stream.Position != offset)
        {
            _stream.Position = offset;
        }

        _stream.Write(data);
    }

    // ------------------------------------------------------------- Blocks

    /// <summary>
    /// Schreibt einen Block (max. 8176 Byte Nutzdaten) samt Trailer und liefert seine BID.
    /// Externe Blöcke werden permutiert verschlüsselt.
    /// </summary>
    public ulong WriteBlock(ReadOnlySpan<byte> data, bool isInternal = false)
    {
        // The size check runs before the completed check.
        if (data.Length > MaxBlockData)
        {
            throw new ArgumentException("Block zu groß.", nameof(data));
        }

        // This guards against writing after Complete, not after Dispose.
        ObjectDisposedException.ThrowIf(_completed, this);

        // Internal blocks set bit 1 of the current counter; e.g. a counter of 8 gives BID 10. The
        // counter always advances by 4, so both kinds share one sequence.
        var bid = _nextBid | (isInternal ? 2UL : 0UL);
        _nextBid += 4;

        // The payload plus the 16-byte trailer is rounded up to 64, e.g. 100 → 128 and 8176 →
        // 8192. The padding stays zero.
        var total = (int)Align(data.Length + 16, 64);
        var block = new byte[total];
        data.CopyTo(block);

        if (!isInternal)
        {
            // Only the payload is encoded. The CRC below is computed over the encoded bytes.
            PstCrypt.EncodePermute(block.AsSpan(0, data.Length));
        }

        // The offset must be known before the trailer is filled, because the signature depends on
        // both offset and BID.
        var offset = Allocate(total, 64);
        var trailer = block.AsSpan(total - 16);
        BinaryPrimitives.WriteUInt16LittleEndian(trailer, (ushort)data.Length);
        BinaryPrimitives.WriteUInt16LittleEndian(trailer[2..], PstCrc.Signature((ulong)offset, bid));
        BinaryPrimitives.WriteUInt32LittleEndian(trailer[4..], PstCrc.Compute(block.AsSpan(0, data.Length)));
        BinaryPrimitives.WriteUInt64LittleEndian(trailer[8..], bid);

        WriteAt(offset, block);
        // The BBT records the unpadded payload length.
        _blocks.Add((bid, offset, (ushort)data.Length));

        return bid;
    }

    /// <summary>
    /// Schreibt einen beliebig großen Wert als (ggf. zweistufigen) XBLOCK-Baum und liefert die BID.
    /// Leere Werte haben BID 0.
    /// </summary>
    public ulong WriteData(ReadOnlySpan<byte> data)
    {
        if (data.Length == 0)
        {
            return 0;
        }

        if (data.Length <= MaxBlockData)
        {
            return WriteBlock(data);
        }

        // Example: 20000 bytes are split into blocks of 8176, 8176 and 3648 bytes. One level-1
        // XBLOCK with total 20000 lists them, and the XBLOCK's BID is returned.
        var bids = new List<ulong>();

        for (var offset = 0; offset < data.Length; offset += MaxBlockData)
        {
            bids.Add(WriteBlock(data.Slice(offset, Math.Min(MaxBlockData, data.Length - offset))));
        }

        return WriteTree(bids, data.Length);
    }

    /// <summary>Wie <see cref="WriteData(ReadOnlySpan{byte})"/>, aber mit bereits in Blöcke aufgeteilten Daten.</summary>
    public ulong WriteDataBlocks(IReadOnlyList<byte[]> blocks)
    {
        // Each block must hold at most MaxBlockData bytes, or WriteBlock throws. A single block is
        // returned directly, without an XBLOCK.
        if (blocks.Count == 0)
        {
            return 0;
        }

        if (blocks.Count == 1)
        {
            return WriteBlock(blocks[0]);
        }

        var bids = blocks.Select(b => WriteBlock(b)).ToList();

        return WriteTree(bids, blocks.Sum(b => (long)b.Length));
    }

    private ulong WriteTree(List<ulong> bids, long total)
    {
        // The total is stored as a 32-bit field in the XBLOCK header.
        if (total > uint.MaxValue)
        {
            throw new NotSupportedException("Einzelner Wert größer als 4 GB.");
        }

        // Up to 1021 blocks (1021 × 8176 = 8,347,696 bytes) fit in a single XBLOCK.
        if (bids.Count <= XEntries)
        {
            return WriteArray(level: 1, bids, total);
        }

        // Zweiter Level nach Unicode-Limits: bis zu 1021 XBLOCKs á 1021 Blöcke.
        var children = new List<ulong>();

        for (var offset = 0; offset < bids.Count; offset += XEntries)
        {
            var part = bids.GetRange(offset, Math.Min(XEntries, bids.Count - offset));
            // This assumes every block before the last holds MaxBlockData bytes. Example with
            // 9,000,000 bytes in 1101 blocks: the first group gets min(9,000,000, 8,347,696) =
            // 8,347,696. The second group gets min(652,304, 80 × 8176) = 652,304.
            var partTotal = Math.Min(total - (long)offset * MaxBlockData, (long)part.Count * MaxBlockData);
            children.Add(WriteArray(level: 1, part, partTotal));
        }

        // This caps a value at 1021 × 1021 blocks.
        if (children.Count > XEntries)
        {
            throw new NotSupportedException("Einzelner Wert zu groß.");
        }

        return WriteArray(level: 2, children, total);
    }

    private ulong WriteArray(byte level, List<ulong> bids, long total)
    {
        // Layout: byte 0 is type 1, byte 1 the level, bytes 2–3 the entry count, bytes 4–7 the
        // total, then the 8-byte BIDs. The block is written as internal, so it is not encoded.
        var data = new byte[8 + bids.Count * 8];
        data[0] = 0x01;
        data[1] = level;
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(2), (ushort)bids.Count);
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(4), (uint)total);

        for (var i = 0; i < bids.Count; i++)
        {
            BinaryPrimitives.WriteUInt64LittleEndian(data.AsSpan(8 + i * 8), bids[i]);
        }

        return WriteBlock(data, isInternal: true);
    }

    /// <summary>Schreibt einen (ggf. zweistufigen) Subnode-BTree und liefert den SubBid-Wert des Knotens.</summary>
    public ulong WriteSubnodes(IEnumerable<(uint Nid, ulong DataBid, ulong SubBid)> subnodes)
    {
        // Sorted by NID so that the SL entries and SI keys ascend. An empty input yields SubBid 0.
        var all = subnodes.OrderBy(s => s.Nid).ToList();

        if (all.Count == 0)
        {
            return 0;
        }

        var sl = new List<(uint Nid, ulong BlockBid)>();

        for (var offset = 0; offset < all.Count; offset += SlEntries)
        {
            var part = all.GetRange(offset, Math.Min(SlEntries, all.Count - offset));
            // In an SL block, byte 0 is 2 and the level byte at 1 stays 0. Each 24-byte entry
            // holds the NID widened to 8 bytes, the data BID and the subnode BID.
            var data = new byte[8 + part.Count * 24];
            data[0] = 0x02;
            BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(2), (ushort)part.Count);

            for (var i = 0; i < part.Count; i++)
            {
                var span = data.AsSpan(8 + i * 24);
                BinaryPrimitives.WriteUInt64LittleEndian(span, part[i].Nid);
                BinaryPrimitives.WriteUInt64LittleEndian(span[8..], part[i].DataBid);
                BinaryPrimitives.WriteUInt64LittleEndian(span[16..], part[i].SubBid);
            }

            // The first NID of each SL block becomes its key in the SI block.
            sl.Add((part[0].Nid, WriteBlock(data, isInternal: true)));
        }

        // A single SL block is returned directly, without an SI level.
        if (sl.Count == 1)
        {
            return sl[0].BlockBid;
        }

        // Up to 510 SL blocks are allowed, which is 173,400 subnodes.
        if (sl.Count > SiEntries)
        {
            throw new NotSupportedException("Zu viele Unterknoten in einem Element.");
        }

        // The SI block is level 1, with 16-byte entries: the key NID and the SL block's BID.
        var si = new byte[8 + sl.Count * 16];
        si[0] = 0x02;
        si[1] = 0x01;
        BinaryPrimitives.WriteUInt16LittleEndian(si.AsSpan(2), (ushort)sl.Count);

        for (var i = 0; i < sl.Count; i++)
        {
            BinaryPrimitives.WriteUInt64LittleEndian(si.AsSpan(8 + i * 16), sl[i].Nid);
            BinaryPrimitives.WriteUInt64LittleEndian(si.AsSpan(16 + i * 16), sl[i].BlockBid);
        }

        return WriteBlock(si, isInternal: true);
    }

    // -------------------------------------------------------------- Tabellen

    public void AddNode(uint nid, ulong dataBid, ulong subBid, uint parentNid)
    {
        // TryAdd rejects a NID that was already added.
        if (!_nodes.TryAdd(nid, (dataBid, subBid, parentNid)))
        {
            throw new InvalidOperationException($"Knoten {nid:X} doppelt.");
        }
    }

    /// <summary>
    /// nidHighWater needs at least 32 entries, because WriteHeader reads 32. Every block must be
    /// written before this call, since the tree pages and the file end are taken from the allocator
    /// state at this point.
    /// </summary>
    public void Complete(uint[] nidHighWater)
    {
        // BBT rows are sorted by BID and hold the BID, offset and payload size. Twenty 24-byte
        // rows take 480 bytes, which stays below the page metadata at byte 488.
        var bbtEntries = _blocks
            .OrderBy(b => b.Bid)
            .Select(b =>
            {
                var row = new byte[24];
                BinaryPrimitives.WriteUInt64LittleEndian(row, b.Bid);
                BinaryPrimitives.WriteUInt64LittleEndian(row.AsSpan(8), (ulong)b.Offset);
                BinaryPrimitives.WriteUInt16LittleEndian(row.AsSpan(16), b.Size);
                BinaryPrimitives.WriteUInt16LittleEndian(row.AsSpan(18), 2); // ref count

                return (b.Bid, row);
            })
            .ToList();

        var bbt = WriteTreePages(bbtEntries, type: 0x80, entrySize: 24, perLeaf: 20);

        // NBT rows hold the NID, data BID, subnode BID and parent NID. Fifteen 32-byte rows also
        // take 480 bytes.
        var nbtEntries = _nodes
            .Select(n =>
            {
                var row = new byte[32];
                BinaryPrimitives.WriteUInt64LittleEndian(row, n.Key);
                BinaryPrimitives.WriteUInt64LittleEndian(row.AsSpan(8), n.Value.DataBid);
                BinaryPrimitives.WriteUInt64LittleEndian(row.AsSpan(16), n.Value.SubBid);
                BinaryPrimitives.WriteUInt32LittleEndian(row.AsSpan(24), n.Value.ParentNid);

                return ((ulong)n.Key, row);
            })
            .ToList();

        var nbt = WriteTreePages(nbtEntries, type: 0x81, entrySize: 32, perLeaf: 15);

        // Alle Regionen bis zum letzten belegten Byte anlegen; die Datei endet mit der letzten Region.
        EnsureRegion((_end - 1 - FirstMap) / MapSpan);
        // The file ends at the start of the region after the last one, so it always consists of
        // whole regions. With only region 0 in use, ib = 17408 + 253952 = 271360.
        var ib = RegionStart(_amaps.Count);
        _stream.SetLength(ib);

        // Free space counts every clear bit × 64, including alignment gaps and the unused tail of
        // the last region. The tree pages are already allocated at this point.
        long free = 0;

        for (var r = 0; r < _amaps.Count; r++)
        {
            var start = RegionStart(r);
            var bits = _amaps[r];
            free += bits.Sum(b => (8 - System.Numerics.BitOperations.PopCount(b)) * 64L);

            // The AMap goes at the region start. Its BID is its offset, as set in WriteMapPage.
            WriteMapPage(start, 0x84, bits);

            // Map-Seiten direkt hinter der AMap: PMap und FPMap komplett belegt, FMap komplett frei.
            var next = start + PageSize;

            // The order PMap, FMap, FPMap matches ReservedPages, so these pages fall on slots that
            // were already marked.
            if (r % 8 == 0)
            {
                WriteMapPage(next, 0x83, Filled(0xFF));
                next += PageSize;
            }

            if (r >= 128 && (r - 128) % 496 == 0)
            {
                WriteMapPage(next, 0x82, new byte[496]);
                next += PageSize;
            }

            if (r >= 8192 && (r - 8192) % 3968 == 0)
            {
                WriteMapPage(next, 0x85, Filled(0xFF));
            }
        }

        // The density list page has zero content and only a trailer. It uses the next page BID
        // without consuming it.
        var density = new byte[PageSize];
        WritePageTrailer(density, 0x86, DensityList, _nextPageBid, signature: true);
        WriteAt(DensityList, density);

        // The header is written last because it carries the final counters, tree roots and free
        // space.
        WriteHeader(eof: ib, lastAMap: RegionStart(_amaps.Count - 1), free, nbt, bbt, nidHighWater);
        // The data is flushed to disk before the writer counts as completed.
        _stream.Flush(flushToDisk: true);
        _completed = true;
    }

    /// <summary>
    /// Returns a bitmap with every byte set to value; 0xFF marks all slots as used.
    /// </summary>
    private static byte[] Filled(byte value)
    {
        var bits = new byte[496];
        Array.Fill(bits, value);

        return bits;
    }

    private void WriteMapPage(long offset, byte type, byte[] bits)
    {
        var page = new byte[PageSize];
        bits.CopyTo(page, 0);
        // Map pages use their file offset as BID and carry a zero signature.
        WritePageTrailer(page, type, offset, bid: (ulong)offset);
        WriteAt(offset, page);
    }

    private static void WritePageTrailer(byte[] page, byte type, long offset, ulong bid, bool signature = false)
    {
        // Trailer layout: the page type twice at 496–497, the signature at 498, the CRC of bytes
        // 0–495 at 500, and the BID at 504.
        page[496] = type;
        page[497] = type;
        BinaryPrimitives.WriteUInt16LittleEndian(page.AsSpan(498), signature ? PstCrc.Signature((ulong)offset, bid) : (ushort)0);
        BinaryPrimitives.WriteUInt32LittleEndian(page.AsSpan(500), PstCrc.Compute(page.AsSpan(0, 496)));
        BinaryPrimitives.WriteUInt64LittleEndian(page.AsSpan(504), bid);
    }

    /// <summary>Schreibt einen (ggf. mehrstufigen) Seiten-B-Baum und liefert (Wurzel-BID, Wurzel-Offset).</summary>
    private (ulong Bid, long Offset) WriteTreePages(List<(ulong Key, byte[] Row)> entries, byte type, int entrySize, int perLeaf)
    {
        // Example: 45 rows with 20 per leaf give leaves of 20, 20 and 5 rows, then one level-1
        // page with 3 entries, which is the root.
        var level = 0;
        var down = new List<(ulong Key, ulong Bid, long Offset)>();

        // With no entries, offset == 0 still lets one empty leaf with key 0 be written, and the
        // break stops the loop after it.
        for (var offset = 0; offset < entries.Count || offset == 0; offset += perLeaf)
        {
            var chunk = entries.Skip(offset).Take(perLeaf).ToList();
            down.Add(WriteTreePage(chunk.Select(p => p.Row).ToList(), chunk.Count > 0 ? chunk[0].Key : 0, type, entrySize, perLeaf, level: 0));

            if (entries.Count == 0)
            {
                break;
            }
        }

        while (down.Count > 1)
        {
            level++;
            var next = new List<(ulong Key, ulong Bid, long Offset)>();

            // Each intermediate entry is 24 bytes: the child's first key, its BID and its offset,
            // with 20 entries per page.
            for (var offset = 0; offset < down.Count; offset += 20)
            {
                var chunk = down.Skip(offset).Take(20).ToList();
                var rows = chunk.Select(c =>
                {
                    var row = new byte[24];
                    BinaryPrimitives.WriteUInt64LittleEndian(row, c.Key);
                    BinaryPrimitives.WriteUInt64LittleEndian(row.AsSpan(8), c.Bid);
                    BinaryPrimitives.WriteUInt64LittleEndian(row.AsSpan(16), (ulong)c.Offset);

                    return row;
                }).ToList();

                next.Add(WriteTreePage(rows, chunk[0].Key, type, entrySize: 24, max: 20, level));
            }

            down = next;
        }

        // The single remaining page, written last, is the root.
        return (down[0].Bid, down[0].Offset);
    }

    private (ulong Key, ulong Bid, long Offset) WriteTreePage(List<byte[]> rows, ulong firstKey, byte type, int entrySize, int max, int level)
    {
        var page = new byte[PageSize];

        for (var i = 0; i < rows.Count; i++)
        {
            rows[i].CopyTo(page, i * entrySize);
        }

        // Bytes 488–491 hold the entry count, maximum, entry size and level. Bytes 492–495 stay
        // zero.
        page[488] = (byte)rows.Count;
        page[489] = (byte)max;
        page[490] = (byte)entrySize;
        page[491] = (byte)level;

        // The page BID is consumed before allocation. Pages are 512-aligned.
        var bid = _nextPageBid++;
        var offset = Allocate(PageSize, PageSize);

        WritePageTrailer(page, type, offset, bid, signature: true);
        WriteAt(offset, page);

        // The first key is returned so that the parent level can index this page.
        return (firstKey, bid, offset);
    }

    private void WriteHeader(long eof, long lastAMap, long free, (ulong Bid, long Offset) nbt, (ulong Bid, long Offset) bbt, uint[] nidHighWater)
    {
        // 564 bytes cover header offsets 0–563.
        var data = new byte[564];
        var span = data.AsSpan();

        BinaryPrimitives.WriteUInt32LittleEndian(span, 0x4E444221);        // "!BDN"
        BinaryPrimitives.WriteUInt16LittleEndian(span[8..], 0x4D53);       // wMagicClient "SM"
        BinaryPrimitives.WriteUInt16LittleEndian(span[10..], 23);          // wVer: Unicode
        BinaryPrimitives.WriteUInt16LittleEndian(span[12..], 19);          // wVerClient
        data[14] = 0x01; // bPlatformCreate
        data[15] = 0x01; // bPlatformAccess
        BinaryPrimitives.WriteUInt64LittleEndian(span[32..], _nextPageBid); // bidNextP
        BinaryPrimitives.WriteUInt32LittleEndian(span[40..], _unique);      // dwUnique
        // Writes 32 counters of 4 bytes each, starting at 44 and ending at 172.
        for (var i = 0; i < 32; i++)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(span[(44 + i * 4)..], nidHighWater[i]);
        }

        BinaryPrimitives.WriteUInt64LittleEndian(span[184..], (ulong)eof);
        BinaryPrimitives.WriteUInt64LittleEndian(span[192..], (ulong)lastAMap);
        BinaryPrimitives.WriteUInt64LittleEndian(span[200..], (ulong)free);
        BinaryPrimitives.WriteUInt64LittleEndian(span[216..], nbt.Bid);
        BinaryPrimitives.WriteUInt64LittleEndian(span[224..], (ulong)nbt.Offset);
        BinaryPrimitives.WriteUInt64LittleEndian(span[232..], bbt.Bid);
        BinaryPrimitives.WriteUInt64LittleEndian(span[240..], (ulong)bbt.Offset);

        data[248] = 0x02; // fAMapValid
        // The 256 bytes before the sentinel are filled with 0xFF.
        span.Slice(256, 256).Fill(0xFF);

        data[512] = 0x80; // bSentinel
        data[513] = 0x01; // bCryptMethod: permutiert

        BinaryPrimitives.WriteUInt64LittleEndian(span[516..], _nextBid); // bidNextB
        // The CRCs are computed last because they cover the other fields. The first covers offsets
        // 8–478, and the second covers 8–523, which includes bidNextB at 516.
        BinaryPrimitives.WriteUInt32LittleEndian(span[4..], PstCrc.Compute(span.Slice(8, 471)));
        BinaryPrimitives.WriteUInt32LittleEndian(span[524..], PstCrc.Compute(span.Slice(8, 516)));

        WriteAt(0, data);
    }
}
