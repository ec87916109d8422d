/*
 * Presents one image file, or a numbered set of part files, as a single contiguous byte range with
 * sector size 1. Create names the parts and refuses any that already exist, while Open derives the
 * part size from the first file and the total length from all file sizes. Reads and writes map
 * each offset to a part and a position inside it, splitting any span that crosses a part boundary.
 */
using System.IO;
using Microsoft.Win32.SafeHandles;
using DALSARIO.Explorer.Core.Hex;

namespace DALSARIO.Explorer.Core.Cloning;

/// <summary>
/// Abbild als eine Datei oder als Satz von Teildateien mit angehängter Nummer ab 001.
/// Gelesen und beschrieben wird der Satz wie ein Laufwerk.
/// </summary>
public sealed class ImageFile : IByteSource
{
    private readonly long _segmentSize;
    private readonly bool _writable;
    private readonly List<SafeFileHandle> _handles = [];

    private ImageFile(IReadOnlyList<string> paths, long segmentSize, long length, bool writable)
    {
        Paths = paths;
        _segmentSize = segmentSize;
        Length = length;
        _writable = writable;
        try
        {
            foreach (var p in paths)
                _handles.Add(File.OpenHandle(p,
                    writable ? FileMode.CreateNew : FileMode.Open,
                    writable ? FileAccess.ReadWrite : FileAccess.Read,
                    FileShare.Read));
        }
        catch
        {
            // Handles opened before the failure are closed here, since the caller never receives
            // the object.
            Dispose();
            throw;
        }
    }

    public IReadOnlyList<string> Paths { get; }
    public ByteSourceKind Kind => ByteSourceKind.File;
    public string Name => Path.GetFileName(Paths[0]);
    public long Length { get; }
    public int SectorSize => 1;
    public bool CanWrite => _writable;

    /// <summary>Die Dateinamen eines Satzes: „abbild.ext" allein, oder mit .001, .002, … als Endung.</summary>
    public static IReadOnlyList<string> PathsFor(string path, long length, long segmentSize)
    {
        // Example: length 2500 and part size 1000 give (2500 + 999) / 1000 = 3 parts, named
        // stem.001 to stem.003; the original extension is dropped.
        if (segmentSize <= 0 || length <= segmentSize)
            return [path];
        var stem = Path.Combine(Path.GetDirectoryName(path) ?? "",
            Path.GetFileNameWithoutExtension(path));
        var count = (int)((length + segmentSize - 1) / segmentSize);
        return Enumerable.Range(1, count).Select(i => $"{stem}.{i:D3}").ToList();
    }

    /// <summary>Legt die Datei oder den Satz neu an; vorhandene Dateien werden nicht überschrieben.</summary>
    public static ImageFile Create(string path, long length, long segmentSize)
    {
        var paths = PathsFor(path, length, segmentSize);
        foreach (var p in paths.Where(File.Exists))
            throw new IOException($"Die Datei „{p}“ gibt es schon.");
        // A single file uses its whole length as the part size, and Math.Max(1, …) keeps Locate
        // from dividing by zero when the length is 0.
        return new ImageFile(paths, paths.Count == 1 ? Math.Max(1, length) : segmentSize, length, true);
    }

    /// <summary>Öffnet einen vorhandenen Satz zum Lesen; die Länge ergibt sich aus den Dateigrößen.</summary>
    public static ImageFile Open(IReadOnlyList<string> paths)
    {
        // Every part is located by the first file's size, so all parts except the last are
        // expected to be that size.
        var segment = paths.Count == 1 ? Math.Max(1, new FileInfo(paths[0]).Length)
                                       : new FileInfo(paths[0]).Length;
        var length = paths.Sum(p => new FileInfo(p).Length);
        return new ImageFile(paths, segment, length, false);
    }

    public int Read(long offset, Span<byte> buffer)
    {
        var done = 0;
        while (done < buffer.Length && offset + done < Length)
        {
            var (segment, at) = Locate(offset + done);
            // Each chunk stops at whichever comes first: the end of the buffer, the end of the
            // current part or the end of the image.
            var chunk = (int)Math.Min(buffer.Length - done, Math.Min(_segmentSize - at, Length - offset - done));
            var n = RandomAccess.Read(_handles[segment], buffer.Slice(done, chunk), at);
            // A read returning nothing ends the loop, so the caller can get fewer bytes than
            // requested.
            if (n <= 0) break;
            done += n;
        }
        return done;
    }

    public void Write(long offset, ReadOnlySpan<byte> data)
    {
        if (!_writable) throw new InvalidOperationException("Nur zum Lesen geöffnet.");
        // Writes never extend the image; the part files only grow to cover offsets inside Length.
        if (offset + data.Length > Length)
            throw new ArgumentOutOfRangeException(nameof(offset), "Schreiben über das Ende hinaus.");
        var done = 0;
        while (done < data.Length)
        {
            var (segment, at) = Locate(offset + done);
            var chunk = (int)Math.Min(data.Length - done, _segmentSize - at);
            RandomAccess.Write(_handles[segment], data.Slice(done, chunk), at);
            done += chunk;
        }
    }

    public void Flush()
    {
        foreach (var h in _handles)
            RandomAccess.FlushToDisk(h);
    }

    public void Dispose()
    {
        foreach (var h in _handles)
            h.Dispose();
        _handles.Clear();
    }

    private (int Segment, long At) Locate(long offset)
    {
        // Example: part size 1000, three handles, offset 2500 gives part 2 at position 500;
        // Math.Min clamps any larger offset into the last part.
        var segment = (int)Math.Min(_handles.Count - 1, offset / _segmentSize);
        return (segment, offset - segment * _segmentSize);
    }
}
