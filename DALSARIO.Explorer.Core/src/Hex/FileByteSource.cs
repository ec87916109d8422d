using Microsoft.Win32.SafeHandles;

namespace DALSARIO.Explorer.Core.Hex;

/// <summary>Eine Datei als Bytequelle, Byte für Byte adressiert; ihre Länge bleibt fest.</summary>
public sealed class FileByteSource : IByteSource
{
    private readonly SafeFileHandle _handle;

    public FileByteSource(string path, bool writable)
    {
        // Others may keep the file open; it is read as it stands when each block is fetched.
        _handle = File.OpenHandle(path, FileMode.Open, writable ? FileAccess.ReadWrite : FileAccess.Read,
            FileShare.ReadWrite);
        Name = Path.GetFileName(path);
        Length = RandomAccess.GetLength(_handle);
        CanWrite = writable;
    }

    public ByteSourceKind Kind => ByteSourceKind.File;
    public string Name { get; }
    public long Length { get; }
    public int SectorSize => 1;
    public bool CanWrite { get; }

    public int Read(long offset, Span<byte> buffer) => offset >= Length ? 0
        : DiskByteSource.ReadWhole(_handle, offset, buffer[..(int)Math.Min(buffer.Length, Length - offset)]);

    public void Write(long offset, ReadOnlySpan<byte> data)
    {
        if (!CanWrite) throw new InvalidOperationException("Nur zum Lesen geöffnet.");
        if (offset + data.Length > Length)
            throw new ArgumentOutOfRangeException(nameof(offset), "Schreiben über das Ende hinaus.");
        RandomAccess.Write(_handle, data, offset);
    }

    public void Flush() => RandomAccess.FlushToDisk(_handle);

    public void Dispose() => _handle.Dispose();
}
