using System.Text.Json;
using System.Text.Json.Serialization;

namespace DALSARIO.Explorer.Core.Inventory;

/// <summary>
/// Die Inventur eines Geräts: was für Geräte es gibt und in welchem Zustand.
/// </summary>
public sealed record InventoryReport(
	string Kind,
	int Version,
	string Host,
	DateTimeOffset Created,
	HardwareInfo? Hardware,
	IReadOnlyList<object> Software,
	IReadOnlyList<DiskEntry> Disks,
	IReadOnlyList<string>? Problems = null,
	string? SystemUuid = null)
{
	/// <summary>
	/// Die Datei trägt diesen Kennwert, damit ein fremdes JSON nicht als Inventur
	/// durchgeht und <see cref="Parse"/> die eigenen Dateien prüfen kann.
	/// </summary>
	public const string ExpectedKind = "dalsario-keep-inventory";

	/// <summary>
	/// Schlüsselnamen camelCase, Aufzählungen klein, leere Felder fehlen.
	/// </summary>
	public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
	{
		DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
		Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, true) },
		WriteIndented = false,
	};

	/// <summary>Die Inventur als JSON.</summary>
	public string ToJson() => JsonSerializer.Serialize(this, Json);

	/// <summary>
	/// Liest eine Datei und prüft, ob sie eine Inventur ist. Das Gegenstück zu
	/// <see cref="ToJson"/>.
	/// </summary>
	/// <remarks>
	/// Die Software wird beim Einlesen leer gemacht; fehlende Platten werden zur leeren Liste.
	/// </remarks>
	public static InventoryReport Parse(string json)
	{
		// A JSON literal null yields no object and is refused like a wrong kind.
		var report = JsonSerializer.Deserialize<InventoryReport>(json, Json)
			?? throw new JsonException("Leere Inventur.");
		// The kind must match exactly. A missing kind is null and is refused too.
		if (report.Kind != ExpectedKind)
		{
			throw new JsonException($"Keine Inventur ({report.Kind}).");
		}
		// A file without a disks key leaves the list null despite its type. This replaces it so
		// that the disk checks in the status can run.
		return report with { Software = [], Disks = report.Disks ?? [] };
	}

	/// <summary>Die fest eingebauten Platten eines Computers.</summary>
	[JsonIgnore]
	public IEnumerable<DiskEntry> FixedDisks => Disks.Where(d => !d.Removable);
}
