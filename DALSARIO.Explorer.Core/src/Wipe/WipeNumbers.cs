using System.Globalization;
using System.Text.RegularExpressions;

namespace DALSARIO.Explorer.Core.Wipe;

/// <summary>
/// Die Blattnummer eines Löschprotokolls: ein Kürzel aus Jahr,
/// Arbeitsplatz und laufender Nummer (L26‑A0008).
/// </summary>
public static partial class WipeNumbers
{
    public const char DefaultLetter = 'A';

    /// <summary>
    /// Two year digits, one capital letter and at least four sequence digits; longer sequences
    /// still parse.
    /// </summary>
    [GeneratedRegex(@"^L(?<jahr>\d{2})-(?<pc>[A-Z])(?<nr>\d{4,})$", RegexOptions.CultureInvariant)]
    private static partial Regex Pattern();

    /// <summary>
    /// Example: Format(2026, 'a', 8) gives "L26-A0008", and a sequence of 12345 gives five digits.
    /// </summary>
    public static string Format(int year, char letter, int sequence) =>
        string.Create(CultureInfo.InvariantCulture,
            $"L{year % 100:00}-{char.ToUpperInvariant(letter)}{sequence:0000}");

    public static (int Year, char Letter, int Sequence)? Parse(string number)
    {
        var m = Pattern().Match(number);
        return m.Success
            ? (int.Parse(m.Groups["jahr"].Value, CultureInfo.InvariantCulture),
               m.Groups["pc"].Value[0],
               int.Parse(m.Groups["nr"].Value, CultureInfo.InvariantCulture))
            : null;
    }

    public static bool IsValidLetter(char letter) => letter is >= 'A' and <= 'Z';

    /// <summary>
    /// Vergibt die Nummern unter diesem Kürzel weiter. Was schon die
    /// Liste der Bestätigungen trägt, bleibt unberührt – ein
    /// Aktualisieren ändert keine Blattnummer. Ein anderes Kürzel
    /// beginnt die Reihe neu.
    /// </summary>
    public static IReadOnlyList<WipeRecord> Assign(
        IEnumerable<WipeRecord> existing,
        IEnumerable<WipeRecord> records,
        char letter)
    {
        // An invalid letter falls back to 'A' rather than throwing.
        letter = char.ToUpperInvariant(letter);
        if (!IsValidLetter(letter))
            letter = DefaultLetter;

        // Die höchste vorhandene Nummer je Jahr unter diesem Kürzel.
        var last = new Dictionary<int, int>();
        foreach (var record in existing)
        {
            var parsed = Parse(record.Number);
            // Unparseable numbers and other letters are skipped, so a new letter starts again at
            // 1.
            if (parsed is { } n && n.Letter == letter)
                last[n.Year] = Math.Max(last.GetValueOrDefault(n.Year), n.Sequence);
        }

        var result = new List<WipeRecord>();

        // In Startreihenfolge, damit Vorgänge, die nacheinander
        // starten, auch nacheinander nummeriert werden.
        foreach (var record in records.OrderBy(r => r.Started))
        {
            if (record.Number.Length > 0)
            {
                result.Add(record);
                continue;
            }

            // Keyed by the two-digit local year, as Parse returns it; a new year restarts at 1,
            // e.g. L27-A0001.
            var year = record.Started.ToLocalTime().Year % 100;
            // After L26-A0007 the next number is L26-A0008.
            var sequence = last.GetValueOrDefault(year) + 1;
            last[year] = sequence;

            result.Add(record with { Number = Format(year, letter, sequence) });
        }
        return result;
    }
}
