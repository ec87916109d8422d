using System.Buffers.Binary;
using DALSARIO.Explorer.Core.Recovery.Ntfs;

namespace DALSARIO.Explorer.Core.Recovery;

/// <summary>
///   What we found when looking at a boot‑sector candidate. Offsets and sizes are in bytes.
/// </summary>
public sealed record FoundBootSector(long Offset, FoundFileSystem FileSystem, long Size, int BytesPerSector);

/// <summary>
///   Where a resolved partition starts, how long it is and whether it was reached through a backup boot sector.
/// </summary>
public sealed record FoundPartition(
    long Start,
    long Length,
    FoundFileSystem FileSystem,
    bool FromBackup,
    bool CanOpen);

/// <summary>
///   Boot sector recognition for the file systems this tool understands (NTFS, exFAT, FAT32).
/// </summary>
public static class PartitionFinder
{
    /// <summary>
    ///   Identifies a file system from one 512‑byte sector at the given offset, returning <c>null</c>
    ///   when it is not a boot sector of anything we recognise.
    /// </summary>
    public static FoundBootSector? Detect(ReadOnlySpan<byte> sector, long offset)
    {
        // A boot sector must be at least 512 bytes and end with the 0x55 0xAA signature at bytes
        // 510 and 511; anything else is rejected before any field is read.
        if (sector.Length < 512 || sector[510] != 0x55 || sector[511] != 0xAA)
            return null;

        // One sector is added because the NTFS total sector count leaves out the sector holding
        // the backup boot sector.
        if (NtfsBootSector.TryParse(sector) is { } ntfs && ntfs.TotalSectors > 0)
            return new FoundBootSector(offset, FoundFileSystem.Ntfs, (ntfs.TotalSectors + 1) * ntfs.BytesPerSector,
                ntfs.BytesPerSector);

        if (sector[3..11].SequenceEqual("EXFAT   "u8))
        {
            // The byte at 108 is a power-of-two sector size between 512 and 4096 bytes. For
            // example, a shift of 9 with 1000 sectors gives 512000 bytes.
            var shift = sector[108];
            var sectors = BinaryPrimitives.ReadInt64LittleEndian(sector[72..]);
            return shift is >= 9 and <= 12 && sectors > 0
                ? new FoundBootSector(offset, FoundFileSystem.ExFat, sectors << shift, 1 << shift)
                : null;
        }

        if (sector[82..90].SequenceEqual("FAT32   "u8))
        {
            // The sector count is widened to long before multiplying, so a large 32-bit count
            // times 4096 cannot wrap.
            var bytesPerSector = BinaryPrimitives.ReadUInt16LittleEndian(sector[11..]);
            var sectors = BinaryPrimitives.ReadUInt32LittleEndian(sector[32..]);
            return bytesPerSector is 512 or 1024 or 2048 or 4096 && sectors != 0
                ? new FoundBootSector(offset, FoundFileSystem.Fat32, (long)sectors * bytesPerSector, bytesPerSector)
                : null;
        }

        return null;
    }

    /// <summary>
    ///   Turns a boot sector candidate into actual partition extents, also treating the candidate as a
    ///   backup boot sector when it does not fit as a primary one (NTFS keeps its backup in the last
    ///   sector, FAT32 six sectors in and exFAT twelve sectors in).
    /// </summary>
    public static FoundPartition? Resolve(Hex.IByteSource source, FoundBootSector found)
    {
        // The candidate may be the backup in the last sector. For example, with Size 1048576,
        // BytesPerSector 512 and the candidate at 2000000, the start is 951936.
        if (found.FileSystem == FoundFileSystem.Ntfs)
        {
            (long Offset, bool FromBackup)[] ntfsCandidates =
            [
                (found.Offset, false),
                (found.Offset - found.Size + found.BytesPerSector, true)
            ];

            foreach (var (offset, backup) in ntfsCandidates)
            {
                // One sector of overrun is allowed because the trailing backup sector may lie past
                // the end of the source; the length is clamped below.
                if (offset < 0 || offset + found.Size > source.Length + found.BytesPerSector)
                    continue;
                // The primary position is tried first, and only a slice that opens as an NTFS
                // volume is accepted.
                if (NtfsVolume.TryOpen(new Hex.SliceByteSource(source, offset, found.Size)) == null)
                    continue;
                return new FoundPartition(offset, Math.Min(found.Size, source.Length - offset),
                    FoundFileSystem.Ntfs, backup, true);
            }

            return null;
        }

        var backupDistance = found.FileSystem == FoundFileSystem.Fat32 ? 6 : 12;
        var inPlaceFits = found.Offset + found.Size <= source.Length;
        var backupOffset = found.Offset - backupDistance * found.BytesPerSector;

        // The in-place position wins whenever it fits.
        if (inPlaceFits)
            return new FoundPartition(found.Offset, found.Size, found.FileSystem, false, false);

        return backupOffset >= 0 && backupOffset + found.Size <= source.Length
            ? new FoundPartition(backupOffset, found.Size, found.FileSystem, true, false)
            : null;
    }
}
