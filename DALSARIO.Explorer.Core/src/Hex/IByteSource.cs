namespace DALSARIO.Explorer.Core.Hex;

/// <summary>What a byte source reads from, which decides how it is opened and what the
/// editor may do to it.</summary>
public enum ByteSourceKind { Unknown, File, Partition, Disk }

/// <summary>Byte-addressed access to a file or a raw device.</summary>
public interface IByteSource : IDisposable
{
    /// <summary>
    /// SurfaceScanner treats a Read that returns fewer bytes than asked, or throws IOException, as
    /// a failed read. It reads only the whole-sector part of Length and probes in SectorSize steps.
    /// </summary>
    ByteSourceKind Kind { get; }
    string Name { get; }

    /// <summary>Length in bytes. For a raw device this is the device size.</summary>
    long Length { get; }

    /// <summary>Read and write granularity the device requires. 1 for a file.</summary>
    int SectorSize { get; }

    /// <summary>False for a source that can not be edited. Editing is refused before it can fail.</summary>
    bool CanWrite { get; }

    /// <summary>Reads up to <paramref name="buffer"/>.Length bytes at an absolute byte offset.
    /// Returns the number of bytes read; at the end, fewer than requested.</summary>
    int Read(long offset, Span<byte> buffer);

    /// <summary>Writes <paramref name="data"/> at an absolute byte offset. For a raw device
    /// the offset and length must be a multiple of <see cref="SectorSize"/>.</summary>
    void Write(long offset, ReadOnlySpan<byte> data);

    /// <summary>Flushes written data to the medium.</summary>
    void Flush();
}
