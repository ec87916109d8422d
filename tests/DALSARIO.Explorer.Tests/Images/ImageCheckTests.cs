/*
 * Builds small images in memory and checks the verdict, problem and size that ImageChecker.Check
 * reports for each. Some images are whole, some are cut short, and one has a broken checksum. The
 * Jpeg and Png helpers assemble minimal files segment by segment, and Png writes each chunk
 * through Chunk.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using DALSARIO.Explorer.Core.Cloning;
using DALSARIO.Explorer.Core.Images;

namespace DALSARIO.Explorer.Tests.Images;

public class ImageCheckTests
{
    [Fact]
    public void EachDamageGetsItsVerdict()
    {
        // The header declares 10×10 pixels at 24 bits. Each 30-byte row pads to 32, so the pixels
        // need 320 bytes after the 54-byte header, but only 100 follow, which must count as
        // truncated.
        var bmp = new byte[54 + 100];
        "BM"u8.CopyTo(bmp);
        BinaryPrimitives.WriteInt32LittleEndian(bmp.AsSpan(10), 54);
        BinaryPrimitives.WriteInt32LittleEndian(bmp.AsSpan(14), 40);
        BinaryPrimitives.WriteInt32LittleEndian(bmp.AsSpan(18), 10);
        BinaryPrimitives.WriteInt32LittleEndian(bmp.AsSpan(22), 10);
        BinaryPrimitives.WriteUInt16LittleEndian(bmp.AsSpan(28), 24);
        byte[] gif = [.. "GIF89a"u8, 2, 0, 2, 0, 0, 0, 0, 0x2C, 0, 0, 0, 0, 2, 0, 2, 0, 0, 2, 2, 0x44, 0x01, 0, 0x3B];

        var truncatedBmp = ImageChecker.Check(bmp);
        Assert.Equal((ImageVerdict.Damaged, ImageProblem.Truncated), (truncatedBmp.Verdict, truncatedBmp.Problem));
        Assert.Equal(ImageVerdict.Good, ImageChecker.Check(gif).Verdict);

        var jpeg = Jpeg();
        Assert.Equal(ImageVerdict.Good, ImageChecker.Check(jpeg).Verdict);
        // Dropping the last two bytes removes the end-of-image marker, so the otherwise complete
        // stream reads as truncated.
        var cut = ImageChecker.Check(jpeg[..^2]);
        Assert.Equal((ImageVerdict.Damaged, ImageProblem.Truncated), (cut.Verdict, cut.Problem));

        var png = Png(16, 8);
        var good = ImageChecker.Check(png);
        Assert.Equal((ImageVerdict.Good, 16, 8), (good.Verdict, good.Width, good.Height));
        // Byte 29 is the first CRC byte of IHDR (8 signature bytes, then 4 length, 4 type and 13
        // data bytes). The data stays readable and only the checksum fails, which rates Flawed
        // rather than Damaged.
        png[29] ^= 0xFF;
        var badCrc = ImageChecker.Check(png);
        Assert.Equal((ImageVerdict.Flawed, ImageProblem.ChecksumError), (badCrc.Verdict, badCrc.Problem));
    }

    [Fact]
    public void PngCutInItsImageDataKeepsTheRowsBeforeTheCut()
    {
        // Random pixel bytes hardly compress, so cutting 4000 bytes from the IDAT leaves some rows
        // decodable but not all.
        var png = Png(64, 64, random: true);
        // IEND is a 12-byte chunk with no data, so this is where the IDAT chunk ends.
        var idatEnd = png.Length - 12;

        var result = ImageChecker.Check(png[..(idatEnd - 4000)]);

        Assert.Equal(ImageProblem.Truncated, result.Problem);
        Assert.InRange(result.IntactRows!.Value, 1, 63);
        Assert.Equal(ImageVerdict.Damaged, result.Verdict);
    }

    [Fact]
    public void JpegWithRestartMarkersCountsTheIntactRowsOfACut()
    {
        // 64×64 gray in 8×8 MCUs, a restart every 8 MCUs: one row of blocks per interval.
        var jpeg = Jpeg(restartEvery: 8, intervals: 8);
        // The only 0xD3 byte is the fourth restart marker, so the cut keeps intervals 0 to 3
        // whole: 4 intervals of 8 pixel rows give the 32 intact rows.
        var cut = jpeg.AsSpan(0, Array.LastIndexOf(jpeg, (byte)0xD3) + 1).ToArray();

        var result = ImageChecker.Check(cut);

        Assert.Equal(ImageProblem.Truncated, result.Problem);
        Assert.Equal(32, result.IntactRows);
    }

    private static byte[] Jpeg(int restartEvery = 0, int intervals = 1)
    {
        var side = (byte)(restartEvery == 0 ? 8 : 64);
        // SOI, then a baseline frame header with 8-bit precision, the side as height and width,
        // and one component sampled 1×1 using table 0.
        List<byte> bytes = [0xFF, 0xD8, 0xFF, 0xC0, 0, 11, 8, 0, side, 0, side, 1, 1, 0x11, 0];
        if (restartEvery > 0) bytes.AddRange([0xFF, 0xDD, 0, 4, 0, (byte)restartEvery]);
        bytes.AddRange([0xFF, 0xDA, 0, 8, 1, 1, 0, 0, 63, 0]);
        for (var i = 0; i < intervals; i++)
        {
            bytes.AddRange([0x12, 0x34, 0xFF, 0x00, 0x56]);
            // Restart markers cycle RST0 to RST7 between intervals, with none after the last one.
            if (i < intervals - 1) bytes.AddRange([0xFF, (byte)(0xD0 + i % 8)]);
        }
        bytes.AddRange([0xFF, 0xD9]);
        return [.. bytes];
    }

    private static byte[] Png(int width, int height, bool random = false)
    {
        // Each row is one filter byte followed by width × 3 RGB bytes; the loop below sets every
        // filter byte to 0 so that even random rows stay valid.
        var raw = new byte[(1 + width * 3) * height];
        if (random) new Random(3).NextBytes(raw);
        for (var row = 0; row < height; row++) raw[row * (1 + width * 3)] = 0;
        using var packed = new MemoryStream();
        using (var zlib = new ZLibStream(packed, CompressionLevel.Fastest)) zlib.Write(raw);
        var ihdr = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(ihdr, width);
        BinaryPrimitives.WriteInt32BigEndian(ihdr.AsSpan(4), height);
        ihdr[8] = 8;
        ihdr[9] = 2;
        using var png = new MemoryStream();
        png.Write([0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A]);
        Chunk(png, "IHDR", ihdr);
        Chunk(png, "IDAT", packed.ToArray());
        Chunk(png, "IEND", []);
        return png.ToArray();
    }

    private static void Chunk(Stream png, string type, byte[] data)
    {
        var chunk = new byte[12 + data.Length];
        BinaryPrimitives.WriteInt32BigEndian(chunk, data.Length);
        System.Text.Encoding.ASCII.GetBytes(type).CopyTo(chunk, 4);
        data.CopyTo(chunk, 8);
        // The CRC covers the type and data but not the length field, as PNG requires.
        BinaryPrimitives.WriteUInt32BigEndian(chunk.AsSpan(8 + data.Length), Crc32.Compute(chunk.AsSpan(4, 4 + data.Length)));
        png.Write(chunk);
    }
}
