/*
 * Reads PST/OST mailbox files. Open checks the header and stores the roots of the node tree and
 * the block tree. FindNode and AllNodes walk the node tree, and FindBlock walks the block tree,
 * both through one page cache guarded by a single lock. ReadBlock turns a block ID into its
 * payload, inflating and decoding it as needed; ReadDataBlocks, ReadData and ReadSubnodes expand
 * internal blocks into data lists and subnode maps. PstSubnodes wraps such a map, PstHeap reads a
 * node's blocks as a heap holding a key/value tree, and PstPropertyContext and PstRow expose
 * properties through the typed getters of PstProperties.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;

namespace DALSARIO.Explorer.Core.Mail.Pst;

/// <summary>Lesezugriff auf PST/OST-Dateien nach [MS-PST].</summary>
public sealed class PstFile : IDisposable
{
    /// <summary>
    /// Owned by this instance and closed by Dispose. Every read sets Position before reading, so
    /// reads after construction run under _lock.
    /// </summary>
    private readonly Stream _stream;
    private readonly object _lock = new();
    /// <summary>
    /// Whole B-tree pages keyed by file offset. The arrays are handed out shared, so callers must
    /// not modify them.
    /// </summary>
    private readonly Dictionary<long, byte[]> _pages = new();
    /// <summary>
    /// With 4096-byte pages this caps the cache at 16 MiB (4096 × 4096 bytes).
    /// </summary>
    private const int MaxCachedPages = 4096;
    /// <summary>
    /// Root page offsets read from the header; every tree walk starts here.
    /// </summary>
    private readonly ulong _nbtRoot;
    private readonly ulong _bbtRoot;

    private PstFile(Stream stream, int version, int crypt, bool isOst, ulong nbtRoot, ulong bbtRoot)
    {
        _stream = stream;
        Version = version;
        CryptMethod = crypt;
        IsOst = isOst;
        _nbtRoot = nbtRoot;
        _bbtRoot = bbtRoot;
        // Versions 36 and above use 4096-byte pages; older versions use 512-byte pages.
        PageSize = version >= 36 ? 4096 : 512;
    }

    /// <summary>Dateiformat-Version (14/15: ANSI, ab 23: Unicode, ab 36: 4-KB-Seiten).</summary>
    public int Version { get; }

    /// <summary>Verschlüsselungsverfahren der Blöcke (0 = keine).</summary>
    public int CryptMethod { get; }

    public bool IsOst { get; }
    public int PageSize { get; }
    public bool Is4K => PageSize == 4096;
    /// <summary>
    /// Used with BlockAlignment by ReadBlock to work out how many bytes a block occupies on disk.
    /// </summary>
    private int BlockTrailerSize => Is4K ? 24 : 16;
    private int BlockAlignment => Is4K ? 512 : 64;

    public static PstFile Open(string path)
    {
        // The share flags let other processes keep the file open for writing. Lock conflicts this
        // causes are retried in ReadAt. If Open(fs) throws, the stream is disposed here; on
        // success the PstFile owns it.
        var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, 64 * 1024, FileOptions.RandomAccess);
        try { return Open(fs); }
        catch { fs.Dispose(); throw; }
    }

    public static PstFile Open(Stream stream)
    {
        // 564 bytes covers every header field read below, the last being the byte at offset 513.
        Span<byte> header = stackalloc byte[564];
        ReadAt(stream, 0, header);
        // Rejects the file unless it starts with the expected magic value.
        if (BinaryPrimitives.ReadUInt32LittleEndian(header) != 0x4E444221) throw new InvalidDataException("Keine PST- oder OST-Datei.");
        var flags = BinaryPrimitives.ReadUInt16LittleEndian(header[8..]);
        var version = BinaryPrimitives.ReadUInt16LittleEndian(header[10..]);
        // Versions 14 and 15 are rejected explicitly, and any other version below 23 is rejected
        // too.
        if (version is 14 or 15)
            throw new NotSupportedException("Alte ANSI-PST (Outlook 97–2002) wird noch nicht unterstützt.");
        if (version < 23) throw new NotSupportedException($"Unbekannte PST-Version {version}.");
        // Read as the page offsets that Page loads directly.
        var nbtRoot = BinaryPrimitives.ReadUInt64LittleEndian(header[224..]);
        var bbtRoot = BinaryPrimitives.ReadUInt64LittleEndian(header[240..]);
        var crypt = header[513];
        // Only the exact flags value 0x4F53 sets IsOst.
        return new PstFile(stream, version, crypt, flags == 0x4F53, nbtRoot, bbtRoot);
    }

    public void Dispose() => _stream.Dispose();

    /// <summary>Liest an einer festen Position und wiederholt bei Sperrkonflikten mit anderen Prozessen.</summary>
    private static void ReadAt(Stream stream, long offset, Span<byte> buffer)
    {
        // Only lock violations are retried, at most 20 times, with delays of 50, 75, …, 525 ms
        // (5.75 s in total). On the 21st failure the filter is false and the exception propagates.
        // Other IOExceptions, including EndOfStreamException from a short read, propagate at once.
        for (var attempt = 0; ; attempt++)
        {
            try { stream.Position = offset; stream.ReadExactly(buffer); return; }
            catch (IOException ex) when (ex.HResult == -2147024863 /* ERROR_LOCK_VIOLATION */ && attempt < 20)
            {
                Thread.Sleep(50 + attempt * 25);
            }
        }
    }

    private byte[] Page(ulong offset)
    {
        lock (_lock)
        {
            // A hit returns the same array as earlier callers got; a miss reads a full PageSize
            // page.
            if (_pages.TryGetValue((long)offset, out var cached)) return cached;
            var p = new byte[PageSize];
            ReadAt(_stream, (long)offset, p);
            // Grobe Aktualität: bei Überlauf den Cache verwerfen statt LRU.
            if (_pages.Count >= MaxCachedPages) _pages.Clear();
            _pages[(long)offset] = p;
            return p;
        }
    }

    /// <summary>Liest Count/Größe/Ebene/Trailer einer B-Baum-Seite in beiden Layouts.</summary>
    private (int Count, int EntrySize, int Level, int Trailer) PageInfo(byte[] page)
        => Is4K
            ? (BinaryPrimitives.ReadUInt16LittleEndian(page.AsSpan(4056)), page[4060], page[4061], page[4072])
            : (page[488], page[490], page[491], page[496]);

    /// <summary>Sucht den Block-Index-Eintrag einer Block-ID (Rückgabe von Offset und Größe ohne Verschlüsselungsbit).</summary>
    private (ulong Offset, int Size)? FindBlock(ulong bid)
    {
        bid &= ~1UL;
        var page = _bbtRoot;
        for (var depth = 0; depth < 16; depth++)
        {
            var data = Page(page);
            var (count, entrySize, level, _) = PageInfo(data);
            if (level == 0)
            {
                for (var i = 0; i < count; i++)
                {
                    var e = data.AsSpan(i * entrySize);
                    // Leaf entries hold the key at +0, the file offset at +8 and the 16-bit
                    // payload size at +16.
                    if ((BinaryPrimitives.ReadUInt64LittleEndian(e) & ~1UL) == bid)
                        return (BinaryPrimitives.ReadUInt64LittleEndian(e[8..]), BinaryPrimitives.ReadUInt16LittleEndian(e[16..]));
                }
                return null;
            }
            // Branch keys are ascending, and the walk descends into the last entry whose key is ≤
            // bid. Example: keys 10, 40, 90 with bid 50 lead to the child of 40. If the first key
            // is already larger, no child exists and the lookup returns null.
            ulong? child = null;
            for (var i = 0; i < count; i++)
            {
                var e = data.AsSpan(i * entrySize);
                if ((BinaryPrimitives.ReadUInt64LittleEndian(e) & ~1UL) > bid) break;
                child = BinaryPrimitives.ReadUInt64LittleEndian(e[16..]);
            }
            if (child is null) return null;
            page = child.Value;
        }
        return null;
    }

    /// <summary>Sucht einen Knoten anhand seiner NID.</summary>
    public PstNode? FindNode(uint nid)
    {
        var page = _nbtRoot;
        for (var depth = 0; depth < 16; depth++)
        {
            var data = Page(page);
            var (count, entrySize, level, _) = PageInfo(data);
            if (level == 0)
            {
                for (var i = 0; i < count; i++)
                {
                    var e = data.AsSpan(i * entrySize);
                    if ((uint)BinaryPrimitives.ReadUInt64LittleEndian(e) == nid) return ReadNode(e);
                }
                return null;
            }
            ulong? child = null;
            for (var i = 0; i < count; i++)
            {
                var e = data.AsSpan(i * entrySize);
                if ((uint)BinaryPrimitives.ReadUInt64LittleEndian(e) > nid) break;
                child = BinaryPrimitives.ReadUInt64LittleEndian(e[16..]);
            }
            if (child is null) return null;
            page = child.Value;
        }
        return null;
    }

    /// <summary>
    /// Passes the values at +0 (low 32 bits), +8, +16 and +24 to PstNode in that order.
    /// </summary>
    private static PstNode ReadNode(ReadOnlySpan<byte> e) => new(
        (uint)BinaryPrimitives.ReadUInt64LittleEndian(e),
        BinaryPrimitives.ReadUInt64LittleEndian(e[8..]),
        BinaryPrimitives.ReadUInt64LittleEndian(e[16..]),
        BinaryPrimitives.ReadUInt32LittleEndian(e[24..]));

    /// <summary>Alle Knoten des Knotenbaums (nur Blätter).</summary>
    public IEnumerable<PstNode> AllNodes()
    {
        var pending = new Stack<ulong>();
        pending.Push(_nbtRoot);
        while (pending.Count > 0)
        {
            var data = Page(pending.Pop());
            var (count, entrySize, level, _) = PageInfo(data);
            if (level == 0)
            {
                for (var i = 0; i < count; i++) yield return ReadNode(data.AsSpan(i * entrySize));
                continue;
            }
            // Children are pushed in reverse so the first child is popped first, which makes
            // leaves come out in key order.
            for (var i = count - 1; i >= 0; i--) pending.Push(BinaryPrimitives.ReadUInt64LittleEndian(data.AsSpan(i * entrySize + 16)));
        }
    }

    /// <summary>Nutzdaten eines Einzel-Blocks inkl. Verschlüsselung und Deflate-Packung entschlüsselt.</summary>
    public byte[] ReadBlock(ulong bid)
    {
        var (offset, size) = FindBlock(bid) ?? throw new InvalidDataException($"Block {bid:X} fehlt.");
        // Rounds payload plus trailer up to the alignment. Example: size 100 in the 4K layout
        // gives (100+24+511)/512×512 = 512; in the 512-byte layout it gives (100+16+63)/64×64 =
        // 128.
        var stored = (size + BlockTrailerSize + BlockAlignment - 1) / BlockAlignment * BlockAlignment;
        var raw = new byte[stored];
        lock (_lock) ReadAt(_stream, (long)offset, raw);
        // Only the first size bytes are payload; the trailer stays in raw.
        var data = raw.AsSpan(0, size).ToArray();
        // Blocks with bit 2 set are never decoded, and decoding happens only when the header's
        // crypt byte is non-zero.
        var encoded = (bid & 2) == 0 && CryptMethod != 0;
        if (Is4K)
        {
            var trailer = raw.AsSpan(stored - BlockTrailerSize);
            // A non-zero inflated size at trailer offset 18 that differs from the stored size
            // marks the payload as compressed.
            var inflatedSize = BinaryPrimitives.ReadUInt16LittleEndian(trailer[18..]);
            if (inflatedSize is not 0 and var h && h != size)
            {
                // Inflation is tried on the bytes as stored first. Only if that throws
                // InvalidDataException and the block is encoded is it decoded and inflated again.
                // Either way the method returns here and skips the decode below.
                try { return Inflate(data, h); }
                catch (InvalidDataException) when (encoded)
                {
                    PstCrypt.Decode(data, CryptMethod, bid);
                    return Inflate(data, h);
                }
            }
        }
        if (encoded) PstCrypt.Decode(data, CryptMethod, bid);
        return data;
    }

    private static byte[] Inflate(byte[] data, int size)
    {
        // The output buffer has the exact inflated size; ReadExactly throws if the stream ends
        // early.
        var output = new byte[size];
        using var source = new MemoryStream(data);
        // Mit zlib-Kopf (0x78) als ZLib-Strom, sonst als rohes Deflate.
        using Stream stream = data.Length > 2 && data[0] == 0x78
            ? new ZLibStream(source, CompressionMode.Decompress)
            : new DeflateStream(source, CompressionMode.Decompress);
        stream.ReadExactly(output);
        return output;
    }

    /// <summary>Block über XBLOCK/XXBLOCK in seine Datenblöcke zerlegen.</summary>
    public List<byte[]> ReadDataBlocks(ulong bid)
    {
        var result = new List<byte[]>();
        // Block ID 0 means there is no data and yields an empty list.
        if (bid == 0) return result;
        Collect(bid, result, 0);
        return result;
    }

    private void Collect(ulong bid, List<byte[]> blocks, int depth)
    {
        var data = ReadBlock(bid);
        // A block without bit 2 is leaf data. Below depth 2 an internal block is expanded; deeper
        // blocks are appended as they are.
        if ((bid & 2) == 0 || depth > 2) { blocks.Add(data); return; }
        // Internal blocks must start with 0x01. The 16-bit child count is at +2, and the 8-byte
        // child IDs start at +8.
        if (data[0] != 0x01) throw new InvalidDataException("Unerwarteter interner Block.");
        var count = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(2));
        for (var i = 0; i < count; i++)
            Collect(BinaryPrimitives.ReadUInt64LittleEndian(data.AsSpan(8 + i * 8)), blocks, depth + 1);
    }

    /// <summary>Alle Blöcke eines Datenstroms zu einem zusammenhängenden Puffer verbinden.</summary>
    public byte[] ReadData(ulong bid)
    {
        var parts = ReadDataBlocks(bid);
        // A single part is returned as is, without copying.
        if (parts.Count == 1) return parts[0];
        var total = parts.Sum(p => p.Length);
        var result = new byte[total];
        var pos = 0;
        // Parts are joined in the order Collect appended them, which is depth-first.
        foreach (var part in parts) { part.CopyTo(result, pos); pos += part.Length; }
        return result;
    }

    /// <summary>Baum der Unterknoten eines Knotens als NID → (Datenblock, Untereintragsblock).</summary>
    public Dictionary<uint, (ulong Data, ulong Subnodes)> ReadSubnodes(ulong subBid)
    {
        var result = new Dictionary<uint, (ulong, ulong)>();
        // Block ID 0 yields an empty map.
        if (subBid != 0) CollectSubnodes(subBid, result, 0);
        return result;
    }

    private void CollectSubnodes(ulong bid, Dictionary<uint, (ulong, ulong)> result, int depth)
    {
        var data = ReadBlock(bid);
        // Every subnode block must start with 0x02, and a tree deeper than four levels is
        // rejected.
        if (data[0] != 0x02 || depth > 4) throw new InvalidDataException("Unerwarteter Unterknoten-Block.");
        var level = data[1];
        var count = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(2));
        for (var i = 0; i < count; i++)
        {
            if (level == 0)
            {
                // Leaf entries are 24 bytes from +8: NID (low 32 bits), data block ID, subnode
                // block ID. A repeated NID keeps its last entry.
                var e = data.AsSpan(8 + i * 24);
                result[(uint)BinaryPrimitives.ReadUInt64LittleEndian(e)] = (
                    BinaryPrimitives.ReadUInt64LittleEndian(e[8..]),
                    BinaryPrimitives.ReadUInt64LittleEndian(e[16..]));
            }
            else CollectSubnodes(BinaryPrimitives.ReadUInt64LittleEndian(data.AsSpan(8 + i * 16 + 8)), result, depth + 1);
        }
    }
}

/// <summary>Unterknoten-Baum eines PST-Knotens.</summary>
public sealed class PstSubnodes
{
    private readonly PstFile _file;
    private readonly Dictionary<uint, (ulong Data, ulong Subnodes)> _map;

    public PstSubnodes(PstFile file, Dictionary<uint, (ulong Data, ulong Subnodes)> map) { _file = file; _map = map; }

    public static PstSubnodes Empty(PstFile file) => new(file, new());

    public bool Contains(uint nid) => _map.ContainsKey(nid);

    public (ulong Data, ulong Subnodes)? Get(uint nid) => _map.TryGetValue(nid, out var e) ? e : null;

    /// <summary>Datenblöcke eines Unterknotens.</summary>
    public List<byte[]> ReadBlocks(uint nid) => _map.TryGetValue(nid, out var e) ? _file.ReadDataBlocks(e.Data) : new();

    /// <summary>Kinder eines Unterknotens (Anlagen eines Nachrichtenknotens).</summary>
    public PstSubnodes Children(uint nid)
        => _map.TryGetValue(nid, out var e) ? new PstSubnodes(_file, _file.ReadSubnodes(e.Subnodes)) : Empty(_file);
}

/// <summary>Heap-on-Node eines LTP-Knotens mit Unterknoten für ausgelagerte Werte.</summary>
public sealed class PstHeap
{
    private readonly List<byte[]> _blocks;
    private readonly bool _is4K;

    public PstHeap(List<byte[]> blocks, PstSubnodes subnodes, bool is4K)
    {
        // The first block must be at least 12 bytes long and carry the heap signature 0xEC at byte
        // 2. The client signature is at byte 3 and the 32-bit user root HID at +4.
        if (blocks.Count == 0 || blocks[0].Length < 12 || blocks[0][2] != 0xEC)
            throw new InvalidDataException("Kein Heap-on-Node.");
        _blocks = blocks;
        _is4K = is4K;
        Subnodes = subnodes;
        ClientSignature = blocks[0][3];
        UserRoot = BinaryPrimitives.ReadUInt32LittleEndian(blocks[0].AsSpan(4));
    }

    public byte ClientSignature { get; }
    public uint UserRoot { get; }
    public PstSubnodes Subnodes { get; }

    /// <summary>Eintrag zu einer HID.</summary>
    public ReadOnlyMemory<byte> Get(uint hid)
    {
        if (hid == 0) return ReadOnlyMemory<byte>.Empty;
        int index, block;
        // Bits 0–4 are not used for addressing. In the 4K layout the index is bits 5–18 and the
        // block is bits 19 and up; otherwise the index is bits 5–15 and the block is bits 16 and
        // up. Example (512-byte layout): 0x10040 gives index 2 in block 1.
        if (_is4K) { index = (int)(hid >> 5) & 0x3FFF; block = (int)(hid >> 19); }
        else { index = (int)(hid >> 5) & 0x7FF; block = (int)(hid >> 16); }
        if (block >= _blocks.Count || index == 0) throw new InvalidDataException($"HID {hid:X} außerhalb des Heaps.");
        var data = _blocks[block];
        if (data.Length < 2) throw new InvalidDataException($"HID {hid:X} außerhalb des Heaps.");
        // The block's first 16 bits give the page-map offset. The map holds a 16-bit count, then
        // from +4 an offset table. Item n spans from table[n-1] to table[n], so index 1 uses
        // table[0] and table[1].
        var pageMap = BinaryPrimitives.ReadUInt16LittleEndian(data);
        if (pageMap + 4 > data.Length) throw new InvalidDataException($"HID {hid:X} außerhalb der Zuordnung.");
        var count = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(pageMap));
        if (index > count || pageMap + 4 + index * 2 + 2 > data.Length)
            throw new InvalidDataException($"HID {hid:X} außerhalb der Zuordnung.");
        var start = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(pageMap + 4 + (index - 1) * 2));
        var end = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(pageMap + 4 + index * 2));
        if (start > end || end > data.Length) throw new InvalidDataException($"HID {hid:X} außerhalb des Heaps.");
        // Returns a view into the block array, not a copy.
        return data.AsMemory(start, end - start);
    }

    /// <summary>Inhalt einer HNID (HID im eigenen Heap oder NID-Referenz auf einen Unterknoten).</summary>
    public byte[] GetHnid(uint hnid)
    {
        if (hnid == 0) return Array.Empty<byte>();
        // An HNID with its low 5 bits clear is a HID in this heap. Anything else is a subnode NID,
        // whose blocks are joined, and an unknown NID gives an empty array.
        if ((hnid & 0x1F) == 0) return Get(hnid).ToArray();
        var blocks = Subnodes.ReadBlocks(hnid);
        return blocks.Count == 1 ? blocks[0] : blocks.SelectMany(b => b).ToArray();
    }

    /// <summary>Alle (Schlüssel, Wert)-Paare eines B-Baums im Heap.</summary>
    public List<(byte[] Key, byte[] Value)> ReadTree(uint headerHid)
    {
        var header = Get(headerHid).Span;
        // The tree header needs at least 8 bytes and signature 0xB5: key size at [1], data size at
        // [2], levels at [3], root HID at +4. Root 0 gives an empty list.
        if (header.Length < 8 || header[0] != 0xB5) throw new InvalidDataException("Kein B-Baum im Heap.");
        var keySize = header[1];
        var entrySize = header[2];
        var level = header[3];
        var root = BinaryPrimitives.ReadUInt32LittleEndian(header[4..]);
        var result = new List<(byte[], byte[])>();
        if (root != 0) Walk(root, level, keySize, entrySize, result);
        return result;
    }

    private void Walk(uint hid, int level, int keySize, int dataSize, List<(byte[], byte[])> result)
    {
        var node = Get(hid);
        if (level == 0)
        {
            var entrySize = keySize + dataSize;
            if (entrySize <= 0) throw new InvalidDataException("Ungültige Eintragsgröße im Heap-B-Baum.");
            // Leaf records are packed back to back; trailing bytes too short for a whole record
            // are ignored.
            for (var offset = 0; offset + entrySize <= node.Length; offset += entrySize)
                result.Add((node.Slice(offset, keySize).ToArray(), node.Slice(offset + keySize, dataSize).ToArray()));
            return;
        }
        // Branch records hold a key followed by a 4-byte child HID. The level drops by one on each
        // call, so recursion ends at level 0.
        var itemSize = keySize + 4;
        for (var offset = 0; offset + itemSize <= node.Length; offset += itemSize)
            Walk(BinaryPrimitives.ReadUInt32LittleEndian(node.Span[(offset + keySize)..]), level - 1, keySize, dataSize, result);
    }
}

/// <summary>MS-OXCDATA-Eigenschaftstypen.</summary>
public static class PropType
{
    public const ushort Int16 = 0x0002;
    public const ushort Int32 = 0x0003;
    public const ushort Float = 0x0004;
    public const ushort Double = 0x0005;
    public const ushort Currency = 0x0006;
    public const ushort AppTime = 0x0007;
    public const ushort Error = 0x000A;
    public const ushort Boolean = 0x000B;
    public const ushort Object = 0x000D;
    public const ushort Int64 = 0x0014;
    public const ushort String8 = 0x001E;
    public const ushort Unicode = 0x001F;
    public const ushort Time = 0x0040;
    public const ushort Guid = 0x0048;
    public const ushort Binary = 0x0102;

    /// <summary>
    /// Types whose value is stored directly in the 4-byte value field instead of being reached
    /// through an HNID.
    /// </summary>
    public static bool IsInline(ushort type) => type is 2 or 3 or 4 or 10 or 11;

    /// <summary>
    /// Fixed-width types; 20 and 64 are Int64 and Time in decimal.
    /// </summary>
    public static bool IsFixed(ushort type) => type is 2 or 3 or 4 or 5 or 6 or 7 or 10 or 11 or 20 or 64;
}

/// <summary>Gemeinsame Lesezugriffe auf die Eigenschaften einer Nachricht, eines Anhangs oder Ordners.</summary>
public abstract class PstProperties
{
    public abstract bool TryGet(ushort id, out ushort type, out byte[] value);
    public abstract IEnumerable<ushort> Ids { get; }

    /// <summary>
    /// String8 is decoded as Latin-1 and Unicode as UTF-16 LE, and trailing NULs are trimmed. Any
    /// other type gives null.
    /// </summary>
    public string? GetString(ushort id)
        => TryGet(id, out var type, out var value) ? type switch
        {
            PropType.String8 => Encoding.Latin1.GetString(value).TrimEnd('\0'),
            PropType.Unicode => Encoding.Unicode.GetString(value).TrimEnd('\0'),
            _ => null,
        } : null;

    public byte[]? GetBinary(ushort id)
        => TryGet(id, out var type, out var value) && type is PropType.Binary or PropType.Object ? value : null;

    /// <summary>Ganzzahl aus Int16-, Int32-, Fehler- oder Boolean-Eigenschaften.</summary>
    public int? GetInt32(ushort id)
    {
        // Boolean returns its first byte, and Error is read like Int32. A value too short for its
        // type gives null.
        if (!TryGet(id, out var type, out var value)) return null;
        return type switch
        {
            PropType.Int32 or PropType.Error when value.Length >= 4 => BinaryPrimitives.ReadInt32LittleEndian(value),
            PropType.Int16 when value.Length >= 2 => BinaryPrimitives.ReadInt16LittleEndian(value),
            PropType.Boolean when value.Length >= 1 => value[0],
            _ => null,
        };
    }

    public long? GetInt64(ushort id)
    {
        var full = TryGet(id, out var type, out var value) && type == PropType.Int64 && value.Length >= 8;
        // Falls back to GetInt32, so Int16, Int32, Error and Boolean values widen to long.
        return full ? BinaryPrimitives.ReadInt64LittleEndian(value) : (long?)GetInt32(id);
    }

    public bool GetBool(ushort id) => GetInt32(id) is { } v && v != 0;

    public DateTime? GetTime(ushort id)
    {
        if (!TryGet(id, out var type, out var value) || type != PropType.Time || value.Length < 8) return null;
        var ticks = BinaryPrimitives.ReadInt64LittleEndian(value);
        // Values are FILETIME ticks. Zero, negative or out-of-range values give null instead of
        // making FromFileTimeUtc throw.
        return ticks > 0 && ticks <= DateTime.MaxValue.ToFileTimeUtc() ? DateTime.FromFileTimeUtc(ticks) : null;
    }
}

/// <summary>Eigenschaftstabelle (BTH) eines Nachrichtenknotens, Anhangs oder Ordners (PC).</summary>
public sealed class PstPropertyContext : PstProperties
{
    private readonly PstHeap _heap;
    private readonly Dictionary<ushort, (ushort Type, uint Value)> _entries = new();

    public PstPropertyContext(PstHeap heap)
    {
        // The heap's client signature must be 0xBC.
        if (heap.ClientSignature != 0xBC) throw new InvalidDataException("Kein Eigenschaften-Kontext.");
        _heap = heap;
        // Each record maps a 16-bit property ID to a 16-bit type and a 32-bit value or HNID.
        // Records too short for that are skipped, and a repeated ID keeps its last value.
        foreach (var (key, value) in heap.ReadTree(heap.UserRoot))
            if (key.Length >= 2 && value.Length >= 6)
                _entries[BinaryPrimitives.ReadUInt16LittleEndian(key)] = (
                    BinaryPrimitives.ReadUInt16LittleEndian(value), BinaryPrimitives.ReadUInt32LittleEndian(value.AsSpan(2)));
    }

    public PstHeap Heap => _heap;

    public override IEnumerable<ushort> Ids => _entries.Keys;

    public override bool TryGet(ushort id, out ushort type, out byte[] value)
    {
        value = Array.Empty<byte>();
        if (!_entries.TryGetValue(id, out var e)) { type = 0; return false; }
        type = e.Type;
        // Inline values become their four stored bytes without touching the heap.
        if (PropType.IsInline(type)) { value = BitConverter.GetBytes(e.Value); return true; }
        try { value = _heap.GetHnid(e.Value); }
        catch (InvalidDataException) { return false; }
        return true;
    }

    /// <summary>NID eines Objekt-Werts (Tabellen, Anlagen am Nachrichtenknoten).</summary>
    public uint? GetObjectNid(ushort id)
    {
        // Only Object-typed entries qualify; the NID is the first 4 bytes of the referenced
        // content.
        if (!_entries.TryGetValue(id, out var e) || e.Type != PropType.Object) return null;
        var bytes = _heap.GetHnid(e.Value);
        return bytes.Length >= 4 ? BinaryPrimitives.ReadUInt32LittleEndian(bytes) : null;
    }
}

/// <summary>Einzelne Zeile einer Tabelle (TC).</summary>
public sealed class PstRow : PstProperties
{
    private Dictionary<ushort, (ushort Type, byte[] Value)> _cells;
    public PstRow(Dictionary<ushort, (ushort Type, byte[] Value)> cells) => _cells = cells;

    public override IEnumerable<ushort> Ids => _cells.Keys;

    public override bool TryGet(ushort id, out ushort type, out byte[] value)
    {
        // Cells hold already resolved values, so the stored array is returned directly.
        if (_cells.TryGetValue(id, out var e)) { type = e.Type; value = e.Value; return true; }
        type = 0;
        value = Array.Empty<byte>();
        return false;
    }
}
