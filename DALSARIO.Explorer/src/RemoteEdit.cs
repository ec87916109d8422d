using System.Windows.Threading;
using DALSARIO.Explorer.Core.Remote;

namespace DALSARIO.Explorer;

/// <summary>
/// Eine entfernte Datei, die lokal in einem anderen Programm bearbeitet wird: Jedes Speichern der
/// Arbeitskopie wird auf den Server zurückgeschrieben.
/// </summary>
public sealed class RemoteEdit(string connectionId, string remotePath, string localPath, RemoteEntry baseline,
    FileSystemWatcher watcher)
{
    public string ConnectionId { get; } = connectionId;
    public string RemotePath { get; } = remotePath;
    public string LocalPath { get; } = localPath;

    /// <summary>Die Datei auf dem Server, wie sie zuletzt geladen oder hochgeladen wurde.</summary>
    public RemoteEntry Baseline { get; set; } = baseline;

    public FileSystemWatcher Watcher { get; } = watcher;

    /// <summary>Änderungszeit (UTC) und Länge der Arbeitskopie beim letzten Zurückschreiben.</summary>
    public (DateTime, long) Uploaded { get; set; }

    /// <summary>Fasst die Speicher-Ereignisse eines Speicherns zusammen; entsteht beim ersten.</summary>
    public DispatcherTimer? Timer { get; set; }

    /// <summary>Ein Zurückschreiben läuft.</summary>
    public bool Busy { get; set; }
}
