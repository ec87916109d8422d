using System.Text.Json.Serialization;

namespace DALSARIO.Explorer.Core.Wipe;

/// <summary>Protokoll einer durchgeführten Löschung.</summary>
public sealed record WipeRecord(
    Guid Id,
    DateTimeOffset Started,
    DateTimeOffset Finished,
    string Customer,
    string Reference,
    string Operator,
    string Computer,
    string Tool,
    WipeDisk Disk,
    WipeSmart Smart,
    string Target,
    string Method,
    bool Verified,
    WipeResult Result,
    long WrittenBytes,
    long BadBytes,
    string Mark,
    string? Error = null,
    string Number = "",
    Guid? JobId = null,
    WipeCapture? Capture = null)
{
    /// <summary>
    /// Computed from the two timestamps and left out of the JSON, so the file never holds a
    /// duration that disagrees with them. Started 10:00 and Finished 10:42 give 42 minutes. A
    /// Finished before Started gives a negative span.
    /// </summary>
    [JsonIgnore] public TimeSpan Duration => Finished - Started;

    /// <summary>Beleg-Nummer für die Anzeige. Fehlt sie, wird ersatzweise die Kennung abgekürzt gezeigt,
    /// damit niemand eine leere Spalte liest.</summary>
    [JsonIgnore] public string DisplayNumber => Number.Length > 0 ? Number : Id.ToString("N")[..8].ToUpperInvariant();
}

/// <summary>Ergebnis einer Kontrolle der Löschung.</summary>
/// <param name="CheckedAt">Wann kontrolliert wurde.</param>
/// <param name="Share">Ermittelter Anteil.</param>
/// <param name="Blocks">Blöcke insgesamt.</param>
/// <param name="DataBlocks">Blöcke mit Nutzdaten.</param>
/// <param name="Verdict">Ampelurteil.</param>
/// <param name="Note">Anmerkung des Prüfenden.</param>
public sealed record WipeCapture(
    DateTimeOffset CheckedAt,
    double Share,
    int Blocks,
    int DataBlocks,
    WipeCheckVerdict Verdict,
    string Note = "");
