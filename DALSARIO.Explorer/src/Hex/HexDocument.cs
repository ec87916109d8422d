using System.Globalization;
using DALSARIO.Explorer.Core.Hex;

namespace DALSARIO.Explorer.Hex;

/// <summary>
/// Die Bytes einer Quelle mit den noch nicht gespeicherten Änderungen darüber. Geschrieben wird
/// erst beim Speichern, bei einem Datenträger in ganzen Sektoren und nach einer Sicherung der
/// alten Sektoren.
/// </summary>
public sealed class HexDocument(IByteSource source) : IDisposable
{
    /// <summary>Bytes read per search step; a hit may span two steps.</summary>
    internal const int ChunkSize = 1 << 20;

    private readonly Dictionary<long, byte> _changes = [];
    // Each edit remembers the value it replaced: null where the byte was unchanged before.
    private readonly Stack<(long Offset, byte? Previous)> _undo = new();

    public IByteSource Source => source;
    public long Length => source.Length;
    public bool IsEditable => source.CanWrite;
    public bool IsModified => _changes.Count > 0;
    public int ChangeCount => _changes.Count;
    public bool CanUndo => _undo.Count > 0;

    public bool IsChanged(long offset) => _changes.ContainsKey(offset);

    /// <summary>Liest wie die Quelle, mit den ungespeicherten Änderungen.</summary>
    public int Read(long offset, Span<byte> buffer)
    {
        var read = source.Read(offset, buffer);
        Overlay(offset, buffer[..read]);
        return read;
    }

    // Lays the unsaved changes over bytes read from offset on.
    private void Overlay(long offset, Span<byte> bytes)
    {
        foreach (var (at, value) in _changes)
            if (at >= offset && at < offset + bytes.Length)
                bytes[(int)(at - offset)] = value;
    }

    public byte ReadByte(long offset)
    {
        Span<byte> one = stackalloc byte[1];
        return Read(offset, one) == 1 ? one[0] : (byte)0;
    }

    public void SetByte(long offset, byte value)
    {
        if (!IsEditable) throw new InvalidOperationException("Nur zum Lesen geöffnet.");
        _undo.Push((offset, _changes.TryGetValue(offset, out var previous) ? previous : null));
        _changes[offset] = value;
    }

    /// <summary>Nimmt die letzte Änderung zurück und gibt ihre Stelle zurück; null, wenn keine da ist.</summary>
    public long? Undo()
    {
        if (!_undo.TryPop(out var last)) return null;
        if (last.Previous is { } previous) _changes[last.Offset] = previous;
        else _changes.Remove(last.Offset);
        return last.Offset;
    }

    /// <summary>Die geänderten Stellen als zusammenhängende Bereiche, auf ganze Sektoren erweitert.</summary>
    public IReadOnlyList<(long Offset, int Count)> PendingWrites()
    {
        var sector = source.SectorSize;
        List<(long Offset, int Count)> runs = [];
        foreach (var at in _changes.Keys.Order())
        {
            var start = at / sector * sector;
            // A change inside or right after the last run extends it.
            if (runs.Count > 0 && start <= runs[^1].Offset + runs[^1].Count)
                runs[^1] = (runs[^1].Offset, (int)(start + sector - runs[^1].Offset));
            else
                runs.Add((start, sector));
        }
        return runs;
    }

    /// <summary>
    /// Schreibt die Änderungen. Mit <paramref name="backupFolder"/> werden vorher die alten Bytes
    /// jedes Bereichs dort als Datei abgelegt; zurück kommen deren Pfade.
    /// </summary>
    public IReadOnlyList<string> Save(string? backupFolder, TimeProvider clock)
    {
        var runs = PendingWrites();
        List<byte[]> blocks = [];
        List<string> backups = [];
        var stamp = clock.GetLocalNow().ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        var name = string.Concat(source.Name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
        if (backupFolder is not null) Directory.CreateDirectory(backupFolder);
        // Every old block is read and backed up before the first write.
        foreach (var (offset, count) in runs)
        {
            var block = new byte[count];
            if (source.Read(offset, block) != count)
                throw new IOException($"Die Bytes ab {offset} lassen sich nicht lesen.");
            if (backupFolder is not null)
            {
                var path = Path.Combine(backupFolder, $"{stamp} {name} @{offset}.bin");
                File.WriteAllBytes(path, block);
                backups.Add(path);
            }
            blocks.Add(block);
        }
        for (var i = 0; i < runs.Count; i++)
        {
            Overlay(runs[i].Offset, blocks[i]);
            source.Write(runs[i].Offset, blocks[i]);
        }
        source.Flush();
        _changes.Clear();
        _undo.Clear();
        return backups;
    }

    /// <summary>Sucht das Muster ab <paramref name="start"/>; gibt die Fundstelle zurück oder null.</summary>
    public long? Find(HexPattern pattern, long start, IProgress<HexSearchProgress>? progress, CancellationToken ct)
    {
        var needle = pattern.Bytes;
        var buffer = new byte[ChunkSize + needle.Length - 1];
        for (var position = start; position < Length; position += ChunkSize)
        {
            ct.ThrowIfCancellationRequested();
            progress?.Report(new HexSearchProgress(position, Length));
            // Each step reads past its end by the pattern length less one, so a hit across two
            // steps is found whole.
            var read = Read(position, buffer);
            var window = buffer.AsSpan(0, read);
            if (!pattern.CaseSensitive) FoldCase(window);
            var at = window.IndexOf(needle);
            if (at >= 0) return position + at;
            if (read < buffer.Length) break;
        }
        return null;
    }

    /// <summary>ASCII letters to lower case, the comparison of a search without case.</summary>
    internal static void FoldCase(Span<byte> bytes)
    {
        foreach (ref var b in bytes)
            if (b is >= (byte)'A' and <= (byte)'Z') b += 32;
    }

    public void Dispose() => source.Dispose();
}
