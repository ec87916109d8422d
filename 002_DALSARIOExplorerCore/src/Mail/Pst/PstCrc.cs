namespace DALSARIO.Explorer.Core.Mail.Pst;

/// <summary>
/// The checksums of [MS-PST] 5.3/5.5: the CRC-32 of headers, pages and blocks (reflected
/// polynomial 0xEDB88320, start value 0, no final inversion) and the 16-bit signature of a
/// block's or page's file offset and id.
/// </summary>
internal static class PstCrc
{
    private static readonly uint[] Table = Build();

    private static uint[] Build()
    {
        var table = new uint[256];
        for (uint i = 0; i < 256; i++)
        {
            var c = i;
            for (var k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
            table[i] = c;
        }
        return table;
    }

    public static uint Compute(ReadOnlySpan<byte> data)
    {
        uint crc = 0;
        foreach (var b in data) crc = Table[(crc ^ b) & 0xFF] ^ (crc >> 8);
        return crc;
    }

    public static ushort Signature(ulong ib, ulong bid)
    {
        ib ^= bid;
        return (ushort)((ushort)(ib >> 16) ^ (ushort)ib);
    }
}
