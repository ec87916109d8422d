/*
 * Presents a disk as a read-only byte source in which sector-aligned ranges come from other
 * sources. The constructor sorts and validates the overlays once. Read then fills the buffer piece
 * by piece: each piece comes from the overlay covering it, or from the disk up to the next
 * overlay's start.
 */
using DALSARIO.Explorer.Core.Hex;

namespace DALSARIO.Explorer.Core.Cloning;

/// <summary>
/// Liest einen Datenträger, bei dem einzelne sektorgenau ausgerichtete Bereiche durch andere Quellen
/// überlagert werden. Die Bereiche dürfen sich nicht überlappen und nicht über das Ende des Datenträgers
/// hinausragen. Nur lesbar.
/// </summary>
public sealed class OverlayByteSource : IByteSource
{
    private readonly IByteSource _disk;
    private readonly List<Overlay> _overlays;

    public OverlayByteSource(IByteSource disk, IEnumerable<Overlay> overlays)
    {
        _disk = disk;
        // Zero-length overlays are dropped and the rest are sorted by offset. The overlap check
        // below and the next-overlay search in Read rely on that order.
        _overlays = [.. overlays.Where(o => o.Length > 0).OrderBy(o => o.Offset)];
        for (var i = 0; i < _overlays.Count; i++)
        {
            var o = _overlays[i];
            // Example with 512-byte sectors: offset 1024 with length 4096 passes, while offset
            // 1000 throws.
            if (o.Offset % disk.SectorSize != 0 || o.Length % disk.SectorSize != 0)
                throw new ArgumentException("Bereich nicht auf Sektoren ausgerichtet.", nameof(overlays));
            // Each overlay source must be at least as long as its range. After sorting, an overlap
            // shows as an offset below the previous overlay's End.
            if (o.End > disk.Length || o.Length > o.Source.Length
                || i > 0 && o.Offset < _overlays[i - 1].End)
                throw new ArgumentException("Bereiche überlappen oder ragen über den Datenträger hinaus.", nameof(overlays));
        }
    }

    public ByteSourceKind Kind => ByteSourceKind.Disk;
    public string Name => _disk.Name;
    public long Length => _disk.Length;
    public int SectorSize => _disk.SectorSize;
    public bool CanWrite => false;

    public int Read(long offset, Span<byte> buffer)
    {
        var got = 0;
        // Reads are clipped at the disk end; an offset at or past the end leaves the loop unrun
        // and returns 0.
        var wanted = (int)Math.Min(buffer.Length, Length - offset);
        while (got < wanted)
        {
            var position = offset + got;
            var rest = buffer[got..wanted];
            var covering = _overlays.FirstOrDefault(o => o.Offset <= position && position < o.End);
            int read;
            // Inside an overlay, the position is translated to the overlay source's own offset and
            // the read is cut at the overlay's end.
            if (covering is not null)
                read = covering.Source.Read(position - covering.Offset,
                    rest[..(int)Math.Min(rest.Length, covering.End - position)]);
            else
            {
                var next = _overlays.FirstOrDefault(o => o.Offset > position);
                // Disk reads stop at the next overlay start. Example: reading 4096 bytes from
                // offset 0 with an overlay at 1024 takes 1024 bytes from the disk, then continues
                // in the overlay.
                var limit = next is null ? rest.Length : (int)Math.Min(rest.Length, next.Offset - position);
                read = _disk.Read(position, rest[..limit]);
            }
            // A source returning 0 ends the read early, so callers may get fewer bytes than asked.
            if (read <= 0)
                break;
            got += read;
        }
        return got;
    }

    /// <summary>
    /// Writes are always refused. Flush and Dispose do nothing, and the disk and overlay sources
    /// are not disposed here.
    /// </summary>
    public void Write(long offset, ReadOnlySpan<byte> data) => throw new InvalidOperationException("Nur zum Lesen geöffnet.");
    public void Flush()
    {
    }

    public void Dispose()
    {
    }
}
