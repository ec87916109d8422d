using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Text;
using DALSARIO.Explorer.Core.Hex;

namespace DALSARIO.Explorer.Core.Recovery.Carving;

/// <summary>One file made visible by the carver.</summary>
public sealed record CarvedFile(string Extension, string Kind, long Offset, long Length);

/// <summary>Carve progression. NewFiles and NewBootSectors contain only what has
/// been found since the last report, so that a long scan does not hand the
/// whole list over again with every report.</summary>
public sealed record CarveProgress(long Offset, long Length, int FoundCount)
{
    public IReadOnlyList<CarvedFile> NewFiles { get; init; } = [];
    public IReadOnlyList<FoundBootSector> NewBootSectors { get; init; } = [];
}

/// <summary>
/// Recover the files themselves from raw bytes, by their signatures, rather than
/// through a file system.
///
/// Rather than a reader per format, each candidate extension states its own
/// end — JPEG walks its segments, PNG its chunks, MP4/MOV its boxes, RIFF and
/// BMP carry their size, GIF, PDF and ZIP end on an end marker.</summary>
public static partial class FileCarver
{
    private const int ChunkSize = 8 * 1024 * 1024;

    // Upper bounds per kind, so that a broken length field cannot run away.
    private const long MaxImage = 200L << 20, MaxDocument = 1L << 30, MaxVideo = 16L << 30;

    /// <summary>Runs the scan on the thread pool.</summary>
    public static Task<IReadOnlyList<CarvedFile>> ScanAsync(
        IByteSource source, IProgress<CarveProgress>? progress, CancellationToken ct,
        IReadOnlyList<ScanRange>? ranges = null)
    {
        // Passing ct to Task.Run means a token already cancelled stops the scan before it starts.
        return Task.Run(() => Scan(source, progress, ct, ranges), ct);
    }

    /// <summary>Scans the given ranges — by default the whole source — chunk by chunk,
    /// and reports progress after every chunk.</summary>
    internal static IReadOnlyList<CarvedFile> Scan(
        IByteSource source, IProgress<CarveProgress>? progress, CancellationToken ct,
        IReadOnlyList<ScanRange>? ranges = null)
    {
        ranges ??= [new ScanRange(0, source.Length)];
        // The progress total is the sum of the range lengths, not the source length.
        long total = ranges.Sum(r => r.Length), done = 0;
        var found = new List<CarvedFile>();
        var reader = new Reader(source);

        // Files start on a sector boundary at the least: step at least 512 bytes,
        // or the sector size where that is larger.
        int step = Math.Max(512, source.SectorSize);
        var chunk = new byte[ChunkSize];
        int reported = 0;
        var boots = new List<FoundBootSector>();

        foreach (var range in ranges)
        {
            // A range does not have to start on a step boundary: its start is aligned
            // down, so that the grid of candidate positions stays the same everywhere.
            long end = Math.Min(source.Length, range.Start + range.Length);
            // Aligning down can read up to step - 1 bytes before the range, which keeps positions
            // on the same grid in every range.
            for (long scan = range.Start / step * step; scan < end;)
            {
                ct.ThrowIfCancellationRequested();
                int read = reader.Read(scan, chunk.AsSpan(0, (int)Math.Min(ChunkSize, end - scan)));
                if (read <= 0)
                    break;
                // ScanChunk returns where the next chunk starts. That is normally the end of this
                // chunk, but a hit that runs past it pushes the next chunk to the first step after
                // the hit.
                scan = ScanChunk(chunk, read, scan, step, reader, found, boots);
                // Scan may lie before range.Start after aligning down, or past the range after a
                // long hit. The clamp keeps each range's share of progress between 0 and its
                // length, so the position never outruns the total.
                long position = done + Math.Min(range.Length, scan - range.Start);
                if (progress is not null)
                {
                    progress.Report(new CarveProgress(position, total, found.Count)
                    {
                        NewFiles = found.Slice(reported, found.Count - reported),
                        NewBootSectors = boots.ToArray()
                    });
                }
                // Updated even without a progress sink, so the next report would only slice new
                // files.
                reported = found.Count;
                boots.Clear();
            }
            done += range.Length;
        }
        return found;
    }

    private static long ScanChunk(byte[] chunk, int read, long offset, int step, Reader reader,
        List<CarvedFile> found, List<FoundBootSector> boots)
    {
        long resume = offset + read;

        // A candidate needs at least 16 bytes left in the chunk; Detect looks at up to 64 of them.
        for (int i = 0; i + 16 <= read; i += step)
        {
            long position = offset + i;
            // A boot sector signature: a freshly formatted drive forgets its partitions,
            // but their boot sectors may still stand.
            if (read - i >= 512 && chunk[i + 510] == 0x55 && chunk[i + 511] == 0xAA
                && PartitionFinder.Detect(chunk.AsSpan(i, 512), position) is { } boot)
                boots.Add(boot);
            var hit = Detect(chunk.AsSpan(i, Math.Min(64, read - i)), position, reader);
            if (hit is null)
                continue;

            found.Add(hit);
            // Go on at the first step after the hit: a magic inside a container is not
            // a file of its own, and would otherwise be carved over and over. A hit that
            // runs past this chunk moves the start of the next chunk behind it.
            long aligned = (position + hit.Length + step - 1) / step * step;
            if (aligned >= resume)
            {
                resume = aligned;
                break;
            }
            // Subtract one step because the loop's i += step adds it back, so the next candidate
            // is exactly at aligned.
            i = (int)(aligned - offset) - step;
        }
        return resume;
    }

    /// <summary>The whole file as a byte array — for the preview. <c>null</c> above the limit.</summary>
    public static byte[]? ReadAll(IByteSource source, CarvedFile file, long max)
    {
        if (file.Length > max)
            return null;
        var buf = new byte[file.Length];
        int n = new Reader(source).Read(file.Offset, buf);
        // A short read at the end of the source returns the truncated bytes rather than zero
        // padding.
        return n == buf.Length ? buf : buf[..n];
    }

    /// <summary>The first bytes of the file — for thumbnails, without pulling in
    /// an entire image.</summary>
    public static byte[]? ReadStart(IByteSource source, CarvedFile file, int count)
    {
        // Never asks for more than the file's own length.
        var buf = new byte[(int)Math.Min(count, file.Length)];
        int n = new Reader(source).Read(file.Offset, buf);
        return n == buf.Length ? buf : buf[..n];
    }

    public static bool IsImage(CarvedFile file) => file.Extension
        is "jpg" or "png" or "gif" or "bmp" or "webp";

    /// <summary>Writes the file to the chosen target path, in chunks.</summary>
    public static async Task ExtractAsync(IByteSource source, CarvedFile file, string target, CancellationToken ct)
    {
        var reader = new Reader(source);
        // CreateNew throws if the target already exists instead of overwriting it.
        await using var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 20, useAsync: true);
        var buffer = new byte[ChunkSize];
        long done = 0;
        while (done < file.Length)
        {
            ct.ThrowIfCancellationRequested();
            int want = (int)Math.Min(buffer.Length, file.Length - done);
            int read = reader.Read(file.Offset + done, buffer.AsSpan(0, want));
            // If the source ends early, the written file is shorter than file.Length.
            if (read <= 0)
                break;
            await output.WriteAsync(buffer.AsMemory(0, read), ct);
            done += read;
        }
    }

    /// <summary>
    /// Which file, if any, starts in this window — and how long it is. A hit
    /// whose length cannot be determined is dropped.
    /// </summary>
    private static CarvedFile? Detect(ReadOnlySpan<byte> head, long start, Reader reader)
    {
        if (head.Length >= 3 && head[0] == 0xFF && head[1] == 0xD8 && head[2] == 0xFF)
            return Carved("jpg", "JPEG", JpegLength(reader, start), start);
        if (head.StartsWith<byte>([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]))
            return Carved("png", "PNG", PngLength(reader, start), start);
        if (head.StartsWith("GIF87a"u8) || head.StartsWith("GIF89a"u8))
            return Carved("gif", "GIF", reader.FindEnd(start, [0x00, 0x3B], MaxImage), start);
        if (head.StartsWith("%PDF-"u8))
            return Carved("pdf", "PDF", PdfLength(reader, start), start);
        if (head.StartsWith<byte>([0x50, 0x4B, 0x03, 0x04]))
            return Carved("zip", "ZIP/Office", ZipLength(reader, start), start);
        // MP4/MOV: an ftyp box at the start; the brand tells QuickTime from MP4.
        if (head.Length >= 12 && head[4..8].SequenceEqual("ftyp"u8))
        {
            string brand = head[8..11].SequenceEqual("qt "u8) ? "mov" : "mp4";
            return Carved(brand, "MP4/MOV", Mp4Length(reader, start), start);
        }
        if (head.StartsWith("RIFF"u8) && head.Length >= 12)
        {
            // Add 8 for the "RIFF" tag and the size field itself. The size is widened to long
            // first, so a maximal uint cannot overflow.
            long riffSize = BinaryPrimitives.ReadUInt32LittleEndian(head[4..]) + 8L;
            var form = head[8..12];
            string? ext = form.SequenceEqual("WAVE"u8) ? "wav"
                : form.SequenceEqual("AVI "u8) ? "avi"
                : form.SequenceEqual("WEBP"u8) ? "webp" : null;
            // The MaxVideo bound applies to every RIFF form, including WEBP.
            return ext is not null && riffSize <= MaxVideo
                ? Carved(ext, ext.ToUpperInvariant(), riffSize, start) : null;
        }
        if (head.Length >= 2 && head[0] == 0x42 && head[1] == 0x4D && head.Length >= 30)
        {
            // Two bytes are no format: the rest of the header must be plausible too —
            // a sensible size, a zero reserved field, a data offset behind the header
            // and a known DIB header size.
            uint size = BinaryPrimitives.ReadUInt32LittleEndian(head[2..]);
            uint reserved = BinaryPrimitives.ReadUInt32LittleEndian(head[6..]);
            uint dataOffset = BinaryPrimitives.ReadUInt32LittleEndian(head[10..]);
            uint dibHeaderSize = BinaryPrimitives.ReadUInt32LittleEndian(head[14..]);
            // 200 << 20 is 209715200 and still fits in an int.
            bool plausible = reserved == 0 && size is > 54 and < 200 << 20 && dataOffset is >= 54 and < 4096
                && dibHeaderSize is 12 or 40 or 52 or 56 or 108 or 124;
            return plausible ? Carved("bmp", "BMP", size, start) : null;
        }
        return null;
    }

    /// <summary>
    /// A missing or zero length drops the hit, so ScanChunk never advances by zero.
    /// </summary>
    private static CarvedFile? Carved(string extension, string kind, long? length, long start) =>
        length is > 0 ? new CarvedFile(extension, kind, start, length.Value) : null;

    /// <summary>JPEG segment by segment up to the scan data, then to the EOI marker that ends the file.</summary>
    internal static long? JpegLength(Reader reader, long start)
    {
        long position = start + 2;
        Span<byte> word = stackalloc byte[4];
        while (position - start < MaxImage)
        {
            if (reader.Read(position, word) < 4 || word[0] != 0xFF)
                return null;
            byte marker = word[1];
            if (marker is 0xFF)
            {
                // Moving one byte makes the next read start at the following 0xFF.
                position++;              // fill byte before a marker
                continue;
            }
            // RST0 to RST7, SOI and TEM have no length field, only the two marker bytes.
            if (marker is >= 0xD0 and <= 0xD8 or 0x01)
            {
                position += 2;
                continue;
            }
            ushort length = BinaryPrimitives.ReadUInt16BigEndian(word[2..]);
            if (length < 2)
                return null;
            // The length counts its own two bytes but not the two marker bytes.
            position += 2 + length;
            if (marker is not 0xDA)      // SOS: entropy coded data, leads to EOI
                continue;
            var buffer = new byte[1 << 16];
            while (position - start < MaxImage)
            {
                int read = reader.Read(position, buffer);
                if (read < 2)
                    return null;
                for (int i = 0; i < read - 1; i++)
                    if (buffer[i] == 0xFF && buffer[i + 1] == 0xD9)
                        return position + i + 2 - start;
                // Stepping back one byte lets an FF D9 split across two reads still be found.
                position += read - 1;    // overlap so that a marker on the border is found
            }
            return null;
        }
        return null;
    }

    /// <summary>PNG to the IEND chunk. Through chunk lengths, not an end marker.</summary>
    internal static long? PngLength(Reader reader, long start)
    {
        long position = start + 8;
        Span<byte> head = stackalloc byte[8];
        while (position - start < MaxImage)
        {
            if (reader.Read(position, head) < 8)
                return null;
            uint length = BinaryPrimitives.ReadUInt32BigEndian(head);
            // A chunk type must be four ASCII letters; anything else means the chunk stream broke.
            if (length > MaxImage || !IsAsciiLetters(head[4..8]))
                return null;
            // 12 covers the length, the type and the CRC, 4 bytes each, around the data.
            position += 12 + length;
            if (head[4..8].SequenceEqual("IEND"u8))
                return position - start;
        }
        return null;
    }

    /// <summary>MP4/MOV from box to box, as long as the box types are known. The file
    /// ends after the last known box; without an mdat or moov box it is no film.</summary>
    internal static long? Mp4Length(Reader reader, long start)
    {
        string[] known = ["ftyp", "moov", "mdat", "free", "skip", "wide", "uuid",
            "pnot", "meta", "moof", "mfra", "pdin", "styp", "sidx"];
        long position = start;
        // 16 bytes: the box header plus a 64-bit size where the 32-bit size is 1.
        Span<byte> box = stackalloc byte[16];
        bool seenMdat = false;
        while (position - start < MaxVideo)
        {
            if (reader.Read(position, box) < 8)
                break;
            string type = Encoding.ASCII.GetString(box.Slice(4, 4));
            if (!known.Contains(type))
                break;
            long size = BinaryPrimitives.ReadUInt32BigEndian(box);
            if (size == 1)
                size = (long)BinaryPrimitives.ReadUInt64BigEndian(box[8..]);
            if (size < 8)
                return null;
            seenMdat |= type is "mdat" or "moov";
            position += size;
        }
        // Needs an mdat or moov box; otherwise a stray ftyp is not reported as a film.
        return seenMdat && position > start ? position - start : null;
    }

    /// <summary>PDF: up to its last %%EOF within the size limit, since every update of the
    /// document appends another one — but not past a %PDF- header, which starts the next document.</summary>
    internal static long? PdfLength(Reader reader, long start)
    {
        long? last = null;
        while (reader.FindEnd(start + (last ?? 0), "%%EOF"u8.ToArray(), MaxDocument - (last ?? 0)) is { } next)
        {
            if (last is { } end && reader.FindEnd(start + end, "%PDF-"u8.ToArray(), next) < next)
                break;
            last = (last ?? 0) + next;
        }
        return last;
    }

    /// <summary>
    /// ZIP, and with it OOXML and ODF: up to the end of central directory record,
    /// plus the comment it announces.
    ///</summary>
    internal static long? ZipLength(Reader reader, long start)
    {
        long? found = reader.FindEnd(start, [0x50, 0x4B, 0x05, 0x06], MaxDocument);
        if (found is null)
            return null;
        Span<byte> end = stackalloc byte[22];
        // found is relative to start and points just past the 4-byte signature, so subtracting 4
        // gives the start of the 22-byte end of central directory record.
        long at = start + found.Value - 4;
        // The record is 22 bytes, and its last two bytes give the comment length, which is added
        // to reach the end of the file.
        return reader.Read(at, end) >= 22
            ? found.Value - 4 + 22 + BinaryPrimitives.ReadUInt16LittleEndian(end[20..])
            : null;
    }

    private static bool IsAsciiLetters(ReadOnlySpan<byte> bytes)
    {
        foreach (byte b in bytes)
            if (b is not ((>= (byte)'a' and <= (byte)'z') or (>= (byte)'A' and <= (byte)'Z')))
                return false;
        return true;
    }

    /// <summary>
    /// Block-buffered access to an <see cref="IByteSource"/>. The carver makes many small
    /// reads close to each other; this reader loads the surrounding 1 MiB once, so that
    /// they become memory reads rather than one device access each.
    /// </summary>
    internal sealed class Reader(IByteSource source)
    {
        private const int BlockSize = 1 << 20;
        private long _blockStart = -1;
        private byte[] _block = [];

        /// <summary>Read with the same contract as IByteSource: the bytes that exist, truncated.</summary>
        public int Read(long offset, Span<byte> destination)
        {
            int copied = 0;
            while (copied < destination.Length && offset + copied < source.Length)
            {
                long at = offset + copied;
                long blockStart = at / BlockSize * BlockSize;
                if (blockStart != _blockStart)
                    Load(blockStart);
                int inside = (int)(at - blockStart);
                // Load came back short, and no more bytes exist at this offset.
                if (inside >= _block.Length)
                    break;               // the source ended inside the block
                int n = Math.Min(destination.Length - copied, _block.Length - inside);
                _block.AsSpan(inside, n).CopyTo(destination[copied..]);
                copied += n;
            }
            return copied;
        }

        /// <summary>
        /// The position right after the marker, relative to start, for formats that end on an end marker.
        /// In blocks and overlapping, so that markers on a block border are still found.
        /// </summary>
        public long? FindEnd(long start, byte[] marker, long max)
        {
            var buffer = new byte[1 << 18];
            long position = start;
            while (position - start < max)
            {
                int read = Read(position, buffer);
                if (read < marker.Length)
                    return null;
                int at = buffer.AsSpan(0, read).IndexOf(marker);
                if (at >= 0)
                    return position + at + marker.Length - start;
                // Stepping back marker.Length - 1 bytes means a marker split across two reads is
                // seen whole in the next one. With 262144 bytes read and a 4-byte marker, the
                // window advances 262141.
                position += read - (marker.Length - 1);
            }
            return null;
        }

        /// <summary>
        /// 1 MiB from the device — the buffer rounded up to a whole sector
        /// where the source ends inside one.
        /// </summary>
        private void Load(long start)
        {
            int length = (int)Math.Min(BlockSize, source.Length - start);
            int sector = source.SectorSize;
            // Round the buffer up to whole sectors. For example, 1000 bytes with 512-byte sectors
            // gives 1024.
            var buffer = new byte[(length + sector - 1) / sector * sector];
            int copied = 0;
            while (copied < length)
            {
                int read = source.Read(start + copied, buffer.AsSpan(copied));
                if (read <= 0)
                    break;
                copied += read;
            }
            // Only bytes actually read and inside the source are kept, so Read sees a short block
            // through inside >= _block.Length.
            _block = buffer.AsSpan(0, Math.Min(copied, length)).ToArray();
            _blockStart = start;
        }
    }
}
