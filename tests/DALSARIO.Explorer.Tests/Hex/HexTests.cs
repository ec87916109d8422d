/*
 * Tests HexDocument editing, undo, chunked search and sector-wise saving with backups over
 * in-memory and file byte sources, and HexInput's parsing of offsets, hex patterns and text
 * patterns.
 */
using System.Text;
using DALSARIO.Explorer.Core.Hex;
using DALSARIO.Explorer.Hex;

namespace DALSARIO.Explorer.Tests.Hex;

public class HexTests
{
    [Fact]
    public void EditUndoAndSaveWholeSectorsWithBackup()
    {
        using var folder = new TempFolder();
        var disk = new MemoryByteSource(new byte[8 * 512]);
        disk.Data[600] = 0x11;
        using var document = new HexDocument(disk);

        document.SetByte(600, 0xAA);
        document.SetByte(2600, 0xCC);
        document.SetByte(601, 0xBB);
        // Undo reverts the latest edit, at 601, and returns its offset.
        Assert.Equal(601, document.Undo());
        document.SetByte(1030, 0xDD);

        // Writes cover whole 512-byte sectors. Edits at 600 and 1030 fall in sectors 1 and 2 and
        // merge into one 1024-byte write at 512; the edit at 2600 lies in sector 5, which starts
        // at 2560.
        Assert.Equal([(512L, 1024), (2560L, 512)], document.PendingWrites());
        Assert.Equal(0xAA, document.ReadByte(600));
        var backups = document.Save(folder.Path, TimeProvider.System);

        Assert.Equal(2, backups.Count);
        // One backup per pending write; the first starts at 512, so offset 600 is at index 88 and
        // still holds the old 0x11.
        Assert.Equal(0x11, File.ReadAllBytes(backups[0])[600 - 512]);
        // 601 is back to 0 after the undo.
        Assert.Equal([0xAA, 0x00], disk.Data[600..602]);
        Assert.Equal(0xDD, disk.Data[1030]);
        Assert.Equal(0xCC, disk.Data[2600]);
        Assert.False(document.IsModified);
    }

    [Fact]
    public void FindAcrossAChunkBoundaryInAFile()
    {
        using var folder = new TempFolder();
        var data = new byte[HexDocument.ChunkSize + 4096];
        "needle"u8.CopyTo(data.AsSpan(HexDocument.ChunkSize - 3));
        var path = Path.Combine(folder.Path, "daten.bin");
        File.WriteAllBytes(path, data);
        using var document = new HexDocument(new FileByteSource(path, writable: false));

        var hit = document.Find(HexInput.ParseHex("6e 65 65 64 6c 65")!, 0, null, CancellationToken.None);

        Assert.Equal(HexDocument.ChunkSize - 3, hit);
    }

    [Fact]
    public void TextSearchWithAndWithoutCase()
    {
        using var document = new HexDocument(new MemoryByteSource(Encoding.ASCII.GetBytes("xxxxABCxxxx")));

        Assert.Equal(4, document.Find(HexInput.Text("abc", caseSensitive: false), 0, null, CancellationToken.None));
        // The case-sensitive search finds no "abc" and returns null.
        Assert.Null(document.Find(HexInput.Text("abc", caseSensitive: true), 0, null, CancellationToken.None));
    }

    [Fact]
    public void OffsetsAndPatternsAreRead()
    {
        Assert.Equal(4096, HexInput.ParseOffset("0x1000", 512));
        // "S8" counts in sectors: 8 × 512 = 4096.
        Assert.Equal(4096, HexInput.ParseOffset("S8", 512));
        Assert.Null(HexInput.ParseOffset("S8", 1));
        Assert.Null(HexInput.ParseOffset("zwölf", 512));
        // A trailing single digit makes ParseHex return null.
        Assert.Null(HexInput.ParseHex("4D 5"));
    }
}
