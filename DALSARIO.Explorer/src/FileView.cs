namespace DALSARIO.Explorer;

/// <summary>Wie die Dateiliste Dateien zeigt.</summary>
public enum FileView
{
    Details,
    Thumbnails,
}
