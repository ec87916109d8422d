/*
 * Measures storage speed by creating a hidden temporary file in the chosen folder and running six
 * tests on it in a fixed order: sequential write, sequential read, then random-block write and
 * read with one worker and with 32 parallel workers. The sequential tests share the single handle
 * opened by RunAsync and await offset-based async I/O. The random tests run on dedicated threads,
 * each opening its own handle on the same path, and stop after a set time. All I/O uses
 * write-through and NoBuffering, which is why every buffer comes from AlignedBuffer. Each test
 * ends in Result, which turns bytes, operations and elapsed time into MB/s, IOPS and mean response
 * time.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;

namespace DALSARIO.Explorer.Core.Benchmark;

/// <summary>Legt eine Testdatei im gewählten Ordner an und misst Durchsatz und IOPS ähnlich wie CrystalDiskMark.</summary>
public static class FileBenchmark
{
    public const string FileName = "DALSARIO-Geschwindigkeitstest.tmp";
    private const FileOptions NoBuffering = (FileOptions)0x20000000;
    private const int Alignment = 4096;
    /// <summary>
    /// Sharing read, write and delete lets the random workers open their own handles while
    /// RunAsync's handle is still open.
    /// </summary>
    private const FileShare Shared = FileShare.ReadWrite | FileShare.Delete;
    public const long Reserve = 256L * 1024 * 1024;

    /// <summary>Legt die Testdatei an und misst sequentiell sowie Random-4K mit Queue-Tiefe 1 und 32.</summary>
    public static async Task<IReadOnlyList<BenchmarkResult>> RunAsync(string folder, BenchmarkOptions options,
        IProgress<BenchmarkProgress>? progress, CancellationToken ct)
    {
        string path = Path.Combine(folder, FileName);
        // Rounds the file size down to a whole number of sequential blocks so every sequential
        // transfer is full length; e.g. 10,000,000 bytes with 1,048,576-byte blocks gives 9
        // blocks, or 9,437,184 bytes.
        long size = options.FileSize / options.SequentialBlock * options.SequentialBlock;
        var results = new List<BenchmarkResult>();
        try
        {
            using SafeFileHandle handle = File.OpenHandle(path, FileMode.Create, FileAccess.ReadWrite, Shared,
                FileOptions.WriteThrough | FileOptions.Asynchronous | NoBuffering | FileOptions.DeleteOnClose, size);
            File.SetAttributes(path, FileAttributes.Hidden | FileAttributes.Temporary);
            // The buffer is filled once with random bytes, and the same contents are written for
            // every sequential block.
            Memory<byte> block = AlignedBuffer(options.SequentialBlock);
            RandomNumberGenerator.Fill(block.Span);
            // The sequential write has to run first so the read tests find the file filled with
            // data; the random tests reopen the file by path.
            results.Add(await SequentialAsync(handle, size, block, write: true, BenchmarkTest.SequentialWrite, progress, ct));
            results.Add(await SequentialAsync(handle, size, block, write: false, BenchmarkTest.SequentialRead, progress, ct));
            results.Add(await RandomAsync(path, size, options, 1, write: true, BenchmarkTest.Random4KWrite, progress, ct));
            results.Add(await RandomAsync(path, size, options, 1, write: false, BenchmarkTest.Random4KRead, progress, ct));
            results.Add(await RandomAsync(path, size, options, 32, write: true, BenchmarkTest.Random4KWriteQ32, progress, ct));
            results.Add(await RandomAsync(path, size, options, 32, write: false, BenchmarkTest.Random4KReadQ32, progress, ct));
        }
        finally
        {
            // The using handle is disposed when the try block ends, and DeleteOnClose normally
            // removes the file then. This is a fallback that ignores I/O and access errors so
            // cleanup does not replace an exception from the tests.
            try { if (File.Exists(path)) File.Delete(path); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        return results;
    }

    /// <summary>Schreibt oder liest die Datei blockweise vom Anfang. Durchsatz = übertragene Bytes / Zeit.</summary>
    private static async Task<BenchmarkResult> SequentialAsync(SafeFileHandle handle, long size, Memory<byte> block,
        bool write, BenchmarkTest test, IProgress<BenchmarkProgress>? progress, CancellationToken ct)
    {
        var clock = Stopwatch.StartNew();
        long done = 0, operations = 0, lastReport = 0;
        while (done < size)
        {
            ct.ThrowIfCancellationRequested();
            // Offsets advance by whole blocks from zero; a short read throws because the write
            // test should already have filled size bytes.
            if (write) await RandomAccess.WriteAsync(handle, block, done, ct);
            else if (await RandomAccess.ReadAsync(handle, block, done, ct) < block.Length)
                throw new IOException("Testdatei kürzer als erwartet.");
            done += block.Length; operations++;
            // Progress is reported at most every 250 ms, giving the fraction of the file done and
            // throughput in decimal megabytes per second.
            if (clock.ElapsedMilliseconds - lastReport >= 250)
            {
                lastReport = clock.ElapsedMilliseconds;
                progress?.Report(new BenchmarkProgress(test, done / (double)size, done / 1e6 / clock.Elapsed.TotalSeconds));
            }
        }
        return Result(test, done, operations, clock.Elapsed, 1);
    }

    /// <summary>Zufällige Zugriffe auf die Datei, je Queue-Tiefe ein Thread mit eigenem Handle, bis die Messzeit abläuft.</summary>
    private static async Task<BenchmarkResult> RandomAsync(string path, long size, BenchmarkOptions options,
        int depth, bool write, BenchmarkTest test, IProgress<BenchmarkProgress>? progress, CancellationToken ct)
    {
        // Number of RandomBlock-sized slots in the file; offsets are drawn only from these, so
        // every random access is aligned to RandomBlock.
        long blocks = size / options.RandomBlock;
        long done = 0, operations = 0;
        var clock = Stopwatch.StartNew();
        TimeSpan until = options.RandomTime;

        // Each worker keeps its own handle, buffer and counters. It adds its totals to the shared
        // done and operations only every 256 operations and once at exit, which keeps interlocked
        // traffic low.
        static void Worker(string path, BenchmarkOptions options, long blocks, bool write, int seed,
            Stopwatch clock, TimeSpan until, CancellationToken ct, ref long done, ref long operations)
        {
            using SafeFileHandle handle = File.OpenHandle(path, FileMode.Open,
                FileAccess.ReadWrite, Shared,
                FileOptions.WriteThrough | NoBuffering);
            Memory<byte> buffer = AlignedBuffer(options.RandomBlock);
            RandomNumberGenerator.Fill(buffer.Span);
            // Seeds 1 to depth give each thread a different but repeatable offset sequence.
            var random = new Random(seed);
            long localDone = 0, localOps = 0;
            while (clock.Elapsed < until && !ct.IsCancellationRequested)
            {
                long offset = random.NextInt64(blocks) * options.RandomBlock;
                if (write) RandomAccess.Write(handle, buffer.Span, offset);
                else RandomAccess.Read(handle, buffer.Span, offset);
                localDone += options.RandomBlock; localOps++;
                if ((localOps & 0xFF) == 0) { Interlocked.Add(ref done, localDone); Interlocked.Add(ref operations, localOps); localDone = localOps = 0; }
            }
            Interlocked.Add(ref done, localDone);
            Interlocked.Add(ref operations, localOps);
        }

        Exception? failure = null;
        // One background thread per queue depth; only the first exception thrown by any worker is
        // kept in failure.
        Thread[] threads = Enumerable.Range(1, depth).Select(seed => new Thread(() =>
        {
            try { Worker(path, options, blocks, write, seed, clock, until, ct, ref done, ref operations); }
            catch (Exception e) { Interlocked.CompareExchange(ref failure, e, null); }
        })
        { IsBackground = true }).ToArray();
        foreach (Thread t in threads) t.Start();
        // Polls every 250 ms until all threads have exited. It reports the elapsed share of
        // RandomTime, capped at 1, and the throughput from the counters flushed so far.
        while (threads.Any(t => t.IsAlive))
        {
            await Task.Delay(250);
            progress?.Report(new BenchmarkProgress(test, Math.Min(1, clock.Elapsed / until), Interlocked.Read(ref done) / 1e6 / clock.Elapsed.TotalSeconds));
        }
        // Cancellation is reported before a worker failure; a failure is rethrown with its
        // original stack trace.
        ct.ThrowIfCancellationRequested();
        if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
        return Result(test, done, operations, clock.Elapsed, depth);
    }

    /// <summary>Mittlere Antwortzeit im CrystalDiskMark-Sinn: Tiefe * Dauer / Operationen.</summary>
    private static BenchmarkResult Result(BenchmarkTest test, long bytes, long operations, TimeSpan duration, int depth)
    {
        // The duration is clamped to one microsecond so the rates never divide by zero.
        double seconds = Math.Max(duration.TotalSeconds, 1e-6);
        // Mean response is depth times duration divided by operations; e.g. 32 workers, 10 s and
        // 320,000 operations give 1 ms. With no operations it is zero.
        TimeSpan response = operations > 0 ? TimeSpan.FromSeconds(seconds * depth / operations) : TimeSpan.Zero;
        return new BenchmarkResult(test, bytes / 1e6 / seconds, operations / seconds, response, bytes, duration);
    }

    /// <summary>Puffer an einer 4096-Byte-Grenze: ohne Pufferung verlangt das Gerät ausgerichtete Puffer.</summary>
    internal static Memory<byte> AlignedBuffer(int size)
    {
        // The array is pinned so its address stays fixed during I/O, and 4096 extra bytes
        // guarantee that an aligned slice of the requested size fits.
        byte[] storage = GC.AllocateArray<byte>(size + Alignment, pinned: true);
        long address = Marshal.UnsafeAddrOfPinnedArrayElement(storage, 0).ToInt64();
        // Distance to the next 4096-byte boundary: an address of 4112 gives (4096 - 16) % 4096 =
        // 4080, and an already aligned address gives 0.
        int offset = (int)((Alignment - address % Alignment) % Alignment);
        return storage.AsMemory(offset, size);
    }
}
