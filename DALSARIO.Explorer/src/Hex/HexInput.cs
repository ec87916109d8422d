using System.Globalization;
using System.Text;

namespace DALSARIO.Explorer.Hex;

/// <summary>Ein Suchmuster: die Bytes und ob Groß-/Kleinschreibung zählt (nur bei Text).</summary>
public sealed record HexPattern(byte[] Bytes, bool CaseSensitive = true);

/// <summary>Stand einer laufenden Suche: bis wohin von wie vielen Bytes gelesen ist.</summary>
public sealed record HexSearchProgress(long Offset, long Length);

/// <summary>Liest die Eingaben des Hex-Fensters: Sprungziel und Suchmuster.</summary>
public static class HexInput
{
    /// <summary>
    /// Offset as decimal ("4096"), hexadecimal ("0x1000") or, on a sector device, as a
    /// sector ("S8" is 8 × sector size). Null when the text is none of these.
    /// </summary>
    public static long? ParseOffset(string text, int sectorSize)
    {
        var value = text.Trim().Replace(" ", "", StringComparison.Ordinal);
        if (sectorSize > 1 && (value.StartsWith('S') || value.StartsWith('s')))
            return long.TryParse(value[1..], NumberStyles.None, CultureInfo.InvariantCulture, out var sector)
                && sector <= long.MaxValue / sectorSize ? sector * sectorSize : null;
        if (value.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            return ParseHexNumber(value[2..]);
        return long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var offset) ? offset : null;

        static long? ParseHexNumber(string digits) =>
            long.TryParse(digits, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var number) ? number : null;
    }

    /// <summary>Hex-Bytes wie „4D 5A 90“ oder „4d5a90“; null bei leerer oder falscher Eingabe.</summary>
    public static HexPattern? ParseHex(string text)
    {
        var digits = string.Concat(text.Where(c => !char.IsWhiteSpace(c)));
        if (digits.Length == 0 || digits.Length % 2 != 0 || !digits.All(Uri.IsHexDigit))
            return null;
        return new HexPattern(Convert.FromHexString(digits));
    }

    /// <summary>Text als UTF-8-Bytes; ohne Groß-/Kleinschreibung gelten A–Z und a–z gleich.</summary>
    public static HexPattern Text(string text, bool caseSensitive)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        if (!caseSensitive)
            HexDocument.FoldCase(bytes);
        return new HexPattern(bytes, caseSensitive);
    }
}
