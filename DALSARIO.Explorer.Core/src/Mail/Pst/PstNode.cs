using System.Buffers.Binary;

namespace DALSARIO.Explorer.Core.Mail.Pst;

/// <summary>One entry of the node B-tree: node ID → data/subnode block IDs and parent node ID.</summary>
public readonly record struct PstNode(uint Nid, ulong DataBid, ulong SubBid, uint ParentNid)
{
    /// <summary>Node type: the five low bits of the node ID.</summary>
    public int Type => (int)(Nid & 0x1F);
}
