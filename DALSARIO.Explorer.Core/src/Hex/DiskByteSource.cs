using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace DALSARIO.Explorer.Core.Hex;

/// <summary>
/// Ein physischer Datenträger (\\.\PhysicalDriveN) oder ein Ausschnitt davon, etwa eine Partition,
/// roh gelesen und beschrieben. Windows verlangt ganze Sektoren; Lesen an beliebiger Stelle geht
/// über einen sektorgenauen Zwischenpuffer. Lesefehler kommen als <see cref="IOException"/>.
/// </summary>
public sealed class DiskByteSource : IByteSource
{
    private const uint IoctlDiskGetLengthInfo = 0x0007405C;
    private const uint IoctlDiskUpdateProperties = 0x00070140;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(SafeFileHandle device, uint code, nint input, int inputSize,
        out long output, int outputSize, out int returned, nint overlapped);

    private readonly SafeFileHandle _handle;
    private readonly long _offset;

    public DiskByteSource(int disk, long offset, long length, int sectorSize, bool writable, string name, ByteSourceKind kind)
        : this(Open($@"\\.\PhysicalDrive{disk}", writable), offset, length, sectorSize, writable, name, kind)
    {
    }

    private DiskByteSource(SafeFileHandle handle, long offset, long length, int sectorSize, bool writable, string name,
        ByteSourceKind kind)
    {
        _handle = handle;
        _offset = offset;
        Length = length;
        SectorSize = sectorSize;
        CanWrite = writable;
        Name = name;
        Kind = kind;
    }

    /// <summary>Öffnet ein Volume (etwa eine Schattenkopie) nur lesend; die Länge meldet Windows.</summary>
    public static DiskByteSource OpenVolume(string devicePath, int sectorSize, string name)
    {
        var handle = Open(devicePath.TrimEnd('\\'), false);
        try
        {
            if (!DeviceIoControl(handle, IoctlDiskGetLengthInfo, 0, 0, out var length, sizeof(long), out _, 0))
                throw new IOException($"Die Größe von „{name}“ lässt sich nicht lesen (Windows-Fehler {Marshal.GetLastPInvokeError()}).");
            return new DiskByteSource(handle, 0, length, sectorSize, false, name, ByteSourceKind.Partition);
        }
        catch
        {
            handle.Dispose();
            throw;
        }
    }

    // Others keep the disk open (Explorer, the system itself); exclusive use comes from
    // taking it offline or locking its volumes, not from the share mode.
    private static SafeFileHandle Open(string path, bool writable) =>
        File.OpenHandle(path, FileMode.Open, writable ? FileAccess.ReadWrite : FileAccess.Read, FileShare.ReadWrite);

    public ByteSourceKind Kind { get; }
    public string Name { get; }
    public long Length { get; }
    public int SectorSize { get; }
    public bool CanWrite { get; }

    public int Read(long offset, Span<byte> buffer)
    {
        if (offset >= Length) return 0;
        var count = (int)Math.Min(buffer.Length, Length - offset);
        var position = _offset + offset;
        if (position % SectorSize == 0 && count % SectorSize == 0)
            return ReadWhole(_handle, position, buffer[..count]);
        // Example: 10 bytes at 1000 with 512-byte sectors read the sectors 512 to 1535.
        var start = position / SectorSize * SectorSize;
        var end = (position + count + SectorSize - 1) / SectorSize * SectorSize;
        var sectors = new byte[end - start];
        var got = ReadWhole(_handle, start, sectors);
        var usable = (int)Math.Clamp(got - (position - start), 0, count);
        sectors.AsSpan((int)(position - start), usable).CopyTo(buffer);
        return usable;
    }

    // Reads until the buffer is full or the handle gives no more; FileByteSource reads through it too.
    internal static int ReadWhole(SafeFileHandle handle, long position, Span<byte> buffer)
    {
        var done = 0;
        while (done < buffer.Length)
        {
            var n = RandomAccess.Read(handle, buffer[done..], position + done);
            if (n <= 0) break;
            done += n;
        }
        return done;
    }

    public void Write(long offset, ReadOnlySpan<byte> data)
    {
        if (!CanWrite) throw new InvalidOperationException("Nur zum Lesen geöffnet.");
        if (offset + data.Length > Length)
            throw new ArgumentOutOfRangeException(nameof(offset), "Schreiben über das Ende hinaus.");
        RandomAccess.Write(_handle, data, _offset + offset);
    }

    public void Flush() => RandomAccess.FlushToDisk(_handle);

    /// <summary>Lässt Windows die Partitionstabelle neu einlesen, nachdem sie überschrieben wurde.</summary>
    public void RefreshLayout() => DeviceIoControl(_handle, IoctlDiskUpdateProperties, 0, 0, out _, 0, out _, 0);

    public void Dispose() => _handle.Dispose();
}
