namespace DALSARIO.Explorer;

/// <summary>
/// Ein Ort im Hauptfenster: ein Ordner, eine der Ansichten oder ein Pfad auf einer Verbindung
/// (<paramref name="Connection"/> ist deren Id).
/// </summary>
public sealed record Location(NavigationKind Kind, string? Path = null, string? Connection = null);
