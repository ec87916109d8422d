namespace DALSARIO.Explorer;

/// <summary>Welche Art Ort das Hauptfenster zeigt.</summary>
public enum NavigationKind
{
    ThisPc,
    Folder,
    Disks,
    Blocked,
    Duplicates,
    Keep,
    Remote,
    Connections,
}
