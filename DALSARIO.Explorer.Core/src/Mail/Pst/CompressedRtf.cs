/*
 * Unpacks a PST's compressed RTF body. A 16-byte header holds the unpacked size at offset 4 and
 * the packing marker at offset 8. A stored body is copied out. A packed body is expanded through a
 * 4096-byte ring window that starts out holding Prebuffer, with each flag byte governing up to
 * eight literals or back-references.
 */
using System.Buffers.Binary;
using System.Text;

namespace DALSARIO.Explorer.Core.Mail.Pst;

/// <summary>
/// [MS-OXRTFCP]: Ein PST bewahrt den Nachrichtentext nicht als Klartext auf, sondern als
/// LZFu-gepackten RTF-Strom. Das Füllmuster ist vom Protokoll vorgeschrieben, weil die
/// Packung mit seinem Anfang auf ein Wörterbuch aus bekannten RTF-Zeichenfolgen baut.
/// </summary>
public static class CompressedRtf
{
    internal const string Prebuffer =
        "{\\rtf1\\ansi\\mac\\deff0\\deftab720{\\fonttbl;}{\\f0\\fnil \\froman \\fswiss " +
        "\\fmodern \\fscript \\fdecor MS Sans SerifSymbolArialTimes New RomanCourier" +
        "{\\colortbl\\red0\\green0\\blue0\r\n\\par \\pard\\plain\\f0\\fs20\\b\\i\\u" +
        "\\tab\\tx";

    private const uint Compressed = 0x75465A4C; // "LZFu"
    private const uint Uncompressed = 0x414C454D; // "MELA"

    public static byte[] Decompress(byte[] data)
    {
        // Sixteen header bytes must be present before any body can follow.
        if (data.Length < 16) throw new InvalidDataException("RTF zu kurz.");
        var rawSize = (int)BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(4));
        var magic = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(8));
        if (magic == Uncompressed) return data.AsSpan(16, Math.Min(rawSize, data.Length - 16)).ToArray();
        if (magic != Compressed) throw new InvalidDataException("Unbekannte RTF-Packung.");

        var window = new byte[4096];
        var prebuffer = Encoding.ASCII.GetBytes(Prebuffer);
        prebuffer.CopyTo(window, 0);
        // Writing continues right after the preloaded text, so early references can copy its
        // strings.
        var write = prebuffer.Length;
        var output = new List<byte>(rawSize);
        var i = 16;
        while (i < data.Length && output.Count < rawSize)
        {
            var flags = data[i++];
            for (var bit = 0; bit < 8 && i < data.Length; bit++)
            {
                // Bits are tested lowest first; a clear bit means one literal byte, added to both
                // the output and the window.
                if ((flags & (1 << bit)) == 0)
                {
                    var literal = data[i++];
                    output.Add(literal);
                    window[write] = literal;
                    write = (write + 1) & 4095;
                    continue;
                }
                if (i + 1 >= data.Length) return output.ToArray();
                var reference = (data[i] << 8) | data[i + 1];
                i += 2;
                // The big-endian pair holds a 12-bit window offset and a 4-bit length minus two:
                // 0x12 0x34 copies 6 bytes from offset 0x123.
                var offset = reference >> 4;
                var length = (reference & 0xF) + 2;
                if (offset == write) return output.ToArray(); // [MS-OXRTFCP] 2.1.3.6
                // Bytes are copied one at a time and written back at once, so a reference
                // overlapping the write position repeats bytes it just produced.
                for (var n = 0; n < length; n++)
                {
                    var b = window[(offset + n) & 4095];
                    output.Add(b);
                    window[write] = b;
                    write = (write + 1) & 4095;
                }
            }
        }
        return output.ToArray();
    }
}
