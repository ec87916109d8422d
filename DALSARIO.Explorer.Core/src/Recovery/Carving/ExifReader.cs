/*
 * Extracts camera make, model and capture time from JPEG or TIFF bytes. Read walks the JPEG marker
 * segments until it meets an APP1 segment tagged as EXIF, then hands the payload after its
 * six-byte header to ReadTiff. ReadTiff detects the byte order and scans the first IFD for ASCII
 * make, model and date tags and for the pointer to the Exif sub-IFD. It then scans that sub-IFD
 * too, and both passes write into locals that the nested ReadIfd shares. The results become an
 * ExifInfo, whose Camera property joins make and model into one display name.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Text;

namespace DALSARIO.Explorer.Core.Recovery.Carving;

public sealed record ExifInfo(string Make, string Model, DateTime? Taken)
{
    /// <summary>The camera, without repeating the maker when the model already names it.</summary>
    public string Camera
    {
        // Compares only the first word of the make against the start of the model, ignoring case.
        // For example, make "Canon" with model "Canon EOS 5D" gives "Canon EOS 5D", while make
        // "NIKON CORPORATION" with model "D750" gives "NIKON CORPORATION D750".
        get
        {
            string make = Make.Trim();
            string model = Model.Trim();
            if (model.Length == 0)
            {
                return make;
            }

            var prefix = make.Split(' ', 2)[0];
            return prefix.Length > 0 && model.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                ? model
                : (make + " " + model).Trim();
        }
    }
}

/// <summary>
/// Reads camera maker, model and capture time from the EXIF block of a JPEG or from a bare TIFF header.
/// </summary>
public static class ExifReader
{
    private const ushort TagMake = 271;
    private const ushort TagModel = 272;
    private const ushort TagDateTime = 306;
    private const ushort TagExifIfd = 34665;
    private const ushort TagDateTimeOriginal = 36867;

    /// <summary>Walks the JPEG marker segments up to the image data, looking for an APP1 EXIF block.</summary>
    public static ExifInfo? Read(ReadOnlySpan<byte> jpeg)
    {
        // A JPEG must open with the SOI marker FF D8; anything else yields null.
        if (jpeg.Length < 4 || jpeg[0] != 0xFF || jpeg[1] != 0xD8)
        {
            return null;
        }

        int at = 2;
        while (at + 4 <= jpeg.Length && jpeg[at] == 0xFF)
        {
            byte marker = jpeg[at + 1];
            // EOI (D9) or start of scan (DA) ends the header segments, so no EXIF block can
            // follow.
            if (marker is 0xD9 or 0xDA)
            {
                break;
            }

            // The big-endian length counts its own two bytes but not the marker, so the payload is
            // length - 2 bytes from at + 4, and the next marker sits 2 + length bytes further on.
            ushort length = BinaryPrimitives.ReadUInt16BigEndian(jpeg[(at + 2)..]);
            // A length below 2 or one running past the buffer marks a cut-off or corrupt segment,
            // so scanning stops instead of reading out of range.
            if (length < 2 || at + 2 + length > jpeg.Length)
            {
                break;
            }

            var segment = jpeg.Slice(at + 4, length - 2);
            if (marker == 0xE1 && segment.StartsWith("Exif\0\0"u8))
            {
                return ReadTiff(segment[6..]);
            }

            at += 2 + length;
        }

        return null;
    }

    public static ExifInfo? ReadTiff(ReadOnlySpan<byte> tiff)
    {
        try
        {
            if (tiff.Length < 8)
            {
                return null;
            }

            // TIFF data begins with "II" for little-endian or "MM" for big-endian; U16 and U32
            // read according to this flag.
            bool little = tiff[0] == 'I' && tiff[1] == 'I';
            if (!little && (tiff[0] != 'M' || tiff[1] != 'M'))
            {
                return null;
            }

            string make = "";
            string model = "";
            string dateTime = "";
            string original = "";
            uint exifIfd = 0;

            ushort U16(ReadOnlySpan<byte> s, int at)
                => little ? BinaryPrimitives.ReadUInt16LittleEndian(s[at..]) : BinaryPrimitives.ReadUInt16BigEndian(s[at..]);

            uint U32(ReadOnlySpan<byte> s, int at)
                => little ? BinaryPrimitives.ReadUInt32LittleEndian(s[at..]) : BinaryPrimitives.ReadUInt32BigEndian(s[at..]);

            // An IFD is a 16-bit entry count followed by 12-byte entries holding tag, type, count
            // and a four-byte value or offset. Offsets below 8 would point into the header itself
            // and are ignored.
            void ReadIfd(ReadOnlySpan<byte> s, uint offset, bool main)
            {
                if (offset < 8 || offset + 2 > s.Length)
                {
                    return;
                }

                ushort entries = U16(s, (int)offset);
                for (int i = 0; i < entries; i++)
                {
                    int entry = (int)offset + 2 + i * 12;
                    if (entry + 12 > s.Length)
                    {
                        return;
                    }

                    ushort tag = U16(s, entry);
                    ushort type = U16(s, entry + 2);
                    uint count = U32(s, entry + 4);

                    // The sub-IFD pointer is honoured only in the first IFD, so the sub-IFD cannot
                    // trigger further reads.
                    if (main && tag == TagExifIfd)
                    {
                        exifIfd = U32(s, entry + 8);
                        continue;
                    }

                    // Only type 2 (ASCII) entries of the four wanted tags are kept.
                    if (type != 2 || tag is not (TagMake or TagModel or TagDateTime or TagDateTimeOriginal))
                    {
                        continue;
                    }

                    // Strings of up to four bytes sit inside the entry itself, and longer ones at
                    // the offset stored there. For example, count 20 reads the offset at entry + 8
                    // and takes 20 bytes from it.
                    int valueAt = (int)(count <= 4 ? (uint)(entry + 8) : U32(s, entry + 8));
                    // Long arithmetic keeps a huge count from wrapping. Strings over 256 bytes or
                    // past the buffer are skipped rather than failing the whole read.
                    if (count > 256 || valueAt < 0 || valueAt + (long)count > s.Length)
                    {
                        continue;
                    }

                    string text = Encoding.ASCII.GetString(s.Slice(valueAt, (int)count)).TrimEnd('\0', ' ');
                    switch (tag)
                    {
                        case TagMake:
                            make = text;
                            break;
                        case TagModel:
                            model = text;
                            break;
                        case TagDateTime:
                            dateTime = text;
                            break;
                        default:
                            original = text;
                            break;
                    }
                }
            }

            // Bytes 4 to 7 give the first IFD's offset. The sub-IFD comes second because its
            // offset is known only once IFD 0 has been scanned.
            ReadIfd(tiff, U32(tiff, 4), true);
            if (exifIfd != 0)
            {
                ReadIfd(tiff, exifIfd, false);
            }

            // DateTimeOriginal wins over the plain DateTime whenever it parses.
            DateTime? taken = Parse(original) ?? Parse(dateTime);
            // Finding nothing useful yields null rather than an empty ExifInfo.
            return make.Length == 0 && model.Length == 0 && taken is null
                ? null
                : new ExifInfo(make, model, taken);
        }
        catch (ArgumentOutOfRangeException)
        {
            // Slicing past the end of a span throws this, so any read the checks above miss turns
            // into null.
            return null;
        }
    }

    /// <summary>
    /// Accepts only the exact EXIF layout; values that fail it, such as zero-filled fields, and
    /// years before 1990 give null.
    /// </summary>
    private static DateTime? Parse(string text)
        => DateTime.TryParseExact(text, "yyyy:MM:dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var value)
           && value.Year >= 1990
            ? value
            : null;
}
