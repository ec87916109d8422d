namespace DALSARIO.Explorer.Core.Recovery.Ntfs;

/// <summary>
///   One extent taken from an <c>$MFT</c> data run list. A sparse extent has no LCN.
/// </summary>
public sealed record DataRun(long? Lcn, long ClusterCount);

/// <summary>
///   Run list decoding for non‑resident <c>$MFT::$DATA</c>. An empty result means the run list is
///   malformed.
/// </summary>
public static class DataRuns
{
    public static IReadOnlyList<DataRun> Decode(ReadOnlySpan<byte> runlist)
    {
        var runs = new List<DataRun>();
        long lcn = 0;
        var i = 0;

        // A zero header byte ends the run list.
        while (i < runlist.Length && runlist[i] != 0)
        {
            var header = runlist[i++];
            // The low nibble gives the byte size of the length field and the high nibble gives the
            // byte size of the offset field.
            var lengthSize = header & 0x0F;
            var offsetSize = header >> 4;
            if (lengthSize is > 8 or 0 || offsetSize > 8 || i + lengthSize + offsetSize > runlist.Length)
                return [];

            long length = 0;
            for (var b = 0; b < lengthSize; b++)
                length |= (long)runlist[i + b] << (8 * b);
            i += lengthSize;
            if (length <= 0)
                return [];

            // A run with no offset field is sparse and leaves the running LCN unchanged.
            if (offsetSize == 0)
            {
                runs.Add(new DataRun(null, length));
                continue;
            }

            long relative = 0;
            for (var b = 0; b < offsetSize; b++)
                relative |= (long)runlist[i + b] << (8 * b);
            // This sign-extends the offset. For example, the single byte 0xF0 becomes 240 - 256 =
            // -16.
            if ((runlist[i + offsetSize - 1] & 0x80) != 0 && offsetSize < 8)
                relative -= 1L << (8 * offsetSize);
            i += offsetSize;

            // Each offset is relative to the LCN of the previous non-sparse run.
            lcn += relative;
            if (lcn < 0)
                return [];
            runs.Add(new DataRun(lcn, length));
        }

        return runs;
    }
}
