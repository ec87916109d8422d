/*
 * MemoryByteSource serves a byte array as a disk for code that reads through IByteSource, with
 * sector read failures and refused writes on demand. NtfsImage builds real NTFS volume images with
 * the ntfs-3g tools for such tests to read.
 */
using DALSARIO.Explorer.Core.Hex;

namespace DALSARIO.Explorer.Tests;

/// <summary>An in-memory disk for the tests; reads touching a sector listed in Failing throw IOException,
/// and with RefuseWrites every write throws as Windows does.</summary>
public sealed class MemoryByteSource(byte[] data, int sectorSize = 512) : IByteSource
{
    public byte[] Data => data;
    public HashSet<long> Failing { get; } = [];
    public bool RefuseWrites { get; init; }
    public ByteSourceKind Kind => ByteSourceKind.Disk;
    public string Name => "Speicher";
    public long Length => data.Length;
    public int SectorSize => sectorSize;
    public bool CanWrite => true;

    public int Read(long offset, Span<byte> buffer)
    {
        // The count is clamped to the bytes left, and is 0 at or past the end.
        var count = (int)Math.Max(0, Math.Min(buffer.Length, data.Length - offset));
        // Sector s covers s × sectorSize up to (s + 1) × sectorSize, and a read fails when that
        // overlaps offset up to offset + count. With 512-byte sectors and Failing = {2}, reading
        // 100 bytes at 1000 fails because 1024 < 1100 and 1536 > 1000.
        if (Failing.Any(s => s * sectorSize < offset + count && (s + 1) * sectorSize > offset))
            throw new IOException("Sektor nicht lesbar.");
        // Math.Min keeps the start index in range for reads past the end, where count is 0.
        data.AsSpan((int)Math.Min(offset, data.Length), count).CopyTo(buffer);
        return count;
    }

    public void Write(long offset, ReadOnlySpan<byte> bytes)
    {
        if (RefuseWrites) throw new UnauthorizedAccessException("Zugriff verweigert.");
        bytes.CopyTo(data.AsSpan((int)offset));
    }
    public void Flush() { }
    public void Dispose() { }
}

/// <summary>NTFS images made by Debian's ntfs-3g (mkntfs, ntfscp).</summary>
public static class NtfsImage
{
    /// <summary>A fresh NTFS volume of <paramref name="megabytes"/> MiB with the given files copied into its root.</summary>
    public static byte[] Create(TempFolder folder, int megabytes, params (string Name, byte[] Content)[] files)
    {
        var image = Path.Combine(folder.Path, "ntfs.img");
        using (var stream = File.Create(image)) stream.SetLength(megabytes * 1024L * 1024);
        // -F lets mkntfs format a plain file, -q and -Q make it quiet and quick, and the volume
        // gets 512-byte sectors and 4096-byte clusters.
        Run("mkntfs", "-F", "-q", "-Q", "-s", "512", "-c", "4096", image);
        foreach (var (name, content) in files)
        {
            var file = Path.Combine(folder.Path, name);
            File.WriteAllBytes(file, content);
            Run("ntfscp", "-f", image, file, name);
        }
        var bytes = File.ReadAllBytes(image);
        File.Delete(image);
        return bytes;
    }

    private static void Run(string tool, params string[] args)
    {
        // Looks in the usual sbin and bin folders first, then falls back to the bare name for a
        // PATH lookup.
        var path = new[] { "/usr/sbin/", "/sbin/", "/usr/bin/" }.Select(d => d + tool).FirstOrDefault(File.Exists) ?? tool;
        var start = new System.Diagnostics.ProcessStartInfo(path) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) start.ArgumentList.Add(a);
        using var process = System.Diagnostics.Process.Start(start)!;
        // Reading stderr in the background while stdout is read to its end avoids a hang when
        // either pipe fills.
        var error = process.StandardError.ReadToEndAsync();
        process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0) throw new InvalidOperationException($"{tool}: {error.Result}");
    }
}
