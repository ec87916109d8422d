/*
 * Reads volume geometry from the first sector, decoding two size bytes that may use a negative
 * power-of-two form, and returns null unless the signature and every derived size are in range.
 */
using System.Buffers.Binary;

namespace DALSARIO.Explorer.Core.Recovery.Ntfs;

/// <summary>
/// The NTFS boot sector: the sector size, the cluster size and where the Master File Table
/// begins. Everything else is derived from these numbers.
/// </summary>
public sealed record NtfsBootSector(
    int BytesPerSector,
    int SectorsPerCluster,
    long MftCluster,
    int BytesPerRecord,
    long TotalSectors)
{
    public int ClusterSize => BytesPerSector * SectorsPerCluster;

    public static NtfsBootSector? TryParse(ReadOnlySpan<byte> sector)
    {
        if (sector.Length < 512 || !sector[3..11].SequenceEqual("NTFS    "u8)) return null;

        var bytesPerSector = BinaryPrimitives.ReadUInt16LittleEndian(sector[11..]);
        var sectorsPerCluster = (int)sector[13];
        // Values above 128 are negative exponents: 0xF4 (244) gives 1 << 12 = 4096 sectors.
        if (sectorsPerCluster > 128) sectorsPerCluster = 1 << (256 - sectorsPerCluster);
        var totalSectors = BinaryPrimitives.ReadInt64LittleEndian(sector[40..]);
        var mftCluster = BinaryPrimitives.ReadInt64LittleEndian(sector[48..]);
        var clustersPerRecord = (sbyte)sector[64];
        // A negative byte means 2^-n bytes, so 0xF6 (-10) gives 1024.
        var bytesPerRecord = clustersPerRecord > 0
            ? clustersPerRecord * bytesPerSector * sectorsPerCluster
            : 1 << -clustersPerRecord;

        if (bytesPerSector is not (512 or 1024 or 2048 or 4096) || sectorsPerCluster <= 0
            || mftCluster <= 0 || bytesPerRecord is < 256 or > 65536) return null;
        return new NtfsBootSector(bytesPerSector, sectorsPerCluster, mftCluster, bytesPerRecord, totalSectors);
    }
}
