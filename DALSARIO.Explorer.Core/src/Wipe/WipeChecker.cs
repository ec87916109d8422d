using DALSARIO.Explorer.Core.Hex;

namespace DALSARIO.Explorer.Core.Wipe;

/// <summary>Ergebnis einer Leseprobe: wie viele Blöcke welcher Art gefunden wurden.</summary>
/// <param name="Share">Gelesener Anteil der Platte (0,01 bis 1).</param>
/// <param name="Blocks">Gelesene Blöcke insgesamt.</param>
/// <param name="Error">Meldung des ersten Lesefehlers, sonst null.</param>
/// <param name="DataOffsets">Wo Blöcke mit Daten oder Zufallsinhalt stehen.</param>
/// <param name="BytesRead">Tatsächlich gelesene Bytes.</param>
public sealed record WipeCheckResult(
    double Share,
    int Blocks,
    int ZeroBlocks,
    int PatternBlocks,
    int RandomBlocks,
    int DataBlocks,
    int UnreadableBlocks,
    string? Error,
    IReadOnlyList<long> DataOffsets,
    long BytesRead,
    WipeCheckVerdict Verdict)
{
    /// <summary>Nur Nullen, oder fast nur Nullen, gelten als gelöscht.</summary>
    public bool LooksWiped => Verdict is WipeCheckVerdict.Zeros or WipeCheckVerdict.MostlyZeros;
}

/// <summary>
/// Prüft eine anderswo gelöschte Platte durch Stichproben: Blöcke von etwa 1 MiB, verteilt über
/// den gewählten Anteil der Platte, werden gelesen und nach ihrem Inhalt eingeordnet.
/// </summary>
public static class WipeChecker
{
    /// <summary>1 MiB, auf ganze Sektoren gerundet.</summary>
    public const int BlockSize = 1024 * 1024;

    private enum Kind { Zeros, Pattern, Random, Data, Unreadable }

    public static Task<WipeCheckResult> CheckAsync(IByteSource source, double share,
        IProgress<WipeCheckProgress>? progress, CancellationToken ct) =>
        Task.Factory.StartNew(() => Check(source, share, progress, ct),
            ct, TaskCreationOptions.LongRunning, TaskScheduler.Default);

    /// <exception cref="OperationCanceledException">The check was cancelled.</exception>
    public static WipeCheckResult Check(IByteSource source, double share,
        IProgress<WipeCheckProgress>? progress, CancellationToken ct)
    {
        int sector = Math.Max(1, source.SectorSize);
        int blockSize = Math.Max(sector, BlockSize / sector * sector);
        var offsets = Offsets(source.Length, share, blockSize, sector);

        var counts = new int[5];
        var dataOffsets = new List<long>();
        string? error = null;
        long bytesRead = 0;
        var buffer = new byte[blockSize];
        for (int i = 0; i < offsets.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            long offset = offsets[i];
            var span = buffer.AsSpan(0, (int)Math.Min(blockSize, source.Length - offset));
            Kind kind;
            try
            {
                int read = source.Read(offset, span);
                bytesRead += read;
                kind = read < span.Length ? Kind.Unreadable : Classify(span);
            }
            catch (IOException ex)
            {
                error ??= ex.Message;
                kind = Kind.Unreadable;
            }

            counts[(int)kind]++;
            if (kind is Kind.Data or Kind.Random)
                dataOffsets.Add(offset);
            progress?.Report(new WipeCheckProgress(i + 1, offsets.Count, bytesRead));
        }

        int zeros = counts[(int)Kind.Zeros], pattern = counts[(int)Kind.Pattern], random = counts[(int)Kind.Random],
            data = counts[(int)Kind.Data], unreadable = counts[(int)Kind.Unreadable];
        return new WipeCheckResult(share, offsets.Count, zeros, pattern, random, data, unreadable, error,
            dataOffsets, bytesRead, Verdict(offsets.Count, zeros, pattern, random, data, unreadable));
    }

    /// <summary>
    /// Block starts: 1 % reads one half of its blocks from the start and the other half from the
    /// middle of the disk; larger shares spread the blocks evenly, 100 % reads every block.
    /// </summary>
    private static List<long> Offsets(long length, double share, int blockSize, int sector)
    {
        long all = (length + blockSize - 1) / blockSize;
        long count = Math.Clamp((long)Math.Ceiling(all * share), Math.Min(1, all), all);
        var offsets = new List<long>((int)count);
        if (share < 0.10)
        {
            long first = (count + 1) / 2;
            long middle = length / 2 / sector * sector;
            for (long i = 0; i < first; i++) offsets.Add(i * blockSize);
            for (long i = 0; i < count - first && middle + i * blockSize < length; i++)
                offsets.Add(Math.Max(first * blockSize, middle + i * blockSize));
            return offsets.Distinct().ToList();
        }

        for (long i = 0; i < count; i++)
            offsets.Add(all * i / count * blockSize);
        return offsets;
    }

    private static Kind Classify(ReadOnlySpan<byte> block)
    {
        if (!block.ContainsAnyExcept((byte)0))
            return Kind.Zeros;

        // A block made of one unit of up to 4 KiB repeated throughout is a fill pattern.
        for (int unit = 1; unit <= 4096 && unit < block.Length; unit *= 2)
            if (block[unit..].SequenceEqual(block[..^unit]))
                return Kind.Pattern;

        // Random-looking content (a random overwrite, encrypted or compressed data) uses all byte
        // values nearly evenly: close to 8 bits of entropy per byte.
        Span<int> histogram = stackalloc int[256];
        foreach (var b in block) histogram[b]++;
        double entropy = 0;
        foreach (var n in histogram)
        {
            if (n == 0) continue;
            double p = (double)n / block.Length;
            entropy -= p * Math.Log2(p);
        }
        return entropy > 7.9 ? Kind.Random : Kind.Data;
    }

    /// <summary>
    /// Zeros: at most one block in a thousand holds anything (a later mark or partition table);
    /// MostlyZeros: nine in ten blocks are zeros; Unreadable: most blocks could not be read;
    /// otherwise the most frequent of data, random and pattern.
    /// </summary>
    private static WipeCheckVerdict Verdict(int blocks, int zeros, int pattern, int random, int data, int unreadable)
    {
        int readable = blocks - unreadable;
        if (readable == 0 || unreadable * 2 > blocks) return WipeCheckVerdict.Unreadable;
        if ((readable - zeros) * 1000L <= readable) return WipeCheckVerdict.Zeros;
        if (zeros * 10L >= readable * 9L) return WipeCheckVerdict.MostlyZeros;
        if (data >= random && data >= pattern) return WipeCheckVerdict.Data;
        return random >= pattern ? WipeCheckVerdict.Random : WipeCheckVerdict.Pattern;
    }
}
