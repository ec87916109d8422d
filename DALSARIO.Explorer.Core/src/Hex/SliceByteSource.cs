namespace DALSARIO.Explorer.Core.Hex;

/// <summary>
/// Ein Ausschnitt einer anderen Quelle, etwa eine Partition auf einem Datenträger: Offset 0 ist
/// <c>offset</c> der inneren Quelle. Die innere Quelle bleibt beim Schließen offen.
/// </summary>
public sealed class SliceByteSource(IByteSource inner, long offset, long length) : IByteSource
{
    public ByteSourceKind Kind => ByteSourceKind.Partition;
    public string Name => inner.Name;
    public long Length => length;
    public int SectorSize => inner.SectorSize;
    public bool CanWrite => inner.CanWrite;

    public int Read(long position, Span<byte> buffer)
    {
        // Reads are clipped to the slice, so nothing past its end is returned.
        if (position >= length) return 0;
        return inner.Read(offset + position, buffer[..(int)Math.Min(buffer.Length, length - position)]);
    }

    public void Write(long position, ReadOnlySpan<byte> data)
    {
        if (position + data.Length > length)
            throw new ArgumentOutOfRangeException(nameof(position), "Schreiben über das Ende hinaus.");
        inner.Write(offset + position, data);
    }

    public void Flush() => inner.Flush();

    public void Dispose()
    {
    }
}
