/*
 * Guesses a device's production year, preferring a match on the processor name and falling back to
 * the first four characters of the BIOS date. From calls Processor, which tries the Core Ultra,
 * Core i, Core 2 and Ryzen patterns in turn and returns at the first one that matches. Each result
 * carries the year, a basis label and a generation text.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace DALSARIO.Explorer.Core.Inventory;

/// <summary>
/// Estimates the production year from the processor generation or the BIOS date.
/// A generation/BIOS match is never represented as an exact manufacturing week.
/// </summary>
public static partial class ManufactureEstimate
{
    public sealed record Estimate(int Year, string Basis, string Generation);

    public static Estimate? From(string? processor, string? biosDate)
    {
        var cpu = Processor(processor);
        if (cpu is not null) return cpu;
        // NumberStyles.None accepts digits only, so a date such as 2019-05-14 gives 2019, while a
        // sign or leading space fails; years outside 1991 to 2099 are rejected.
        if (biosDate is { Length: >= 4 } &&
            int.TryParse(biosDate.AsSpan(0, 4), NumberStyles.None, CultureInfo.InvariantCulture, out var year) &&
            year is > 1990 and < 2100)
        {
            return new Estimate(year, "BIOS", "");
        }
        return null;
    }

    public static Estimate? Processor(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;

        var core = CoreUltra().Match(name);
        if (core.Success)
        {
            // The first digit of the three-digit model picks the series: Ultra 7 155H gives 1 and
            // 2023, Ultra 7 258V gives 2 and 2024.
            var series = core.Groups["n"].Value[0] - '0';
            return new Estimate(series >= 2 ? 2024 : 2023, "cpu", $"Core Ultra Serie {series}");
        }

        var intel = CoreI().Match(name);
        if (intel.Success)
        {
            var model = intel.Groups["n"].Value;
            // Five digits, or four starting with 1, take the first two as the generation (i7-10700
            // gives 10, i5-1135G7 gives 11); other four-digit models take the first digit (i7-4790
            // gives 4); three digits count as generation 1.
            var gen = model.Length >= 5 || (model.Length == 4 && model[0] == '1')
                ? int.Parse(model[..2], CultureInfo.InvariantCulture)
                : model.Length == 4
                    ? model[0] - '0'
                    : 1;
            var year = gen switch
            {
                1 => 2010,
                2 => 2011,
                3 => 2012,
                4 => 2013,
                5 or 6 => 2015,
                7 => 2016,
                8 => 2017,
                9 => 2018,
                10 => 2019,
                11 => 2020,
                12 => 2021,
                13 => 2022,
                14 => 2023,
                _ => (int?)null
            };
            // An unlisted generation returns null here without trying the Core 2 or Ryzen checks.
            return year is null ? null : new Estimate(year.Value, "cpu", $"{gen}. Gen.");
        }

        if (name.Contains("Core(TM)2", StringComparison.OrdinalIgnoreCase) ||
            name.Contains("Core 2", StringComparison.OrdinalIgnoreCase))
        {
            return new Estimate(2006, "cpu", "Core 2");
        }

        var ryzen = Ryzen().Match(name);
        if (ryzen.Success)
        {
            // The first digit of the four-digit model is the generation, so Ryzen 7 5800X gives 5
            // and 2020.
            var gen = ryzen.Groups["n"].Value[0] - '0';
            var year = gen switch
            {
                1 => 2017,
                2 => 2018,
                3 => 2019,
                4 or 5 => 2020,
                6 or 7 => 2022,
                8 or 9 => 2024,
                _ => (int?)null
            };
            return year is null ? null : new Estimate(year.Value, "cpu", $"Ryzen {gen}000");
        }
        return null;
    }

    [GeneratedRegex(@"Core\(?T?M?\)?\s+Ultra\s+\d\s+(?<n>\d)\d{2}", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex CoreUltra();
    [GeneratedRegex(@"\bi[3579]-(?<n>\d{3,5})", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex CoreI();
    [GeneratedRegex(@"Ryzen\s+(?:AI\s+)?(?:Threadripper\s+)?(?:PRO\s+)?\d?\s*(?:PRO\s+)?(?<n>\d)\d{3}", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex Ryzen();
}
