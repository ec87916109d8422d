using System.Diagnostics.CodeAnalysis;
using System.Text.Json;

namespace DALSARIO.Explorer.Core.Inventory;

/// <summary>
/// Die Inventurliste liegt für das ganze Gerät in einer Datei unter
/// <c>%ProgramData%\DALSARIO\Explorer\inventuren.json</c>. Geschrieben wird atomar (temp + move),
/// damit niemand eine halb geschriebene Datei liest.
/// </summary>
public sealed class InventoryStore(string path)
{
	public string Path { get; } = path;

	/// <summary>
	/// Unter <c>%ProgramData%</c>, für alle am Gerät angemeldeten Nutzer eine gemeinsame Liste.
	/// </summary>
	public static string DefaultPath { get; } = System.IO.Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DALSARIO", "Explorer", "inventuren.json");

	public IReadOnlyList<InventoryRecord> Load()
	{
		try
		{
			return File.Exists(Path)
				? JsonSerializer.Deserialize<List<InventoryRecord>>(File.ReadAllText(Path), InventoryReport.Json) ?? []
				: [];
		}
		// Eine unlesbare Datei wird beiseitegelegt statt überschrieben; die Liste beginnt leer.
		catch (JsonException)
		{
			// Only broken JSON lands here, and read errors pass on. The next write then starts a
			// new file.
			File.Move(Path, Path + "." + DateTime.Now.ToString("yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture) + ".defekt");
			return [];
		}
	}

	public InventoryRecord Add(InventoryReport report, string? article, string? op, char letter, DateTimeOffset now)
	{
		// Reading again right before each change lets the number see entries written since the
		// last load.
		var all = Load().ToList();
		var record = new InventoryRecord(
			InventoryNumbers.Next(all, letter, now),
			now,
			ArticleCode.Normalize(article),
			string.IsNullOrWhiteSpace(op) ? null : op.Trim(),
			InventoryStatus.Of(report),
			report);
		all.Add(record);
		Write(all);
		return record;
	}

	/// <summary>
	/// Ersetzt den Eintrag mit derselben Nummer oder fügt ihn an, wenn es keinen gibt,
	/// und schreibt die Datei neu.
	/// </summary>
	public void Update(InventoryRecord record)
	{
		var all = Load().ToList();
		// Numbers compare exactly, case included.
		var index = all.FindIndex(r => r.Number == record.Number);
		if (index < 0)
		{
			all.Add(record);
		}
		else
		{
			all[index] = record;
		}
		Write(all);
	}

	private void Write(List<InventoryRecord> all)
	{
		Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
		// The temporary file sits in the same folder, so the move replaces the list in one step.
		var temporary = Path + ".tmp";
		File.WriteAllText(temporary, JsonSerializer.Serialize(all, InventoryReport.Json));
		File.Move(temporary, Path, overwrite: true);
	}
}
