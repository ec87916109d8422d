/*
 * Reads a whole file into memory and sniffs its leading bytes to pick a format. JPEG and PNG go to
 * their own checkers, while GIF and BMP are checked here by reading header fields and measuring
 * how much data follows them. Input that is empty or zero at the start is reported as Empty. TIFF,
 * WebP and HEIC signatures are recognised but reported as Unchecked, and anything else is
 * NotAnImage. Damaged GIF and BMP verdicts come from ImageCheckResult.Judge, using the problem
 * and, when measured, the surviving fraction.
 */
using System.Buffers.Binary;

namespace DALSARIO.Explorer.Core.Images;

/// <summary>
/// Checks image files for damage without decoding them. Reading the container structure
/// directly lets damage be located.
/// </summary>
public static class ImageChecker
{
    public static readonly IReadOnlySet<string> Extensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".jpe", ".jfif", ".png", ".gif", ".bmp", ".dib", ".tif", ".tiff", ".webp", ".heic", ".heif",
    };

    /// <summary>
    /// Only the extension is compared, case-insensitively; the file content is not examined.
    /// </summary>
    public static bool IsImage(string path) => Extensions.Contains(Path.GetExtension(path));

    public static ImageCheckResult Check(string path)
    {
        byte[] data;
        try
        {
            data = File.ReadAllBytes(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Read failures become an Unreadable result carrying the exception message; other
            // exception types still propagate.
            return new ImageCheckResult("", 0, 0, ImageVerdict.Unreadable, ImageProblem.ReadError, null, Detail: ex.Message);
        }
        return Check(data);
    }

    public static ImageCheckResult Check(byte[] data)
    {
        if (data.Length == 0)
        {
            return new ImageCheckResult("", 0, 0, ImageVerdict.Unreadable, ImageProblem.Empty, 0);
        }
        // Only the first 4096 bytes are tested, so a file whose first 4096 bytes are zero counts
        // as Empty even if later bytes are not.
        if (IsZeros(data, 0, Math.Min(data.Length, 4096)))
        {
            return new ImageCheckResult("", 0, 0, ImageVerdict.Unreadable, ImageProblem.Empty, 0);
        }
        // Each signature test checks the length first, so inputs too short for one signature fall
        // through to the next test.
        if (data.Length >= 3 && data[0] == 0xFF && data[1] == 0xD8 && data[2] == 0xFF)
        {
            return JpegChecker.Check(data);
        }
        if (data.Length >= 8 && data.AsSpan(0, 8).SequenceEqual(PngChecker.Signature))
        {
            return PngChecker.Check(data);
        }
        if (data.Length >= 6 && (data.AsSpan(0, 6).SequenceEqual("GIF87a"u8) || data.AsSpan(0, 6).SequenceEqual("GIF89a"u8)))
        {
            return CheckGif(data);
        }
        if (data.Length >= 2 && data[0] == (byte) 'B' && data[1] == (byte) 'M')
        {
            return CheckBmp(data);
        }

        // A recognised but unsupported format gets a null intact fraction, because nothing was
        // measured; a non-image gets 0.
        return IsKnownUnchecked(data, out var format)
            ? new ImageCheckResult(format, 0, 0, ImageVerdict.Unchecked, ImageProblem.Unsupported, null)
            : new ImageCheckResult("", 0, 0, ImageVerdict.Unreadable, ImageProblem.NotAnImage, 0);
    }

    private static bool IsKnownUnchecked(byte[] data, out string format)
    {
        format = "";
        // Accepts either the little-endian "II" mark or the big-endian "MM" mark.
        if (data.Length >= 4 && ((data[0] == 0x49 && data[1] == 0x49 && data[2] == 0x2A) || (data[0] == 0x4D && data[1] == 0x4D && data[3] == 0x2A)))
        {
            format = "TIFF";
        }
        else if (data.Length >= 12 && data.AsSpan(0, 4).SequenceEqual("RIFF"u8) && data.AsSpan(8, 4).SequenceEqual("WEBP"u8))
        {
            format = "WebP";
        }
        else if (data.Length >= 12 && data.AsSpan(4, 4).SequenceEqual("ftyp"u8))
        {
            format = "HEIC";
        }
        return format.Length > 0;
    }

    private static ImageCheckResult CheckGif(byte[] data)
    {
        if (data.Length < 13)
        {
            return new ImageCheckResult("GIF", 0, 0, ImageVerdict.Unreadable, ImageProblem.HeaderBroken, 0);
        }
        var width = BitConverter.ToUInt16(data, 6);
        var height = BitConverter.ToUInt16(data, 8);
        // A zero run of at least 512 bytes is skipped before looking for the 0x3B trailer. For
        // example, a file ending in 0x3B plus 600 zeros is Good, but with only 100 zeros the last
        // byte is 0 and it counts as Truncated.
        var zeroStart = ZeroTailStart(data);
        var end = zeroStart >= 0 ? zeroStart : data.Length;
        if (end > 0 && data[end - 1] == 0x3B)
        {
            return new ImageCheckResult("GIF", width, height, ImageVerdict.Good, ImageProblem.None, 1.0);
        }
        var problem = zeroStart >= 0 ? ImageProblem.ZerosAtEnd : ImageProblem.Truncated;
        // With a null fraction, Judge returns Damaged for both problems, and ProblemOffset marks
        // where the meaningful data stops.
        return new ImageCheckResult("GIF", width, height, ImageCheckResult.Judge(null, problem), problem, null, ProblemOffset: end);
    }

    private static ImageCheckResult CheckBmp(byte[] data)
    {
        if (data.Length < 30)
        {
            return new ImageCheckResult("BMP", 0, 0, ImageVerdict.Unreadable, ImageProblem.HeaderBroken, 0);
        }
        // The pixel data offset is at byte 10 and the DIB header size is at byte 14.
        var offset = BitConverter.ToInt32(data, 10);
        var headerSize = BitConverter.ToInt32(data, 14);
        int width, height, bits;
        // The 12-byte core header stores 16-bit dimensions at different offsets from the larger
        // headers.
        if (headerSize == 12)
        {
            width = BitConverter.ToUInt16(data, 18);
            height = BitConverter.ToUInt16(data, 20);
            bits = BitConverter.ToUInt16(data, 24);
        }
        else if (headerSize >= 40 && data.Length >= 54)
        {
            width = BitConverter.ToInt32(data, 18);
            // A negative height marks top-down row order, so the absolute value gives the row
            // count.
            height = Math.Abs(BitConverter.ToInt32(data, 22));
            bits = BitConverter.ToUInt16(data, 28);
            // Compressed formats need a decoder to measure what survived.
            var compression = BitConverter.ToInt32(data, 30);
            if (compression != 0 && compression != 3)
            {
                return new ImageCheckResult("BMP", width, height, ImageVerdict.Unchecked, ImageProblem.Unsupported, null);
            }
        }
        else
        {
            return new ImageCheckResult("BMP", 0, 0, ImageVerdict.Unreadable, ImageProblem.HeaderBroken, 0);
        }
        if (width <= 0 || height <= 0 || bits <= 0 || offset < 14 || offset > data.Length)
        {
            return new ImageCheckResult("BMP", Math.Max(0, width), Math.Max(0, height), ImageVerdict.Unreadable, ImageProblem.HeaderBroken, 0);
        }
        // Each row is padded to a multiple of 4 bytes. For example, width 10 at 24 bits gives 32
        // bytes per row, so height 5 needs 160 bytes.
        var needed = ((long) width * bits + 31) / 32 * 4 * height;
        var available = data.Length - offset;
        if (available >= needed)
        {
            return new ImageCheckResult("BMP", width, height, ImageVerdict.Good, ImageProblem.None, 1.0);
        }
        // The header check above makes needed positive. With 160 needed, 40 available gives 0.25,
        // which is Damaged, while 8 available gives 0.05, which is MostlyLost.
        var intact = (double) available / needed;
        return new ImageCheckResult("BMP", width, height, ImageCheckResult.Judge(intact, ImageProblem.Truncated), ImageProblem.Truncated, intact, ProblemOffset: data.Length);
    }

    /// <summary>
    /// Index where the run of zero bytes at the end of the file begins.
    /// Returns -1 when there is no such run of at least <paramref name="minimum"/> bytes.
    /// </summary>
    internal static int ZeroTailStart(byte[] data, int minimum = 512)
    {
        // If every byte is zero, LastIndexOfAnyExcept returns -1, so start is 0. For example, a
        // 1000-byte file whose last non-zero byte is at 399 gives start 400 and a run of 600.
        var start = data.AsSpan().LastIndexOfAnyExcept((byte) 0) + 1;
        return data.Length - start >= minimum ? start : -1;
    }

    internal static bool IsZeros(byte[] data, int start, int end)
    {
        // An empty range counts as all zeros.
        return data.AsSpan(start, end - start).IndexOfAnyExcept((byte) 0) < 0;
    }
}
