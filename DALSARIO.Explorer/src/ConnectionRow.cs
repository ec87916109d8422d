using DALSARIO.Explorer.Core.Remote;

namespace DALSARIO.Explorer;

/// <summary>Eine gespeicherte Verbindung in der Liste; <paramref name="HasSecret"/>: ihr Passwort ist hinterlegt.</summary>
public sealed record ConnectionRow(RemoteConnection Connection, bool HasSecret);
