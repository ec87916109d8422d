using System.Buffers.Binary;
using DALSARIO.Explorer.Core.Hex;

namespace DALSARIO.Explorer.Core.Cloning;

/// <summary>
/// Räumt die GPT in einem vergrößerten Abbild auf: Sicherungskopf und Sicherungseinträge
/// kommen ans Ende des Mediums, Primärkopf und Schutz-MBR werden nachgeführt.
/// </summary>
public static class GptLayout
{
    /// <summary>
    /// The header starts with these eight bytes.
    /// </summary>
    private static readonly byte[] Signature = "EFI PART"u8.ToArray();

    /// <summary>
    /// Schiebt Sicherungskopf und Sicherungseinträge ans Ende des Mediums.
    /// Gibt es keine gültige GPT oder liegt der Sicherungskopf schon dort, bleibt alles
    /// unberührt und der Aufruf meldet nur, dass nichts zu tun war.
    /// </summary>
    public static bool MoveBackupToEnd(IByteSource disk)
    {
        var sector = disk.SectorSize;
        // Index of the last whole sector; a partial sector at the end is dropped.
        var last = disk.Length / sector - 1;

        // The primary header sits in LBA 1, one sector in.
        var header = Read(disk, sector, sector);
        if (!IsValidHeader(header)) return false;

        // Offset 12 holds the header size; it limits what Seal checksums.
        int headerSize = (int)BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(12));
        // Offset 32 holds the backup header's LBA.
        long backupLba = (long)BinaryPrimitives.ReadUInt64LittleEndian(header.AsSpan(32));
        long entriesStart = (long)BinaryPrimitives.ReadUInt64LittleEndian(header.AsSpan(72));
        uint count = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(80));
        uint entrySize = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(84));

        // The backup is already in the last sector.
        if (backupLba == last) return false;     // schon dort
        if (backupLba > last)
            throw new InvalidOperationException("Das Ziel ist kleiner als die Partitionstabelle verlangt.");

        // Nur die wirklichen Einträge gehören in den Prüfwert.
        var tableLength = (ulong)count * entrySize;
        // Rounded up to whole sectors: 128 entries of 128 bytes at 512 bytes per sector give 32
        // sectors.
        var tableSectorCount = (tableLength + (ulong)sector - 1) / (ulong)sector;
        // The table must lie inside the medium and fit in one array, which also keeps the int
        // casts below in range.
        if (entriesStart < 0 || entriesStart > last
            || tableSectorCount > (ulong)(last + 1 - entriesStart)
            || tableSectorCount * (ulong)sector > (ulong)Array.MaxLength)
            throw new InvalidOperationException(
                "Die Partitionseinträge der GPT liegen außerhalb des Mediums.");
        var tableBytes = (int)tableLength;
        var tableSectors = (int)tableSectorCount;
        // Whole sectors are read so the padding after the last entry moves along with the entries.
        var table = Read(disk, entriesStart * sector, tableSectors * sector);
        // Offset 88 holds the entries checksum, taken over the entries only, without padding.
        if (Crc32.Compute(table.AsSpan(0, tableBytes)) !=
            BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(88)))
            throw new InvalidOperationException(
                "Die Partitionseinträge der GPT sind beschädigt (Prüfsumme).");

        // The backup entries end just before the backup header: with last 1,000,000 and 32 sectors
        // they start at 999,968.
        var newEntries = last - tableSectors;

        // Der Primärkopf nennt die neue Lage des Sicherungskopfs und das neue Ende
        // der nutzbaren Fläche.
        BinaryPrimitives.WriteUInt64LittleEndian(header.AsSpan(32), (ulong)last);
        // Offset 48 is the last usable LBA, one before the backup entries.
        BinaryPrimitives.WriteUInt64LittleEndian(header.AsSpan(48), (ulong)(newEntries - 1));
        Seal(header, headerSize);

        // Offset 24 names the header's own LBA and offset 32 the other copy's, so the backup swaps
        // them.
        var backup = (byte[])header.Clone();
        BinaryPrimitives.WriteUInt64LittleEndian(backup.AsSpan(24), (ulong)last);
        BinaryPrimitives.WriteUInt64LittleEndian(backup.AsSpan(32), 1);
        BinaryPrimitives.WriteUInt64LittleEndian(backup.AsSpan(72), (ulong)newEntries);
        Seal(backup, headerSize);

        // Erst der Inhalt, dann die zwei Köpfe, die auf ihn zeigen.
        disk.Write(newEntries * sector, table);
        disk.Write(last * sector, backup);
        disk.Write(sector, header);

        // Der alte Sicherungskopf wird gelöscht, damit er nicht als drittes Exemplar stehen bleibt.
        if (backupLba < newEntries) disk.Write(backupLba * sector, new byte[sector]);

        // Die Schutztabelle des MBR nennt weiter das alte Ende.
        var mbr = Read(disk, 0, sector);
        // Offset 450 is the type byte of the first MBR entry.
        if (mbr[510] == 0x55 && mbr[511] == 0xAA && mbr[450] == 0xEE)   // Signatur 55AA + Typ EE
        {
            // Offset 458 is that entry's sector count; it is capped at 0xFFFFFFFF when the disk
            // has more sectors than 32 bits hold.
            BinaryPrimitives.WriteUInt32LittleEndian(
                mbr.AsSpan(458), (uint)Math.Min(last, uint.MaxValue));
            disk.Write(0, mbr);
        }

        // Everything reaches storage before success is reported.
        disk.Flush();
        return true;
    }

    /// <summary>
    /// Ob Signatur, Kopfgröße und Prüfwert des Kopfes stimmen.
    /// </summary>
    internal static bool IsValidHeader(byte[] header)
    {
        if (!header.AsSpan(0, 8).SequenceEqual(Signature)) return false;

        var size = (int)BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(12));
        // A header needs at least 92 bytes of fields and must fit in the sector that was read.
        if (size < 92 || size > header.Length) return false;

        // The checksum is taken with its own field set to zero, so a zeroed copy is used.
        var copy = header.AsSpan(0, size).ToArray();
        BinaryPrimitives.WriteUInt32LittleEndian(copy.AsSpan(16), 0);
        return Crc32.Compute(copy) == BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(16));
    }

    internal static void Seal(byte[] header, int size)
    {
        // The field is zeroed first because it lies inside the range it covers.
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(16), 0);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(16), Crc32.Compute(header.AsSpan(0, size)));
    }

    private static byte[] Read(IByteSource disk, long offset, int length)
    {
        var data = new byte[length];
        var got = 0;
        while (got < length)
        {
            // A read may return fewer bytes; zero or less means the end came too early.
            var read = disk.Read(offset + got, data.AsSpan(got));
            if (read <= 0) throw new IOException("Partitionstabelle nicht lesbar.");
            got += read;
        }
        return data;
    }
}
