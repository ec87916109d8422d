namespace DALSARIO.Explorer.Core.Mail.Pst;

/// <summary>A folder of a PST being written in one pass, mirroring what the reader sees when it opens one.</summary>
public sealed class PstBuilderFolder
{
    internal PstBuilderFolder(uint nid, string name, string containerClass, PstBuilderFolder parent)
    {
        Nid = nid; Name = name; ContainerClass = containerClass; Parent = parent;
        // A null parent makes a root. Otherwise the folder adds itself to its parent's children,
        // so constructing it places it in the tree.
        parent?.Children.Add(this);
    }

    public uint Nid { get; }
    public string Name { get; }
    public string ContainerClass { get; }
    public PstBuilderFolder Parent { get; }
    public System.Collections.Generic.List<PstBuilderFolder> Children { get; } = new();
    internal System.Collections.Generic.List<PstProp> Extra { get; } = new();
    /// <summary>
    /// Contents and associated contents are kept as separate row lists.
    /// </summary>
    internal System.Collections.Generic.List<System.Collections.Generic.IReadOnlyList<PstProp>> ContentRows { get; } = new();
    internal System.Collections.Generic.List<System.Collections.Generic.IReadOnlyList<PstProp>> AssociatedRows { get; } = new();
    internal int Unread { get; set; }
}
