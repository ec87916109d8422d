using System.Buffers.Binary;

namespace DALSARIO.Explorer.Core.Images;

/// <summary>
/// Checks a JPEG by its markers: image size from the frame header, the image data up to the next
/// marker, restart markers and the end of image (EOI). Restart markers let it count how many
/// rows are whole before a break.
/// </summary>
internal static class JpegChecker
{
    public static ImageCheckResult Check(byte[] data)
    {
        var zeroStart = ImageChecker.ZeroTailStart(data);
        var end = zeroStart >= 0 ? zeroStart : data.Length;
        int width = 0, height = 0, mcuWidth = 8, mcuHeight = 8, interval = 0, restarts = 0, scans = 0;
        var progressive = false;
        var position = 2;
        while (true)
        {
            // Fill bytes (FF FF …) may stand before any marker.
            while (position + 1 < end && data[position] == 0xFF && data[position + 1] == 0xFF) position++;
            if (position + 2 > end)
                return Cut(position);
            if (data[position] != 0xFF)
                return Broken(position);
            var marker = data[position + 1];
            if (marker == 0xD9)
                break;
            if (position + 4 > end)
                return Cut(position);
            var length = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(position + 2));
            if (length < 2)
                return Broken(position);
            if (position + 2 + length > end)
                return Cut(position);
            var segment = data.AsSpan(position + 4, length - 2);
            if (marker is >= 0xC0 and <= 0xCF and not 0xC4 and not 0xC8 and not 0xCC && segment.Length >= 6)
            {
                height = BinaryPrimitives.ReadUInt16BigEndian(segment[1..]);
                width = BinaryPrimitives.ReadUInt16BigEndian(segment[3..]);
                progressive = marker is 0xC2 or 0xC6 or 0xCA or 0xCE;
                // An interleaved MCU spans the largest sampling factors; one component is one block.
                int components = segment[5], h = 1, v = 1;
                for (var c = 0; c < components && 8 + 3 * c <= segment.Length; c++)
                {
                    h = Math.Max(h, segment[7 + 3 * c] >> 4);
                    v = Math.Max(v, segment[7 + 3 * c] & 0x0F);
                }
                (mcuWidth, mcuHeight) = components > 1 ? (8 * h, 8 * v) : (8, 8);
            }
            else if (marker == 0xDD && segment.Length >= 2)
                interval = BinaryPrimitives.ReadUInt16BigEndian(segment);
            position += 2 + length;
            if (marker != 0xDA)
                continue;
            if (width == 0 || height == 0)
                return Broken(position);
            // Entropy-coded data runs to the next marker; FF 00 is a data byte, FF D0–D7 a restart.
            scans++;
            while (true)
            {
                if (position + 1 >= end)
                    return Cut(position);
                if (data[position] == 0xFF && data[position + 1] != 0x00 && data[position + 1] != 0xFF)
                {
                    if (data[position + 1] is >= 0xD0 and <= 0xD7)
                    {
                        if (scans == 1) restarts++;
                        position += 2;
                        continue;
                    }
                    break;
                }
                position++;
            }
        }

        if (width == 0 || height == 0)
            return Broken(position);
        // Every restart interval but the last ends on a marker; fewer markers mean lost stretches.
        var mcus = (long)((width + mcuWidth - 1) / mcuWidth) * ((height + mcuHeight - 1) / mcuHeight);
        var expected = interval > 0 ? (mcus + interval - 1) / interval - 1 : 0;
        if (!progressive && restarts < expected)
        {
            var kept = (restarts + 1.0) / (expected + 1);
            return Result(ImageProblem.RestartMissing, kept, null, null);
        }
        return new ImageCheckResult("JPEG", width, height, ImageVerdict.Good, ImageProblem.None, 1.0, height);

        // Cut short: the rows of the whole restart intervals of the first scan are intact.
        ImageCheckResult Cut(long at)
        {
            var problem = zeroStart >= 0 ? ImageProblem.ZerosAtEnd : ImageProblem.Truncated;
            if (width == 0 || height == 0)
                return Broken(at);
            if (scans == 0 || interval == 0 || progressive || scans > 1)
                return Result(problem, scans > 1 ? 1.0 : null, null, at);
            var perRow = (width + mcuWidth - 1) / mcuWidth;
            var rows = (int)Math.Min(height, (long)restarts * interval / perRow * mcuHeight);
            return Result(problem, (double)rows / height, rows, at);
        }

        ImageCheckResult Broken(long at) => width == 0 || height == 0
            ? new ImageCheckResult("JPEG", 0, 0, ImageVerdict.Unreadable, ImageProblem.HeaderBroken, 0, ProblemOffset: at)
            : Result(ImageProblem.DataError, null, null, at);

        ImageCheckResult Result(ImageProblem problem, double? intact, int? rows, long? at) =>
            new("JPEG", width, height, ImageCheckResult.Judge(intact, problem), problem, intact, rows, at);
    }
}
