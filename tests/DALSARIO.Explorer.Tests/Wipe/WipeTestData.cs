using DALSARIO.Explorer.Core.Hex;
using DALSARIO.Explorer.Core.Smart;
using DALSARIO.Explorer.Core.Wipe;

namespace DALSARIO.Explorer.Tests.Wipe;

/// <summary>A disk held in memory; a source that refuses writes throws as Windows does.</summary>
internal sealed class MemoryDisk(byte[] bytes, int sectorSize = 512, bool refuseWrites = false) : IByteSource
{
    public byte[] Bytes { get; } = bytes;
    public ByteSourceKind Kind => ByteSourceKind.Disk;
    public string Name => "memory";
    public long Length => Bytes.Length;
    public int SectorSize => sectorSize;
    public bool CanWrite => true;

    public int Read(long offset, Span<byte> buffer)
    {
        var count = (int)Math.Clamp(Length - offset, 0, buffer.Length);
        Bytes.AsSpan((int)offset, count).CopyTo(buffer);
        return count;
    }

    public void Write(long offset, ReadOnlySpan<byte> data)
    {
        if (refuseWrites) throw new UnauthorizedAccessException("Zugriff verweigert.");
        data.CopyTo(Bytes.AsSpan((int)offset));
    }

    public void Flush() { }
    public void Dispose() { }
}

internal static class WipeTestData
{
    public static WipeRecord Record(DateTimeOffset started, WipeResult result = WipeResult.Erased, string serial = "WD-1") => new(
        Guid.NewGuid(), started, started.AddMinutes(40), "Muster KG", "", "Max", "WS01", "DALSARIO.Explorer",
        new WipeDisk("WDC WD800JD", serial, "06.01D06", "SATA", "HDD", 80_026_361_856L, 512),
        new WipeSmart(SmartAssessment.Good, 41234, 1204, 31, null, 0, 0, 0, []),
        "Datenträger", "Nullen", true, result, 80_026_361_856L, 0, "");
}
