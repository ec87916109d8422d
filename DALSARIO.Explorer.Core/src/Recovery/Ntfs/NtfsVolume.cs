/*
 * Reads an NTFS volume through an IByteSource to list deleted (and optionally live) files, map
 * clusters to live files and copy file contents out. TryOpen parses the boot sector and MFT record
 * 0 to learn the data runs of the MFT itself. Every scan then streams the MFT through MftChunks in
 * record-aligned pieces and parses the records in order, so a running counter equals the record
 * number. Directory names gathered during a scan feed PathOf to build paths. The cluster bitmap
 * from record 6 is loaded lazily into _bitmap, and ConditionOf uses it to judge whether a deleted
 * file's clusters were reused.
 */
using System.Buffers.Binary;
using DALSARIO.Explorer.Core.Recovery.Carving;
using DALSARIO.Explorer.Core.Hex;

namespace DALSARIO.Explorer.Core.Recovery.Ntfs;

public sealed class NtfsVolume
{
    /// <summary>
    /// Probe a volume for NTFS: read the boot sector and the MFT record describing itself.
    /// Returns null for anything else.
    /// </summary>
    public static NtfsVolume? TryOpen(IByteSource source)
    {
        // The buffer covers one full sector even when sectors exceed 512 bytes, and fewer than 512
        // bytes read means there is no boot sector.
        var buffer = new byte[Math.Max(512, source.SectorSize)];
        if (source.Read(0, buffer) < 512)
        {
            return null;
        }

        var boot = NtfsBootSector.TryParse(buffer);
        if (boot is null)
        {
            return null;
        }

        // Record 0 describes the MFT and is read at MftCluster × ClusterSize. Its data must be
        // non-resident with at least one run, or the volume is rejected.
        var record = MftRecord.TryParse(ReadAligned(source, boot.MftCluster * boot.ClusterSize, boot.BytesPerRecord), 0);
        var mft = record?.Data;
        if (mft is not { Resident: null, Runs.Count: > 0 })
        {
            return null;
        }

        return new NtfsVolume(source, boot, mft.Runs, mft.Size);
    }

    private NtfsVolume(IByteSource source, NtfsBootSector boot, IReadOnlyList<DataRun> mftRuns, long mftSize)
    {
        _source = source;
        Boot = boot;
        _mftRuns = mftRuns;
        // The MFT's data size divided by the record size; for example, 256 MiB of 1024-byte
        // records gives 262,144 records.
        RecordCount = mftSize / boot.BytesPerRecord;
    }

    public NtfsBootSector Boot { get; }
    public long RecordCount { get; }
    public long ClusterCount => Boot.TotalSectors * Boot.BytesPerSector / Boot.ClusterSize;

    /// <summary>The cluster allocation bitmap ($Bitmap, record 6). Fetched on first use.</summary>
    public byte[] ClusterBitmap => _bitmap ??= ReadBitmap();

    /// <summary>
    /// Runs the scan on the thread pool, and cancellation takes effect at the next MFT chunk.
    /// </summary>
    public Task<IReadOnlyList<DeletedFile>> FindDeletedAsync(IProgress<NtfsScanProgress>? progress, CancellationToken ct,
                                                             bool includeExisting = false)
        => Task.Run(() => FindDeleted(progress, ct, includeExisting), ct);

    /// <summary>
    /// All deleted files the MFT still names, sorted by path and name. With <paramref name="includeExisting"/>,
    /// live user files are listed as well.
    /// </summary>
    private IReadOnlyList<DeletedFile> FindDeleted(IProgress<NtfsScanProgress>? progress, CancellationToken ct,
                                                    bool includeExisting)
    {
        // ConditionOf reads _bitmap directly, so it must be loaded before records are judged.
        _bitmap ??= ReadBitmap();

        var names = new Dictionary<long, (string Name, long Parent)>();
        var files = new List<MftRecord>();
        long number = 0;

        foreach (var chunk in MftChunks(ct))
        {
            for (var off = 0; off + Boot.BytesPerRecord <= chunk.Length; off += Boot.BytesPerRecord)
            {
                var record = MftRecord.TryParse(chunk.AsSpan(off, Boot.BytesPerRecord), number);
                if (record?.Name is not null)
                {
                    // Directories are remembered whether deleted or not, so deleted files can
                    // still be placed under deleted folders.
                    if (record.IsDirectory)
                    {
                        names[number] = (record.Name, record.ParentNumber);
                    }
                    else if ((!record.InUse || (includeExisting && number >= FirstUserRecord && !record.Name.StartsWith('$')))
                             && record.Data is not null)
                    {
                        // Kept are records no longer in use and, with includeExisting, live
                        // records from FirstUserRecord on whose names don't start with '$'; either
                        // way, only those with a data attribute.
                        files.Add(record);
                    }
                }

                // The counter advances for every slot, parsed or not, so it stays equal to the
                // record's position in the MFT.
                number++;
            }

            // Progress is reported once per chunk, not once per record.
            progress?.Report(new NtfsScanProgress(number, RecordCount, files.Count));
        }

        // Live uncompressed files are rated Good without a bitmap check, because their own
        // clusters would otherwise count as reused.
        return files
            .Select(r => new DeletedFile(
                r.Number, r.Name, PathOf(r.ParentNumber, names), r.Data!.Size, r.ModifiedAt,
                r.InUse && !r.Data.IsCompressed ? RecoveryCondition.Good : ConditionOf(r.Data),
                r.Data))
            .OrderBy(f => f.Path, StringComparer.OrdinalIgnoreCase)
            .ThenBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Maps each given cluster to the path of the live file whose data runs cover it.
    /// </summary>
    public IReadOnlyDictionary<long, string> FilesAt(IEnumerable<long> clusters, CancellationToken ct)
    {
        // Sorted and de-duplicated so each run can binary-search for its first wanted cluster.
        var wanted = clusters.Distinct().Order().ToArray();
        var found = new Dictionary<long, (string Name, long Parent)>();
        var names = new Dictionary<long, (string Name, long Parent)>();
        if (wanted.Length == 0)
        {
            return new Dictionary<long, string>();
        }

        long number = 0;
        foreach (var chunk in MftChunks(ct))
        {
            for (var off = 0; off + Boot.BytesPerRecord <= chunk.Length; off += Boot.BytesPerRecord)
            {
                var record = MftRecord.TryParse(chunk.AsSpan(off, Boot.BytesPerRecord), number);
                // Only live records count here, so deleted files and deleted directories are both
                // left out.
                if (record?.Name is not null && record.InUse)
                {
                    if (record.IsDirectory)
                    {
                        names[number] = (record.Name, record.ParentNumber);
                    }

                    if (record.Data is { Resident: null } data)
                    {
                        foreach (var run in data.Runs)
                        {
                            if (run.Lcn is not { } lcn)
                            {
                                continue;
                            }

                            // A miss gives the complement of the insertion point, which is the
                            // first wanted cluster at or after lcn. For example, with wanted [10,
                            // 50, 120] and a run at 40 of 20 clusters, the search returns ~1, so i
                            // = 1, cluster 50 matches and 120 stops the loop.
                            var i = Array.BinarySearch(wanted, lcn);
                            if (i < 0)
                            {
                                i = ~i;
                            }

                            for (; i < wanted.Length && wanted[i] < lcn + run.ClusterCount; i++)
                            {
                                // A cluster claimed by several records keeps the last one scanned.
                                found[wanted[i]] = (record.Name, record.ParentNumber);
                            }
                        }
                    }
                }

                number++;
            }
        }

        // PathOf gives \ for a file in the root, so the trailing backslash is trimmed before one
        // is added. A root file thus becomes \name and one inside Docs becomes \Docs\name.
        return found.ToDictionary(kv => kv.Key,
            kv => PathOf(kv.Value.Parent, names).TrimEnd('\\') + "\\" + kv.Value.Name);
    }

    /// <summary>Write an NTFS file's content to a new file.</summary>
    public async Task RecoverAsync(DeletedFile file, string target, CancellationToken ct)
    {
        // Compressed data can't be copied cluster by cluster, so it is refused before the target
        // file is created.
        if (file.Data.IsCompressed)
        {
            throw new NotSupportedException("Komprimierte oder verschlüsselte Dateien lassen sich so nicht wiederherstellen.");
        }

        // CreateNew makes this throw if the target already exists, so an existing file is never
        // overwritten.
        await using var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write,
            FileShare.None, 1 << 20, true);

        if (file.Data.Resident is { } resident)
        {
            await output.WriteAsync(resident, ct);
            return;
        }

        long remaining = file.Data.Size;
        long clusterSize = Boot.ClusterSize;

        foreach (var run in file.Data.Runs)
        {
            long runBytes = run.ClusterCount * clusterSize;
            long done = 0;
            while (done < runBytes && remaining > 0)
            {
                ct.ThrowIfCancellationRequested();
                // Each read is capped by ReadChunk, by what is left of the run and by the
                // remaining file size rounded up to a sector. For example, with 5000 bytes left,
                // 512-byte sectors and a two-cluster run of 4096-byte clusters, count = min(4 MiB,
                // 8192, 5120) = 5120, of which 5000 are written.
                int count = (int)Math.Min(Math.Min(ReadChunk, runBytes - done), AlignUp(remaining, _source.SectorSize));
                // Runs without an LCN are sparse and come out as zeros.
                byte[] data = run.Lcn is { } lcn ? ReadAligned(_source, lcn * clusterSize + done, count) : new byte[count];
                int write = (int)Math.Min(count, remaining);
                await output.WriteAsync(data.AsMemory(0, write), ct);
                remaining -= write;
                // done advances by the full count so the position within the run stays right even
                // when fewer bytes were written.
                done += count;
            }
        }
    }

    private RecoveryCondition ConditionOf(MftData data)
    {
        if (data.IsCompressed)
        {
            return RecoveryCondition.Unsupported;
        }
        if (data.Resident is not null)
        {
            return RecoveryCondition.Good;
        }
        if (data.Runs.Count == 0)
        {
            return data.Size == 0 ? RecoveryCondition.Good : RecoveryCondition.Unknown;
        }
        // Without the bitmap the reuse check below can't run.
        if (_bitmap is null)
        {
            return RecoveryCondition.Unknown;
        }

        long total = 0, reused = 0;
        foreach (var run in data.Runs.Where(r => r.Lcn is not null))
        {
            // Each cluster of every allocated run is tested. Sparse runs add nothing, so a file
            // made only of sparse runs rates Good.
            for (long c = run.Lcn!.Value; c < run.Lcn.Value + run.ClusterCount; c++)
            {
                total++;
                long byteIndex = c / 8;
                // A set bit, counted from the least significant bit of each byte, marks a cluster
                // now in use; for example, cluster 19 is bit 3 of byte 2. Clusters beyond the
                // bitmap count as reused too.
                if (byteIndex >= _bitmap.Length || (_bitmap[byteIndex] & 1 << (int)(c % 8)) != 0)
                {
                    reused++;
                }
            }
        }

        // No reused clusters gives Good, all reused gives Overwritten, and anything between gives
        // Partial.
        return reused == 0 ? RecoveryCondition.Good
                           : reused == total ? RecoveryCondition.Overwritten : RecoveryCondition.Partial;
    }

    private byte[]? ReadBitmap()
    {
        var record = ReadRecord(BitmapRecord);
        if (record?.Data is not { } data)
        {
            return null;
        }
        // Resident bitmap bytes are returned as they are; otherwise the allocated runs are read in
        // ReadChunk pieces and joined in run order.
        if (data.Resident is { } bytes)
        {
            return bytes;
        }

        using var stream = new MemoryStream();
        foreach (var run in data.Runs.Where(r => r.Lcn is not null))
        {
            long length = run.ClusterCount * Boot.ClusterSize;
            for (long done = 0; done < length; done += ReadChunk)
            {
                int count = (int)Math.Min(ReadChunk, length - done);
                stream.Write(ReadAligned(_source, run.Lcn!.Value * Boot.ClusterSize + done, count));
            }
        }
        return stream.ToArray();
    }

    private MftRecord? ReadRecord(long number)
    {
        // Finds which MFT run holds the record's byte offset. For example, with 1024-byte records,
        // 4096-byte clusters and runs (LCN 100, 4 clusters) then (LCN 500, 8), record 20 sits at
        // offset 20480. That is past the first run's 16384 bytes, so it lies 4096 bytes into the
        // second run, at 500 × 4096 + 4096.
        long offset = number * Boot.BytesPerRecord;
        long start = 0;
        foreach (var run in _mftRuns)
        {
            long length = run.ClusterCount * Boot.ClusterSize;
            if (offset < start + length && run.Lcn is { } lcn)
            {
                long byteOffset = lcn * Boot.ClusterSize + (offset - start);
                return MftRecord.TryParse(ReadAligned(_source, byteOffset, Boot.BytesPerRecord), number);
            }
            start += length;
        }
        // An offset beyond every run yields null.
        return null;
    }

    private IEnumerable<byte[]> MftChunks(CancellationToken ct)
    {
        int recordSize = Boot.BytesPerRecord;
        // Chunks hold whole records; for example, with 1024-byte records a 4 MiB chunk is exactly
        // 4096 records.
        int chunkBytes = ReadChunk / recordSize * recordSize;
        // Only RecordCount records are read, even if the last run has spare clusters.
        long remaining = RecordCount * recordSize;
        // Bytes of a record that a run ended in the middle of; they lead the next chunk.
        byte[] carry = Array.Empty<byte>();

        foreach (var run in _mftRuns)
        {
            long runBytes = Math.Min(run.ClusterCount * Boot.ClusterSize, remaining);
            for (long done = 0; done < runBytes; done += chunkBytes)
            {
                ct.ThrowIfCancellationRequested();
                int count = (int)Math.Min(chunkBytes, runBytes - done);
                byte[] data = run.Lcn is { } lcn
                    ? ReadAligned(_source, lcn * Boot.ClusterSize + done, count)
                    : new byte[count];
                // A run can end mid-record when clusters are smaller than records. For example,
                // three 512-byte clusters with 1024-byte records give one whole record and 512
                // carried bytes, which join the next run's first chunk.
                if (carry.Length > 0)
                {
                    var joined = new byte[carry.Length + data.Length];
                    carry.CopyTo(joined, 0);
                    data.CopyTo(joined, carry.Length);
                    data = joined;
                }
                int whole = data.Length / recordSize * recordSize;
                carry = data[whole..];
                yield return whole == data.Length ? data : data[..whole];
            }
            remaining -= runBytes;
            if (remaining <= 0)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Climbs parent links through names until the root record, then joins the names from the top
    /// down. For example, with 40 = (Docs, parent 5) and 41 = (Photos, parent 40), parent 41 gives
    /// \Docs\Photos. An unknown parent or the depth cap stops short of the root, and the path then
    /// starts with ?\.
    /// </summary>
    private static string PathOf(long parent, Dictionary<long, (string Name, long Parent)> names)
    {
        var parts = new List<string>();
        for (int depth = 0; parent != RootRecord && names.TryGetValue(parent, out var dir); depth++)
        {
            if (depth >= 256)
            {
                break; // a cyclic or corrupt parent chain would otherwise never end
            }
            parts.Add(dir.Name);
            parent = dir.Parent;
        }

        parts.Reverse();
        return (parent == RootRecord ? "\\" : "?\\") + string.Join('\\', parts);
    }

    /// <summary>
    /// Reads whole sectors by widening the range down and up to sector boundaries, then copies out
    /// the wanted slice. For example, with 512-byte sectors, offset 1000 and count 100, it reads
    /// bytes 512 to 1536 and copies from index 488.
    /// </summary>
    private static byte[] ReadAligned(IByteSource source, long offset, int count)
    {
        int alignment = source.SectorSize;
        long start = offset / alignment * alignment;
        var buffer = new byte[AlignUp(offset + count, alignment) - start];

        int read = 0;
        while (read < buffer.Length)
        {
            // Reads repeat until the buffer is full; a zero or negative return ends them early and
            // leaves the rest zero.
            int got = source.Read(start + read, buffer.AsSpan(read));
            if (got <= 0)
            {
                break;
            }
            read += got;
        }

        var result = new byte[count];
        // Clamped at zero so a read ending before offset yields an all-zero result instead of a
        // negative length.
        buffer.AsSpan((int)(offset - start), Math.Max(0, Math.Min(count, read - (int)(offset - start)))).CopyTo(result);
        return result;
    }

    /// <summary>
    /// For example, AlignUp(5000, 512) = 5120, and already aligned values stay unchanged.
    /// </summary>
    private static long AlignUp(long value, long alignment) => (value + alignment - 1) / alignment * alignment;

    /// <summary>
    /// The NTFS root directory's record number, where PathOf stops climbing.
    /// </summary>
    private const long RootRecord = 5;
    private const long BitmapRecord = 6;
    /// <summary>
    /// Records below this number are never listed as live files.
    /// </summary>
    private const long FirstUserRecord = 24;
    private const int ReadChunk = 4 << 20;

    private readonly IByteSource _source;
    private readonly IReadOnlyList<DataRun> _mftRuns;
    /// <summary>
    /// Null until ReadBitmap succeeds, and it stays null if record 6 yields no data, which leaves
    /// deleted files rated Unknown.
    /// </summary>
    private byte[]? _bitmap;
}
