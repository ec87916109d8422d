using System.Buffers.Binary;
using System.IO.Compression;
using DALSARIO.Explorer.Core.Cloning;

namespace DALSARIO.Explorer.Core.Images;

/// <summary>
/// Checks a PNG by its chunks: header (IHDR), each chunk's checksum, the image data (IDAT)
/// through zlib and the end (IEND). The rows the image data yields are what is preserved.
/// </summary>
internal static class PngChecker
{
    public static ReadOnlySpan<byte> Signature => [0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A];

    public static ImageCheckResult Check(byte[] data)
    {
        // IHDR is the first chunk: 8 bytes of length and type, 13 of data, 4 of CRC.
        if (data.Length < 33 || !data.AsSpan(12, 4).SequenceEqual("IHDR"u8))
            return new ImageCheckResult("PNG", 0, 0, ImageVerdict.Unreadable, ImageProblem.HeaderBroken, 0);
        var width = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16));
        var height = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(20));
        int depth = data[24], color = data[25], interlace = data[28];
        var channels = color switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => 0 };
        if (width <= 0 || height <= 0 || channels == 0 || depth == 0)
            return new ImageCheckResult("PNG", Math.Max(0, width), Math.Max(0, height), ImageVerdict.Unreadable, ImageProblem.HeaderBroken, 0);

        var zeroStart = ImageChecker.ZeroTailStart(data);
        var end = zeroStart >= 0 ? zeroStart : data.Length;
        var problem = ImageProblem.None;
        long? problemAt = null;
        using var idat = new MemoryStream();
        var position = 8;
        var sawEnd = false;
        while (!sawEnd)
        {
            // A chunk that does not fit is where the file was cut: short, or padded with zeros.
            var length = position + 8 <= end ? BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(position)) : uint.MaxValue;
            if (length > (long)end - position - 12)
            {
                Note(zeroStart >= 0 ? ImageProblem.ZerosAtEnd : ImageProblem.Truncated, position);
                // The image data that is there still counts towards what survived.
                if (length != uint.MaxValue && data.AsSpan(position + 4, 4).SequenceEqual("IDAT"u8))
                    idat.Write(data, position + 8, Math.Max(0, end - position - 8));
                break;
            }
            var type = data.AsSpan(position + 4, 4);
            var body = data.AsSpan(position + 8, (int)length);
            if (Crc32.Compute(data.AsSpan(position + 4, (int)length + 4)) != BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(position + 8 + (int)length)))
                Note(ImageProblem.ChecksumError, position);
            if (type.SequenceEqual("IDAT"u8)) idat.Write(body);
            sawEnd = type.SequenceEqual("IEND"u8);
            position += (int)length + 12;
        }

        // Each row is one filter byte and its pixels; an interlaced image is seven smaller passes.
        long RowBytes(long pixels) => pixels == 0 ? 0 : 1 + (pixels * channels * depth + 7) / 8;
        long expected = 0;
        if (interlace == 0)
            expected = RowBytes(width) * height;
        else
            foreach (var (x0, y0, dx, dy) in new[] { (0, 0, 8, 8), (4, 0, 8, 8), (0, 4, 4, 8), (2, 0, 4, 4), (0, 2, 2, 4), (1, 0, 2, 2), (0, 1, 1, 2) })
                expected += RowBytes((width - x0 + dx - 1) / dx) * ((height - y0 + dy - 1) / dy);
        idat.Position = 0;
        long inflated = 0;
        try
        {
            using var zlib = new ZLibStream(idat, CompressionMode.Decompress);
            var buffer = new byte[81920];
            int n;
            while (inflated < expected && (n = zlib.Read(buffer)) > 0) inflated += n;
        }
        catch (InvalidDataException)
        {
            Note(ImageProblem.DataError, null);
        }
        if (inflated < expected && problem == ImageProblem.None) Note(ImageProblem.DataError, null);

        var intact = Math.Min(1.0, (double)inflated / expected);
        // Rows can only be counted top down when the image is not interlaced.
        int? rows = interlace == 0 ? (int)Math.Min(height, inflated / RowBytes(width)) : null;
        return new ImageCheckResult("PNG", width, height, ImageCheckResult.Judge(intact, problem), problem, intact,
            rows, problemAt);

        // The most telling problem is the cause (ImageProblem's order); the others follow from it.
        void Note(ImageProblem found, long? at)
        {
            if (problem != ImageProblem.None && problem <= found) return;
            problem = found;
            problemAt = at;
        }
    }
}
