using DALSARIO.Explorer.Core.Remote;

namespace DALSARIO.Explorer;

/// <summary>Ein Eintrag der Protokollauswahl auf der Verbindungskarte.</summary>
public sealed record ProtocolChoice(RemoteProtocol Protocol, string Title);
