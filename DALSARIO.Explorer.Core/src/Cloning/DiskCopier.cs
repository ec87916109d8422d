/*
 * Copies, or compares, a list of byte ranges from a source, in two parts that run at the same
 * time. A background reader task fills pooled buffers block by block and pushes them into a
 * bounded channel. The consuming loop writes each block to the target, feeds the optional hashes,
 * or checks the block against a second source. The reader rents the buffers, and the consumer
 * returns them, or the finally block drains any that are left. A linked cancellation source lets
 * the consumer stop the reader once it finds a mismatch, and the result joins adjacent bad ranges.
 */
using System.Buffers;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Threading.Channels;
using DALSARIO.Explorer.Core.Hex;

namespace DALSARIO.Explorer.Core.Cloning;

/// <summary>
/// Überträgt Datenbereiche einer Quelle auf ein Ziel. Lesen und Schreiben
/// laufen parallel über einen kleinen begrenzten Kanal.
/// </summary>
public static class DiskCopier
{
    /// <summary>
    /// With a capacity of four, the reader waits in WriteAsync whenever the consumer falls behind,
    /// which caps how many rented buffers are held at once.
    /// </summary>
    private const int QueueDepth = 4;

    /// <summary>Kopiert Datenbereiche von der Quelle auf das Ziel.</summary>
    public static Task<CopyResult> CopyAsync(
        IByteSource source, IByteSource? target, IReadOnlyList<ByteRange> ranges,
        CopyOptions options, IProgress<CopyProgress>? progress, CancellationToken ct)
        => Task.Run(() => Run(source, target, null, ranges, options, progress, ct), CancellationToken.None);

    /// <summary>Vergleicht Datenbereiche mit der Abbildung.</summary>
    public static Task<CopyResult> CompareAsync(
        IByteSource source, IByteSource copy, IReadOnlyList<ByteRange> ranges,
        CopyOptions options, IProgress<CopyProgress>? progress, CancellationToken ct)
        => Task.Run(() => Run(source, null, copy, ranges, options, progress, ct), CancellationToken.None);

    /// <summary>
    /// The public wrappers set at most one of target and compare. When CopyAsync gets a null
    /// target, the run only reads and hashes.
    /// </summary>
    private static async Task<CopyResult> Run(
        IByteSource source, IByteSource? target, IByteSource? compare,
        IReadOnlyList<ByteRange> ranges, CopyOptions options,
        IProgress<CopyProgress>? progress, CancellationToken ct)
    {
        var sector = Math.Max(1, source.SectorSize);
        // Rounds the block size down to a whole number of sectors, but never below one sector. For
        // example, 1000 with 512-byte sectors gives 512, and 100 also gives 512.
        var blockSize = Math.Max(sector, options.BlockSize / sector * sector);
        var total = ranges.Sum(r => r.Length);
        var bad = new List<BadRange>();
        var watch = Stopwatch.StartNew();
        using var md5 = options.Hash ? IncrementalHash.CreateHash(HashAlgorithmName.MD5) : null;
        using var sha1 = options.Hash ? IncrementalHash.CreateHash(HashAlgorithmName.SHA1) : null;
        using var sha256 = options.Hash ? IncrementalHash.CreateHash(HashAlgorithmName.SHA256) : null;
        var channel = Channel.CreateBounded<Block>(new BoundedChannelOptions(QueueDepth)
        {
            SingleReader = true,
            SingleWriter = true
        });
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);

        var reader = Task.Run(async () =>
        {
            try
            {
                foreach (var range in ranges)
                {
                    var offset = range.Offset;
                    while (offset < range.End)
                    {
                        if (stop.IsCancellationRequested) break;
                        // The last block of a range can be shorter than blockSize. The cast is
                        // within range because the value never exceeds blockSize, which is an int.
                        var length = (int)Math.Min(blockSize, range.End - offset);
                        var buffer = ArrayPool<byte>.Shared.Rent(length);
                        var blockBad = ReadBlock(source, offset, buffer.AsSpan(0, length), sector, options.Retries);
                        // If the consumer cancels stop, this write throws. The catch below then
                        // completes the channel with that exception.
                        await channel.Writer.WriteAsync(new Block(offset, buffer, length, blockBad), stop.Token);
                        // Moving ahead by blockSize is exact for every block except the last, and
                        // after the last block the loop ends anyway.
                        offset += blockSize;
                    }
                }
                channel.Writer.Complete();
            }
            catch (Exception ex)
            {
                channel.Writer.Complete(ex);
            }
        }, CancellationToken.None);

        long done = 0;
        long? difference = null;
        var lastReport = TimeSpan.Zero;
        var compareBuffer = compare is null ? null : new byte[blockSize];
        try
        {
            // The read side takes no token, so it runs until the reader completes the channel.
            // Cancellation therefore arrives through the channel's completion.
            await foreach (var block in channel.Reader.ReadAllAsync(CancellationToken.None))
            {
                try
                {
                    var data = block.Buffer.AsSpan(0, block.Length);
                    bad.AddRange(block.Bad);
                    target?.Write(block.Offset, data);
                    md5?.AppendData(data);
                    sha1?.AppendData(data);
                    sha256?.AppendData(data);
                    if (compare is not null)
                    {
                        var other = compareBuffer!.AsSpan(0, block.Length);
                        ReadExactly(compare, block.Offset, other);
                        // Finds the first byte that differs. For a block at offset 8192 that
                        // differs at index 10, the difference is 8202.
                        var common = data.CommonPrefixLength(other);
                        if (common < block.Length)
                        {
                            difference = block.Offset + common;
                            // Cancelling releases a reader that is waiting in WriteAsync. The
                            // finally below still returns this block's buffer.
                            stop.Cancel();
                            break;
                        }
                    }
                    done += block.Length;
                }
                finally
                {
                    ArrayPool<byte>.Shared.Return(block.Buffer);
                }
                // Limits progress reports to about four per second.
                if (watch.Elapsed - lastReport > TimeSpan.FromMilliseconds(250))
                {
                    lastReport = watch.Elapsed;
                    progress?.Report(new CopyProgress(done, total, block.Offset + block.Length,
                        CountSectors(bad, sector), watch.Elapsed));
                }
            }
            // Surfaces any exception the reader hit after the channel was fully consumed.
            await reader;
        }
        catch (OperationCanceledException) { }
        catch (ChannelClosedException ex) when (ex.InnerException is OperationCanceledException) { }
        finally
        {
            stop.Cancel();
            while (channel.Reader.TryRead(out var left)) ArrayPool<byte>.Shared.Return(left.Buffer);
            // Waits for the reader before stop and the hashers are disposed, since the reader uses
            // stop.
            try { await reader; } catch (Exception ex) when (ex is OperationCanceledException or ChannelClosedException) { }
        }

        // A mismatch cancels only the linked source and not ct, so a stopped comparison is not
        // reported as cancelled.
        var cancelled = ct.IsCancellationRequested && difference is null;
        if (!cancelled && difference is null) target?.Flush();
        watch.Stop();
        progress?.Report(new CopyProgress(done, total, ranges.Count > 0 ? ranges[^1].End : 0,
            CountSectors(bad, sector), watch.Elapsed));
        CopyHashes? hashes = null;
        // Hashes are produced only when every block was processed and no mismatch was found.
        if (options.Hash && !cancelled && difference is null)
            hashes = new CopyHashes(
                Convert.ToHexString(md5!.GetHashAndReset()),
                Convert.ToHexString(sha1!.GetHashAndReset()),
                Convert.ToHexString(sha256!.GetHashAndReset()));
        return new CopyResult(done, Merge(bad), cancelled, watch.Elapsed, hashes, difference);
    }

    /// <summary>Liest einen Block; bei einer E/A-Störung wird zusätzlich sektorweise nachgefasst.</summary>
    private static List<BadRange> ReadBlock(
        IByteSource source, long offset, Span<byte> buffer, int sector, int retries)
    {
        // Makes Retries + 1 attempts to read the whole block, for example three attempts with the
        // default of 2.
        for (var attempt = 0; attempt <= retries; attempt++)
        {
            try
            {
                ReadExactly(source, offset, buffer);
                return new List<BadRange>();
            }
            catch (IOException)
            {
                if (attempt == retries) break;
            }
        }
        var bad = new List<BadRange>();
        // Falls back to reading sector by sector. Each unreadable sector is zeroed and recorded,
        // so a 4 MiB block with one bad 512-byte sector loses only those 512 bytes.
        for (var pos = 0; pos < buffer.Length; pos += sector)
        {
            var piece = buffer.Slice(pos, Math.Min(sector, buffer.Length - pos));
            try
            {
                ReadExactly(source, offset + pos, piece);
            }
            catch (IOException)
            {
                piece.Clear();
                bad.Add(new BadRange(offset + pos, piece.Length));
            }
        }
        return bad;
    }

    /// <summary>
    /// Loops because a single Read may return fewer bytes than asked for. A result of zero or less
    /// throws an IOException, which ReadBlock counts as a read error.
    /// </summary>
    private static void ReadExactly(IByteSource source, long offset, Span<byte> buffer)
    {
        var position = 0;
        while (position < buffer.Length)
        {
            var read = source.Read(offset + position, buffer[position..]);
            if (read <= 0) throw new IOException($"Unerwartetes Ende bei Position {offset + position}.");
            position += read;
        }
    }

    /// <summary>
    /// Rounds each bad range up to whole sectors, so 700 bytes with 512-byte sectors counts as 2.
    /// The total is capped at int.MaxValue.
    /// </summary>
    private static int CountSectors(List<BadRange> bad, int sector) =>
        (int)Math.Min(int.MaxValue, bad.Sum(b => (b.Length + sector - 1) / sector));

    /// <summary>
    /// Sorts the ranges by offset and joins only ranges that touch exactly, so (0,512) and
    /// (512,512) become (0,1024). Overlapping ranges are kept apart.
    /// </summary>
    private static List<BadRange> Merge(List<BadRange> bad)
    {
        var result = new List<BadRange>();
        foreach (var range in bad.OrderBy(b => b.Offset))
        {
            if (result.Count > 0 && result[^1].Offset + result[^1].Length == range.Offset)
                result[^1] = result[^1] with { Length = result[^1].Length + range.Length };
            else
                result.Add(range);
        }
        return result;
    }

    /// <summary>
    /// The rented array can be longer than Length. Only the first Length bytes are data.
    /// </summary>
    private sealed record Block(long Offset, byte[] Buffer, int Length, List<BadRange> Bad);
}
