using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DALSARIO.Explorer.Core.Inventory;

/// <summary>Ein Eintrag in der Inventurliste der Werkstatt: die Nummer, der die Fotos gelten.</summary>
public sealed record InventoryRecord(
	string Number,
	DateTimeOffset Created,
	string? Article,
	string? Operator,
	string Status,
	InventoryReport Report)
{
	/// <summary>
	/// A copy, so the compact shared options used for the store file stay unindented.
	/// </summary>
	private static readonly JsonSerializerOptions Indented = new(InventoryReport.Json) { WriteIndented = true };
	public string ToExportJson() => JsonSerializer.Serialize(
		new { Number, Created, Article, Operator, Status, Report }, Indented);
}

/// <summary>
/// Nummernvergabe als eigene Zählung der Werkstatt: Jahr, Buchstabe und laufende Nummer.
/// </summary>
public static partial class InventoryNumbers
{
	/// <summary>
	/// The number group takes four or more digits, so numbers above 9999 still match and keep
	/// counting.
	/// </summary>
	[GeneratedRegex(@"^I(?<jahr>\d{2})-(?<pc>[A-Z])(?<nr>\d{4,})$", RegexOptions.CultureInvariant)]
	private static partial Regex Pattern();

	/// <summary>
	/// The year is cut to two digits and the sequence padded to at least four, for example 2025,
	/// 'a', 7 gives "I25-A0007".
	/// </summary>
	public static string Format(int year, char letter, int sequence)
		=> string.Create(System.Globalization.CultureInfo.InvariantCulture,
			$"I{year % 100:00}-{char.ToUpperInvariant(letter)}{sequence:0000}");

	public static string Next(IEnumerable<InventoryRecord> existing, char letter, DateTimeOffset now)
	{
		letter = char.ToUpperInvariant(letter);
		// A letter that fails this check falls back to 'A'.
		if (!Wipe.WipeNumbers.IsValidLetter(letter))
		{
			letter = 'A';
		}

		var year = now.Year % 100;
		// Only entries of the same two-digit year and letter count, and other formats are skipped.
		// With none, the maximum is 0, so each year starts again at 1.
		var last = existing
			.Select(r => Pattern().Match(r.Number))
			.Where(m => m.Success
				&& int.Parse(m.Groups["jahr"].Value, System.Globalization.CultureInfo.InvariantCulture) == year
				&& m.Groups["pc"].Value[0] == letter)
			.Select(m => int.Parse(m.Groups["nr"].Value, System.Globalization.CultureInfo.InvariantCulture))
			.DefaultIfEmpty(0)
			.Max();
		// Gaps are not refilled: from I25-A0003 and I25-A0007 the next is I25-A0008.
		return Format(year, letter, last + 1);
	}
}

/// <summary>
/// Die Artikelnummer aus acht Großbuchstaben und Ziffern: normieren, prüfen und anzeigen.
/// </summary>
public static class ArticleCode
{
	/// <summary>
	/// Die Zeichen der Prüffolge; 0, 1, I, L und O fehlen.
	/// </summary>
	private const string Alphabet = "23456789ABCDEFGHJKMNPQRSTUVWXYZ";

	public static string? Normalize(string? input)
	{
		if (string.IsNullOrWhiteSpace(input))
		{
			return null;
		}

		var text = input.Trim();

		// Es zählt nur, was hinter dem letzten "/a/" steht.
		var prefixIndex = text.LastIndexOf("/a/", StringComparison.OrdinalIgnoreCase);
		if (prefixIndex >= 0)
		{
			// The offset 3 skips the "/a/" itself.
			text = text[(prefixIndex + 3)..];
		}

		// Sonderzeichen im Text sind fremde Daten, kein Artikelcode, und antworten mit gar nichts
		// statt mit einer zusammengestutzten Nummer.
		if (text.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '-' && !char.IsWhiteSpace(c)))
		{
			return null;
		}

		// Hyphens and spaces drop out and letters go upper case, so "ab12-cd34" becomes
		// "AB12CD34". Neither the alphabet nor the check character is tested here.
		var code = new string([.. text.Where(char.IsAsciiLetterOrDigit)]).ToUpperInvariant();
		return code.Length == 8 ? code : null;
	}

	/// <summary>
	/// Prüft einen normierten Code: alle Zeichen stammen aus dem Alphabet, und das letzte
	/// Zeichen ist das Prüfzeichen über die gewichtete Summe der ersten sieben.
	/// </summary>
	public static bool IsGoodsCode(string? code)
		=> code is { Length: 8 } && code.All(Alphabet.Contains) && code[7] == CheckCharacter(code[..7]);

	public static char CheckCharacter(string payload)
	{
		var sum = 0;
		for (var i = 0; i < payload.Length; i++)
		{
			// Weights run 1 to 7. For "3222222", '3' has index 1 and the rest 0, so the sum is 1.
			sum += (i + 1) * Alphabet.IndexOf(payload[i]);
		}
		// The alphabet has 31 characters, so the sum 1 gives '3'.
		return Alphabet[sum % Alphabet.Length];
	}

	/// <summary>
	/// In vier und vier Zeichen lässt sich die Nummer leichter vorlesen.
	/// </summary>
	public static string Display(string code) => code.Length == 8 ? $"{code[..4]}-{code[4..]}" : code;
}
