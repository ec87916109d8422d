using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using DALSARIO.Explorer.Core.Recovery.Carving;

namespace DALSARIO.Explorer.Core.Transfer;

/// <summary>
/// Reads the shooting date and camera: first EXIF from the head of the file (JPEG, TIFF/raw, HEIF via meta/iinf/iloc),
/// then the creation date of video containers, then a date in the file name, and last of all, as an estimate,
/// the modification date.
/// </summary>
public static partial class MediaInfoReader
{
    /// <summary>
    /// 128 * 1024 = 131 072 bytes; headers after this point in the file are not read.
    /// </summary>
    private const int HeadBytes = 128 * 1024;

    /// <summary>Upper limit for a box read into memory.</summary>
    private const int MaxBoxBytes = 4 << 20;

    private static readonly HashSet<string> JpegTypes = [".jpg", ".jpeg", ".jpe", ".jfif"];
    private static readonly HashSet<string> TiffTypes =
        [".tif", ".tiff", ".cr2", ".nef", ".nrw", ".arw", ".dng", ".orf", ".rw2", ".pef", ".srw"];
    private static readonly HashSet<string> HeifTypes = [".heic", ".heif", ".hif"];
    private static readonly HashSet<string> VideoTypes = [".mp4", ".mov", ".m4v", ".3gp", ".3g2"];

    /// <summary>Readout by transfer entry.</summary>
    public static MediaInfo Read(TransferEntry entry) => Read(entry.Path, entry.ModifiedUtc);

    /// <summary>Readout by path: read errors fall back to the date in the name or the modification date.</summary>
    public static MediaInfo Read(string path, DateTime modifiedUtc)
    {
        // The extension sets compare case-sensitively, so the extension is lowered first: ".JPG"
        // matches ".jpg".
        var ext = Path.GetExtension(path).ToLowerInvariant();
        ExifInfo? exif = null;
        DateTime? video = null;
        // EndOfStreamException from ReadExactly is an IOException, and out-of-range span reads
        // throw ArgumentOutOfRangeException, so truncated or malformed headers fall back to the
        // name or modification date.
        try
        {
            if (JpegTypes.Contains(ext) || TiffTypes.Contains(ext) || HeifTypes.Contains(ext) || VideoTypes.Contains(ext))
            {
                // ReadWrite | Delete sharing lets the file be read while another process still has
                // it open for writing or deleting.
                using var stream = new FileStream(
                    path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 64 * 1024);
                if (JpegTypes.Contains(ext))
                {
                    exif = ExifReader.Read(Head(stream));
                }
                else if (TiffTypes.Contains(ext))
                {
                    exif = ExifReader.ReadTiff(Head(stream));
                }
                else if (HeifTypes.Contains(ext))
                {
                    exif = HeifExif(stream);
                }
                else if (VideoTypes.Contains(ext))
                {
                    video = VideoCreated(stream);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or OverflowException or IndexOutOfRangeException)
        {
            // Damaged headers are normal; the date comes from the name or the modification date instead.
        }

        // An empty camera string becomes null; the camera is kept whichever source gives the date.
        var camera = exif?.Camera is { Length: > 0 } cam ? cam : null;
        // Priority order: EXIF, then video creation date, then the name, then the modification
        // date.
        if (exif?.Taken is { } taken)
        {
            return new MediaInfo(taken, MediaDateSource.Exif, camera);
        }

        if (video is { } created)
        {
            return new MediaInfo(created, MediaDateSource.Video, camera);
        }

        if (DateFromName(Path.GetFileNameWithoutExtension(path)) is { } named)
        {
            return new MediaInfo(named, MediaDateSource.FileName, camera);
        }

        // No date from the content or the name: the modification date, as an estimate.
        var modified = modifiedUtc.Kind == DateTimeKind.Local
            ? modifiedUtc
            : DateTime.SpecifyKind(modifiedUtc, DateTimeKind.Utc).ToLocalTime();
        // A Local value is used as is; Utc or Unspecified is treated as UTC and converted to local
        // time.
        return Plausible(modified)
            ? new MediaInfo(modified, MediaDateSource.Modified, camera)
            : new MediaInfo(null, MediaDateSource.None, camera);
    }

    /// <summary>Date in the name: the first plausible 19xx / 20xx year-month-day sequence (`20200607` in IMG_20200607_….jpg).</summary>
    public static DateTime? DateFromName(string name)
    {
        foreach (Match match in NameDate().Matches(name))
        {
            var year = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
            var month = int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
            var day = int.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture);
            // The pattern already limits month to 01–12 and day to 01–31, so only the month length
            // is left to check, and new DateTime cannot throw here.
            if (day > DateTime.DaysInMonth(year, month))
            {
                continue; // e.g. 20200231 is not a real date
            }

            var date = new DateTime(year, month, day);
            if (Plausible(date))
            {
                return date;
            }
        }

        return null;
    }

    /// <summary>
    /// The digit lookarounds stop matches inside longer digit runs; separators are optional, so
    /// "2020-06-07", "2020_06_07" and "20200607" all match.
    /// </summary>
    [GeneratedRegex(@"(?<!\d)((?:19|20)\d{2})[-_.]?(0[1-9]|1[0-2])[-_.]?(0[1-9]|[12]\d|3[01])(?!\d)")]
    private static partial Regex NameDate();

    /// <summary>
    /// Years 1900–1989 pass the pattern but are rejected here; dates up to two days ahead of now
    /// are accepted.
    /// </summary>
    private static bool Plausible(DateTime date) => date.Year >= 1990 && date <= DateTime.Now.AddDays(2);

    private static byte[] Head(Stream stream)
    {
        // Files shorter than 128 KiB are read whole; the cast cannot overflow because the value is
        // at most HeadBytes.
        var data = new byte[(int)Math.Min(HeadBytes, stream.Length)];
        stream.ReadExactly(data);
        return data;
    }

    // --- BMFF boxes ------------------------------------------------------------
    //
    // Box: 4 bytes size + 4 bytes type; size 1 → 64-bit size follows, 0 → to the end of the parent.

    /// <summary>Box of the given type within <paramref name="from"/>..<paramref name="to"/>: start and end of its content; null if none.</summary>
    private static (long Start, long End)? FindBox(Stream stream, long from, long to, string type)
    {
        Span<byte> header = stackalloc byte[16];
        var at = from;
        // A full 8-byte header must fit before the parent's end.
        while (at + 8 <= to)
        {
            stream.Position = at;
            stream.ReadExactly(header[..8]);
            long size = BinaryPrimitives.ReadUInt32BigEndian(header);
            var headerSize = 8;
            if (size == 1)
            {
                stream.ReadExactly(header[8..16]);
                // A 64-bit size above long.MaxValue turns negative and is rejected by the size
                // check below.
                size = (long)BinaryPrimitives.ReadUInt64BigEndian(header[8..]);
                headerSize = 16;
            }
            else if (size == 0)
            {
                size = to - at;
            }

            // A size smaller than its header would leave at unchanged or move it backwards and
            // loop forever.
            if (size < headerSize)
            {
                return null; // invalid size — the chain cannot continue
            }

            if (Encoding.ASCII.GetString(header.Slice(4, 4)) == type)
            {
                // The end is clamped to the parent, so a box claiming more than the parent still
                // yields its start.
                return (at + headerSize, Math.Min(at + size, to));
            }

            at += size;
        }

        return null;
    }

    /// <inheritdoc cref="FindBox(Stream, long, long, string)"/>
    private static (int Start, int End)? FindBox(ReadOnlySpan<byte> data, int from, int to, string type)
    {
        var at = from;
        while (at + 8 <= to)
        {
            long size = BinaryPrimitives.ReadUInt32BigEndian(data[at..]);
            var headerSize = 8;
            if (size == 1)
            {
                if (at + 16 > to)
                {
                    return null;
                }

                size = (long)BinaryPrimitives.ReadUInt64BigEndian(data[(at + 8)..]);
                headerSize = 16;
            }
            else if (size == 0)
            {
                size = to - at;
            }

            // Unlike the stream version, a box overrunning its parent is rejected, so every later
            // span slice stays inside data.
            if (size < headerSize || at + size > to)
            {
                return null;
            }

            if (Encoding.ASCII.GetString(data.Slice(at + 4, 4)) == type)
            {
                return (at + headerSize, (int)(at + size));
            }

            at += (int)size;
        }

        return null;
    }

    /// <summary>
    /// Creation time of a video container from moov/mvhd: seconds since 1904 (UTC), 32-bit in
    /// version 0 and 64-bit in version 1; 0 means none. Returned as local time.
    /// </summary>
    private static DateTime? VideoCreated(Stream stream)
    {
        if (FindBox(stream, 0, stream.Length, "moov") is not ({ } moovStart, { } moovEnd)
            || FindBox(stream, moovStart, moovEnd, "mvhd") is not ({ } mvhdStart, _))
        {
            return null;
        }

        Span<byte> head = stackalloc byte[12];
        stream.Position = mvhdStart;
        stream.ReadExactly(head);
        // After four bytes of version and flags comes creation_time.
        var seconds = head[0] == 1
            ? BinaryPrimitives.ReadUInt64BigEndian(head[4..])
            : BinaryPrimitives.ReadUInt32BigEndian(head[4..]);
        return seconds == 0
            ? null
            : new DateTime(1904, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(seconds).ToLocalTime();
    }

    // --- HEIF/HEIC: Exif via meta (iinf/iloc) ---------------------------------
    //
    // Exif is stored as an item: meta→iinf→infe lists the item types (looking for Exif),
    // iloc gives each item's location by item_ID. The Exif item starts with a four-byte offset to the TIFF header;
    // at most 131 072 bytes of it are read.

    private static ExifInfo? HeifExif(Stream stream)
    {
        var meta = FindBox(stream, 0, stream.Length, "meta");
        // A meta box over 4 MiB (4 << 20 = 4 194 304 bytes) is skipped, bounding the buffer
        // allocated below.
        if (meta is not ({ } metaStart, { } metaEnd) || metaEnd - metaStart > MaxBoxBytes)
        {
            return null;
        }

        var bytes = new byte[metaEnd - metaStart];
        stream.Position = metaStart;
        stream.ReadExactly(bytes);

        // meta is a FullBox: its child boxes start after four bytes of version and flags.
        var data = bytes.AsSpan();
        var iinf = FindBox(data, 4, data.Length, "iinf");
        if (iinf is not ({ } iinfStart, { } iinfEnd))
        {
            return null;
        }

        var version = data[iinfStart];
        // The entry count is 16-bit in version 0 and 32-bit otherwise, after four bytes of version
        // and flags.
        var countSize = version == 0 ? 2 : 4;
        var infeAt = iinfStart + 4 + countSize;

        // Exif item_ID — searched among the infe entries (version 2 and later) of iinf.
        uint? exifItemId = null;
        while (FindBox(data, infeAt, iinfEnd, "infe") is ({ } infeStart, { } infeEnd))
        {
            var infeVersion = data[infeStart];
            // Entries below version 2 are skipped and the search moves on to the next infe.
            if (infeVersion >= 2)
            {
                var at = infeStart + 4;
                var itemId = infeVersion == 2
                    ? BinaryPrimitives.ReadUInt16BigEndian(data[at..])
                    : BinaryPrimitives.ReadUInt32BigEndian(data[at..]);
                at += infeVersion == 2 ? 2 : 4;
                at += 2; // item_protection_index
                if (data.Slice(at, 4).SequenceEqual("Exif"u8))
                {
                    exifItemId = itemId;
                    break;
                }
            }

            infeAt = infeEnd;
        }

        if (exifItemId is null
            || FindBox(data, 4, data.Length, "iloc") is not ({ } ilocStart, { } ilocEnd))
        {
            return null;
        }

        // iloc: per item a base offset and its extents; with construction method 0 these are file offsets.
        var i = ilocStart;
        var ilocVersion = data[i];
        i += 4;
        var offsetSize = data[i] >> 4;
        var lengthSize = data[i] & 0x0F;
        var baseOffsetSize = data[i + 1] >> 4;
        // index_size exists only in versions 1 and 2; in version 0 those four bits are not used.
        var indexSize = ilocVersion is 1 or 2 ? data[i + 1] & 0x0F : 0;
        i += 2;
        var itemCount = ilocVersion < 2 ? BinaryPrimitives.ReadUInt16BigEndian(data[i..]) : BinaryPrimitives.ReadUInt32BigEndian(data[i..]);
        i += ilocVersion < 2 ? 2 : 4;

        for (var item = 0; item < itemCount; item++)
        {
            var itemId = ilocVersion < 2 ? BinaryPrimitives.ReadUInt16BigEndian(data[i..]) : BinaryPrimitives.ReadUInt32BigEndian(data[i..]);
            i += ilocVersion < 2 ? 2 : 4;
            var constructionMethod = 0;
            if (ilocVersion is 1 or 2)
            {
                constructionMethod = BinaryPrimitives.ReadUInt16BigEndian(data[i..]) & 0x0F;
                i += 2;
            }

            i += 2; // data_reference_index
            var baseOffset = ReadUInt(data, ref i, baseOffsetSize);
            var extents = BinaryPrimitives.ReadUInt16BigEndian(data[i..]);
            i += 2;
            ulong extentOffset = 0, extentLength = 0;
            // Every extent is read so that i lands on the next item; only the first extent's
            // offset and length are used.
            for (var extent = 0; extent < extents; extent++)
            {
                if (indexSize > 0)
                {
                    ReadUInt(data, ref i, indexSize);
                }

                var offset = ReadUInt(data, ref i, offsetSize);
                var length = ReadUInt(data, ref i, lengthSize);
                if (extent == 0)
                {
                    extentOffset = offset;
                    extentLength = length;
                }
            }

            // The item ID is checked only after the entry is fully read, so skipped items still
            // advance i.
            if (itemId != exifItemId)
            {
                continue;
            }

            if (constructionMethod != 0 || extents == 0)
            {
                return null; // only items stored at file offsets (construction method 0) are read
            }

            // Exif item: a four-byte offset to the TIFF header, then TIFF/IFD0 as in a JPEG Exif segment.
            var absolute = (long)(baseOffset + extentOffset);
            // An extent length of 0 is read as HeadBytes; any read is capped at 131 072 bytes.
            var readLength = (int)Math.Min(extentLength == 0 ? HeadBytes : extentLength, HeadBytes);
            // A sum over long.MaxValue turns negative; at least 8 bytes must follow the offset.
            if (absolute < 0 || absolute + 8 > stream.Length)
            {
                return null;
            }

            var header = new byte[(int)Math.Min(readLength, stream.Length - absolute)];
            stream.Position = absolute;
            stream.ReadExactly(header);
            // The offset is counted from the end of its own four bytes: an offset of 6 puts the
            // TIFF header at byte 10.
            var tiffStart = 4L + BinaryPrimitives.ReadUInt32BigEndian(header);
            return tiffStart < header.Length ? ExifReader.ReadTiff(header.AsSpan((int)tiffStart)) : null;
        }

        return null;
    }

    /// <summary>Reads an unsigned big-endian field of 0, 4 or 8 bytes (the sizes are declared in the <c>iloc</c> box).</summary>
    internal static ulong ReadUInt(ReadOnlySpan<byte> s, ref int at, int size)
    {
        // An unsupported size throws ArgumentException, which Read catches and turns into the
        // fallback date.
        var value = size switch
        {
            0 => 0UL,
            4 => BinaryPrimitives.ReadUInt32BigEndian(s[at..]),
            8 => BinaryPrimitives.ReadUInt64BigEndian(s[at..]),
            _ => throw new ArgumentException("iloc"),
        };
        at += size;
        return value;
    }
}
