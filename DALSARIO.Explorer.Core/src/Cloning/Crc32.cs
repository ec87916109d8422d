using System.Linq;

namespace DALSARIO.Explorer.Core.Cloning;

/// <summary>
/// CRC-32 (IEEE, wie PNG, ZIP, gzip) für den Prüfwert im GPT-Kopf; die Tabelle wird einmal gerechnet.
/// </summary>
internal static class Crc32
{
    /// <summary>
    /// Reflected polynomial 0xEDB88320, computed once when the type is first used.
    /// </summary>
    private static readonly uint[] Table = Enumerable.Range(0, 256).Select(n =>
    {
        var c = (uint)n;
        for (var k = 0; k < 8; k++)
            c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
        return c;
    }).ToArray();

    public static uint Compute(ReadOnlySpan<byte> data) =>
        // The final inversion makes empty input give 0.
        Update(0xFFFFFFFFu, data) ^ 0xFFFFFFFF;

    /// <summary>The table step alone, from a given start value and without inversion.</summary>
    public static uint Update(uint crc, ReadOnlySpan<byte> data)
    {
        foreach (var b in data)
            crc = Table[(crc ^ b) & 0xFF] ^ (crc >> 8);
        return crc;
    }
}
