namespace DALSARIO.Explorer.Core.Mail.Pst;

/// <summary>
/// The checksums of [MS-PST] 5.3/5.5: the CRC-32 of headers, pages and blocks (reflected
/// polynomial 0xEDB88320, start value 0, no final inversion) and the 16-bit signature of a
/// block's or page's file offset and id.
/// </summary>
internal static class PstCrc
{
    public static uint Compute(ReadOnlySpan<byte> data) => Cloning.Crc32.Update(0, data);

    public static ushort Signature(ulong ib, ulong bid)
    {
        ib ^= bid;
        return (ushort)((ushort)(ib >> 16) ^ (ushort)ib);
    }
}
