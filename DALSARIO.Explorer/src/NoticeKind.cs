namespace DALSARIO.Explorer;

/// <summary>Art eines Hinweises in der Hinweisleiste.</summary>
public enum NoticeKind
{
    Info,
    Success,
    Warning,
    Error,
}
