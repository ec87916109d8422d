using System.Text.Json;
using System.Text.Json.Serialization;

namespace DALSARIO.Explorer.Core.Cloning;

/// <summary>
/// Das Prüfprotokoll einer Sicherung — das, was nach der Kopie gemeldet wird:
/// die Prüfsumme, die beim Lesen entstand, und die, die nach dem Nachlesen des Ziels
/// entstand, dazu, wann, von was, in wie viele Dateien.
/// </summary>
public sealed record ForensicRecord(
    string Tool,
    string ToolVersion,
    string Computer,
    string OsVersion,
    ForensicCase Case,
    ForensicSource Source,
    IReadOnlyList<string> Files,
    long SegmentSize,
    DateTimeOffset StartedAt,
    DateTimeOffset FinishedAt,
    CopyHashes Hashes,
    IReadOnlyList<BadRange> BadRanges,
    CopyHashes? VerifyHashes,
    IReadOnlyList<BadSpot>? BadSpots = null)
{
    /// <summary>
    /// Ob die Probe verlief. <c>null</c>, wenn noch keine war.
    /// </summary>
    public bool? Verified => VerifyHashes == null ? null : VerifyHashes == Hashes;

    /// <summary>
    /// Enums are written by name rather than number, and property names in camelCase; reading needs
    /// the same options.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// The computed Verified is written too, but it is ignored when reading back because it has no
    /// setter.
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(this, Options);

    public static ForensicRecord FromJson(string json)
        => JsonSerializer.Deserialize<ForensicRecord>(json, Options)!;
}
