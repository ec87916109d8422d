namespace DALSARIO.Explorer;

/// <summary>Was die Eingabekarte der Fernansicht gerade bearbeitet.</summary>
public enum RemoteEditKind
{
    NewFolder,
    Rename,
    Mode,
}
