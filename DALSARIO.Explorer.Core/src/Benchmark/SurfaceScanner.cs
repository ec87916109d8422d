using System.Diagnostics;
using DALSARIO.Explorer.Core.Cloning;
using DALSARIO.Explorer.Core.Hex;

namespace DALSARIO.Explorer.Core.Benchmark;

/// <summary>Read speed surface scan: read the device end to end and classify each read's duration.</summary>
public static class SurfaceScanner
{
    /// <summary>1 MiB per read.</summary>
    public const int BlockSize = 1 * 1024 * 1024;

    /// <summary>Sample mode reads about this many blocks, spread over the whole device.</summary>
    public const int SampleCount = 2000;

    /// <summary>Runs on a dedicated long-running thread, not the thread pool: 2000+ synchronous
    /// sector reads would otherwise hold a pool thread for the full duration and starve Task.Run.</summary>
    public static Task<ScanResult> ScanAsync(IByteSource source, ScanMode mode,
        IProgress<ScanProgress>? progress, CancellationToken ct)
        => Task.Factory.StartNew(() => Scan(source, mode, progress, ct),
            ct, TaskCreationOptions.LongRunning, TaskScheduler.Default);

    /// <summary>
    /// Upper bounds are exclusive, so exactly 10 ms is Normal and exactly 150 ms is VerySlow. Error
    /// never comes from here; only a failed or short read sets it.
    /// </summary>
    public static ReadClass Classify(TimeSpan duration)
        => duration.TotalMilliseconds switch
        {
            < 10 => ReadClass.Fast,
            < 50 => ReadClass.Normal,
            < 150 => ReadClass.Slow,
            < 500 => ReadClass.VerySlow,
            _ => ReadClass.Critical,
        };

    /// <summary>Block count, rounding the length up: a length that is not a multiple of
    /// <see cref="BlockSize"/> still has its last, partial block covered.</summary>
    public static long BlockCount(long length)
        => (length + BlockSize - 1) / BlockSize;

    /// <summary>Synchronous scan, the body <see cref="ScanAsync"/> runs off-thread.
    /// <paramref name="progress"/> is reported for every slow or failed read, otherwise at most
    /// every 250 ms, and once at the end, so the caller still gets the final tally.</summary>
    public static ScanResult Scan(IByteSource source, ScanMode mode,
        IProgress<ScanProgress>? progress, CancellationToken ct)
    {
        // A source reporting sector size 0 would divide by zero on the next line and stop the
        // sector probe loop from advancing.
        var sector = Math.Max(1, source.SectorSize);
        // For example, a 1,000-byte length on 512-byte sectors scans only 512 bytes.
        var length = source.Length / sector * sector;  // whole sectors only
        var blocks = BlockCount(length);
        var toRead = mode == ScanMode.Full ? null : SampleBlocks(blocks);
        var total = toRead?.Count ?? blocks;
        // Indexed by (int)ReadClass, so the enum must stay contiguous from 0.
        var counts = new long[Enum.GetValues<ReadClass>().Length];
        var badRanges = new List<BadRange>();
        var curve = new List<double>();            // MB/s per 1/100 of blocks, full mode only
        var buffer = new byte[BlockSize];
        var clock = Stopwatch.StartNew();
        var blockTimer = new Stopwatch();
        var worst = TimeSpan.Zero;
        var bytes = 0L;
        var lastReport = TimeSpan.Zero;
        // This gives about 100 curve points: 250,000 blocks give one point per 2,500. Below 200
        // blocks the step is 1, so every block gets its own point.
        var curveEvery = Math.Max(1L, blocks / 100);
        long curveBytes = 0;
        var curveClock = TimeSpan.Zero;
        var cancelled = false;

        for (long i = 0; i < total; i++)
        {
            if (ct.IsCancellationRequested) { cancelled = true; break; }
            var block = toRead is null ? i : toRead[(int)i];
            long offset = block * BlockSize;
            // Only the last block can be short. A length of 3.5 MiB reads three full blocks and
            // then one of 0.5 MiB.
            int count = (int)Math.Min(BlockSize, length - offset);

            blockTimer.Restart();
            ReadClass klass;
            try
            {
                int n = source.Read(offset, buffer.AsSpan(0, count));
                blockTimer.Stop();
                // A short read is an Error whatever its time.
                klass = n == count ? Classify(blockTimer.Elapsed) : ReadClass.Error;
            }
            catch (IOException)
            {
                // Only IOException is caught here; any other exception ends the whole scan.
                blockTimer.Stop();
                klass = ReadClass.Error;
            }

            if (blockTimer.Elapsed > worst) worst = blockTimer.Elapsed;
            // The sector-by-sector retry runs outside blockTimer. It adds to the overall time and
            // lowers the reported rate, but leaves worst and the curve unchanged.
            if (klass == ReadClass.Error && !LocateBadSectors(source, offset, count, sector, badRanges))
                klass = ReadClass.Critical; // a whole-block error whose sectors all read back: slow, not unreadable
            counts[(int)klass]++;
            // Failed blocks count too: bytes is the span covered, not the bytes read successfully.
            bytes += count;

            if (toRead is null)
            {
                curveBytes += count;
                curveClock += blockTimer.Elapsed;
                if ((i + 1) % curveEvery == 0 || i + 1 == total)
                {
                    // A block that reads at 0 ms would divide by zero.
                    curve.Add(curveClock.TotalSeconds > 0
                        ? curveBytes / 1e6 / curveClock.TotalSeconds : 0);
                    curveBytes = 0;
                    curveClock = TimeSpan.Zero;
                }
            }

            // This check comes after the curve bookkeeping, so a scan without progress still
            // builds its curve.
            if (progress is null) continue;
            // Relies on ReadClass order: Slow, VerySlow, Critical and Error are all reported at
            // once.
            if (klass >= ReadClass.Slow
                // At most every 250 ms in between, so a very large device still updates the counters.
                || clock.Elapsed - lastReport >= TimeSpan.FromMilliseconds(250)
                || i + 1 == total)
            {
                lastReport = clock.Elapsed;
                // counts is copied so that a report handled later still shows the tally at this
                // moment.
                progress.Report(new ScanProgress(i + 1, total,
                    bytes / 1e6 / Math.Max(clock.Elapsed.TotalSeconds, 1e-6),
                    block, klass, counts.ToArray()));
            }
        }

        return new ScanResult(mode, bytes, length, clock.Elapsed, counts, badRanges, curve, worst, cancelled);
    }

    /// <summary>Which sector ranges inside a block failed to read.</summary>
    static bool LocateBadSectors(IByteSource source, long offset, int count, int sector, List<BadRange> bad)
    {
        bool any = false;
        var probe = new byte[sector];
        for (int at = 0; at < count; at += sector)
        {
            // Clamps the last probe when count is not a multiple of the sector size.
            int n = Math.Min(sector, count - at);
            bool ok;
            try { ok = source.Read(offset + at, probe.AsSpan(0, n)) == n; }
            catch (IOException) { ok = false; }
            if (ok) continue;
            any = true;
            long start = offset + at;
            // Extend the last range when this sector directly follows it.
            if (bad.Count > 0 && bad[^1].Offset + bad[^1].Length == start)
                bad[^1] = bad[^1] with { Length = bad[^1].Length + n };
            else
                bad.Add(new BadRange(start, n));
        }
        return any;
    }

    /// <summary>Blocks to read in sample mode: the first and last, plus evenly spaced ones.
    /// Capped by the device itself: a device smaller than <see cref="SampleCount"/> blocks
    /// is scanned in full, so the sample never reports blocks it did not read.</summary>
    internal static IReadOnlyList<long> SampleBlocks(long blocks)
    {
        if (blocks <= SampleCount)
            return Enumerable.Range(0, (int)blocks).Select(b => (long)b).ToList();
        // The product is computed in long. k = 0 gives block 0 and k = 1999 gives blocks - 1. With
        // 4,000 blocks, k = 1 gives 3999 / 1999 = 2.
        return Enumerable.Range(0, SampleCount)
            .Select(k => k * (blocks - 1) / (SampleCount - 1))
            .Distinct()
            .ToList();
    }
}
