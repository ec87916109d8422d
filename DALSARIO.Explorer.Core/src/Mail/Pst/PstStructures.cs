/*
 * Holds the in-memory folder tree and recipient data. Each folder links to its parent and children
 * and keeps its messages' NIDs.
 */
namespace DALSARIO.Explorer.Core.Mail.Pst;

public sealed class PstFolder(uint nid, string name, string containerClass)
{
    public uint Nid { get; } = nid;
    public string Name { get; } = name;
    public string ContainerClass { get; } = containerClass;

    public PstFolder? Parent { get; internal set; }
    public List<PstFolder> Children { get; } = [];
    public List<uint> Messages { get; } = [];

    /// <summary>
    /// Counts messages recursively through all descendants.
    /// </summary>
    public int TotalMessages => Messages.Count + Children.Sum(c => c.TotalMessages);

    /// <summary>
    /// The root's name never appears. For root → Top → Inbox → Sub, Sub's Path is "Top\Inbox\Sub".
    /// </summary>
    public string Path => Parent is { Parent: { } } ? Parent.Path + "\\" + Name : Name;
}

/// <summary>Empfänger einer Nachricht.</summary>
public sealed record PstRecipient(string Name, string Address, int Type);

/// <summary>Art eines Empfängers (PidTagRecipientType).</summary>
public static class PstRecipientType
{
    public const int To = 1;
    public const int Cc = 2;
    public const int Bcc = 3;
}
