namespace DALSARIO.Explorer.Core.Blocklist;

/// <summary>
/// Eine gemerkte Datei. Der Identitätswert ist der Inhalt, nicht der Name.
/// </summary>
public sealed record HashEntry(
    string Algorithm,            // immer "SHA256"; Feld, damit ein Algorithmuswechsel lesbar bleibt
    string Hash,                 // 64 hex, Großschrift
    long Length,
    string SourceLabel,
    string SourceRoot,
    string OriginalPath,
    DateTimeOffset RecordedAtUtc)
{
    /// <summary>
    /// Load drops every entry whose Algorithm differs from this value, and does not re-hash the
    /// file.
    /// </summary>
    public const string Sha256 = "SHA256";
}
