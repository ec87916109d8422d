/*
 * Decodes one raw Master File Table record into its flags, preferred file name, parent record
 * number, modified time and unnamed data stream. TryParse checks the signature, then restores the
 * sector ends of a copy through ApplyFixups before reading any field. It then walks the attributes
 * from the header offset until the end marker. A bad signature or failed fixup gives null, while a
 * malformed attribute only ends the walk early and keeps what was already found.
 */
using System.Buffers.Binary;
using System.Text;

namespace DALSARIO.Explorer.Core.Recovery.Ntfs;

public sealed record MftRecord(
    long Number,
    bool InUse,
    bool IsDirectory,
    string? Name,
    long ParentNumber,
    DateTimeOffset? ModifiedAt,
    MftData? Data)
{
    private const ushort FlagInUse = 0x0001;
    private const ushort FlagDirectory = 0x0002;

    private const uint TypeStandardInformation = 0x10;
    private const uint TypeFileName = 0x30;
    private const uint TypeData = 0x80;
    private const uint TypeEnd = 0xFFFFFFFF;

    public static MftRecord? TryParse(ReadOnlySpan<byte> raw, long number)
    {
        if (raw.Length < 256 || !raw[..4].SequenceEqual("FILE"u8)) return null;
        // Copied because ApplyFixups rewrites bytes in place, so the caller's buffer stays
        // unchanged.
        var record = raw.ToArray();
        if (!ApplyFixups(record)) return null;

        var flags = BinaryPrimitives.ReadUInt16LittleEndian(record.AsSpan(22));
        int offset = BinaryPrimitives.ReadUInt16LittleEndian(record.AsSpan(20));

        string? name = null;
        int nameRank = -1;   // Win32 > POSIX > DOS
        long parent = -1;
        DateTimeOffset? modified = null;
        MftData? data = null;

        while (offset + 16 <= record.Length)
        {
            var type = BinaryPrimitives.ReadUInt32LittleEndian(record.AsSpan(offset));
            if (type == TypeEnd) break;
            var length = BinaryPrimitives.ReadInt32LittleEndian(record.AsSpan(offset + 4));
            // A length under 16 could stall or misalign the walk, and one past the record end
            // would read out of range, so either one stops parsing.
            if (length < 16 || offset + length > record.Length) break;
            var attribute = record.AsSpan(offset, length);
            var nonResident = attribute[8] != 0;
            var attributeNameLength = attribute[9];
            if (!nonResident &&
                attribute.Length >= 24 &&
                (type == TypeStandardInformation || type == TypeFileName || type == TypeData))
            {
                var valueLength = BinaryPrimitives.ReadInt32LittleEndian(attribute[16..]);
                var valueOffset = BinaryPrimitives.ReadUInt16LittleEndian(attribute[20..]);
                // A value that overruns its attribute is skipped, but the walk continues with the
                // next attribute.
                if (valueLength < 0 || valueOffset + valueLength > attribute.Length) { offset += length; continue; }
                var value = attribute.Slice(valueOffset, valueLength);
                switch (type)
                {
                    case TypeStandardInformation when value.Length >= 16:
                        modified = FileTime(value[8..]);
                        break;
                    case TypeFileName when value.Length >= 66:
                        var parentReference = BinaryPrimitives.ReadInt64LittleEndian(value);
                        var nameLength = value[64];
                        var nameSpace = value[65];
                        // A later name replaces the kept one only at a strictly higher rank: a DOS
                        // name (rank 1) followed by a Win32 name (rank 3) yields the Win32 name,
                        // and equal ranks keep the first.
                        var rank = nameSpace switch { 1 or 3 => 3, 0 => 2, _ => 1 };
                        if (rank > nameRank && 66 + (nameLength * 2) <= value.Length)
                        {
                            nameRank = rank;
                            name = Encoding.Unicode.GetString(value.Slice(66, nameLength * 2));
                            // The low 48 bits are the parent's record number, and the upper 16
                            // bits, its sequence number, are dropped.
                            parent = parentReference & 0xFFFFFFFFFFFFL;
                        }
                        break;
                    case TypeData when attributeNameLength == 0:
                        // Resident content is kept whole with no runs, and its size is the value
                        // length.
                        data = new MftData(value.ToArray(), [], value.Length);
                        break;
                }
            }
            else if (nonResident && type == TypeData && attributeNameLength == 0 && attribute.Length >= 64 &&
                     BinaryPrimitives.ReadInt64LittleEndian(attribute[16..]) == 0)
            {
                // The first non-resident segment of $DATA carries the full size and the runs.
                var runsOffset = BinaryPrimitives.ReadUInt16LittleEndian(attribute[32..]);
                var dataSize = BinaryPrimitives.ReadInt64LittleEndian(attribute[48..]);
                var attributeFlags = BinaryPrimitives.ReadUInt16LittleEndian(attribute[12..]);
                var compressedOrEncrypted = (attributeFlags & 0x0001) != 0 || (attributeFlags & 0x4000) != 0;
                // A runs offset at or past the attribute end yields an empty run list instead of
                // reading outside it.
                var runs = runsOffset < attribute.Length ? DataRuns.Decode(attribute[runsOffset..]) : [];
                data = new MftData(null, runs, dataSize, compressedOrEncrypted);
            }
            offset += length;
        }

        return new MftRecord(
            number,
            (flags & FlagInUse) != 0,
            (flags & FlagDirectory) != 0,
            name,
            parent,
            modified,
            data);
    }

    /// <summary>
    /// Undoes the update sequence array protection: every sector of a fixed-up record must
    /// end with the USN; the original bytes live in the array.
    /// </summary>
    internal static bool ApplyFixups(byte[] record)
    {
        var arrayOffset = BinaryPrimitives.ReadUInt16LittleEndian(record.AsSpan(4));
        var arrayCount = BinaryPrimitives.ReadUInt16LittleEndian(record.AsSpan(6));
        // The array holds the USN plus one saved pair per sector, so fewer than two entries, or an
        // array running past the record, is rejected.
        if (arrayCount < 2 || arrayOffset + arrayCount * 2 > record.Length) return false;
        var usn = record.AsSpan(arrayOffset, 2).ToArray();
        for (var i = 1; i < arrayCount; i++)
        {
            // For a 1024-byte record with count 3, bytes 510–511 and 1022–1023 must equal the USN
            // and are replaced by the pairs at arrayOffset+2 and arrayOffset+4.
            var end = i * 512 - 2;
            if (end + 2 > record.Length) break;
            if (!record.AsSpan(end, 2).SequenceEqual(usn)) return false;
            record[end] = record[arrayOffset + i * 2];
            record[end + 1] = record[arrayOffset + i * 2 + 1];
        }
        return true;
    }

    private static DateTimeOffset? FileTime(ReadOnlySpan<byte> value)
    {
        var fileTime = BinaryPrimitives.ReadInt64LittleEndian(value);
        // Zero, negative, or beyond-DateTime.MaxValue counts give null instead of letting
        // FromFileTime throw, and valid counts convert to local time.
        return fileTime <= 0 || fileTime > DateTime.MaxValue.ToFileTimeUtc() ? null : DateTimeOffset.FromFileTime(fileTime);
    }
}
