/*
 * Reads width and height from the header bytes of PNG, GIF, BMP or JPEG data, and returns null
 * when no format matches or the size fails Valid. The three fixed-layout formats are read at set
 * offsets. JPEG needs a walk over its marker segments until a start-of-frame segment appears.
 */
using System.Buffers.Binary;

namespace DALSARIO.Explorer.Core.Recovery.Carving;

/// <summary>
/// Picks the dimensions out of an image's own header, without decoding a single pixel. The header
/// has to parse, and the size has to be one an image can have.
/// </summary>
public static class ImageSize
{
    public static (int Width, int Height)? Read(ReadOnlySpan<byte> head)
    {
        if (head.Length >= 24 && head.StartsWith(PngSignature))
        {
            // The PNG IHDR chunk follows the signature, with big-endian width at byte 16 and
            // height at byte 20.
            return Valid(BinaryPrimitives.ReadInt32BigEndian(head[16..]),
                         BinaryPrimitives.ReadInt32BigEndian(head[20..]));
        }

        if (head.Length >= 10 && (head.StartsWith("GIF87a"u8) || head.StartsWith("GIF89a"u8)))
        {
            return Valid(BinaryPrimitives.ReadUInt16LittleEndian(head[6..]),
                         BinaryPrimitives.ReadUInt16LittleEndian(head[8..]));
        }
        // BMP stores a signed height that is negative for top-down images, hence the absolute
        // value.
        if (head.Length >= 26 && head[0] == 'B' && head[1] == 'M')
        {
            return Valid(BinaryPrimitives.ReadInt32LittleEndian(head[18..]),
                         Math.Abs(BinaryPrimitives.ReadInt32LittleEndian(head[22..])));
        }

        // JPEG: walk the marker segments to a start-of-frame.
        if (head.Length < 4 || head[0] != 0xFF || head[1] != 0xD8)
        {
            return null;
        }

        int at = 2;
        while (at + 9 <= head.Length && head[at] == 0xFF)
        {
            byte marker = head[at + 1];
            // Runs of FF fill bytes may precede a marker, and each is skipped one byte at a time.
            if (marker == 0xFF)
            {
                at++;
                continue;
            }

            ushort length = BinaryPrimitives.ReadUInt16BigEndian(head[(at + 2)..]);
            // C0 to CF are start-of-frame markers except C4, C8 and CC. The frame header holds its
            // length at +2, precision at +4, height at +5 and width at +7, which is why the loop
            // needs at + 9 bytes.
            if (marker is >= 0xC0 and <= 0xCF and not 0xC4 and not 0xC8 and not 0xCC)
            {
                return Valid(BinaryPrimitives.ReadUInt16BigEndian(head[(at + 7)..]),
                             BinaryPrimitives.ReadUInt16BigEndian(head[(at + 5)..]));
            }
            // Reaching the scan data without a frame header means no size can be found.
            if (marker == 0xDA || length < 2)
            {
                return null;
            }

            at += 2 + length;
        }

        return null;
    }

    private static readonly byte[] PngSignature = [0x89, (byte)'P', (byte)'N', (byte)'G'];

    /// <summary>
    /// Both sides must lie in 1 to 99,999, so zero or negative values from a damaged header give
    /// null.
    /// </summary>
    private static (int Width, int Height)? Valid(int width, int height)
        => width is > 0 and < 100_000 && height is > 0 and < 100_000 ? (width, height) : null;
}
