using DALSARIO.Explorer.Core.Hex;
using DALSARIO.Explorer.Core.Storage;

namespace DALSARIO.Explorer.Hex;

/// <summary>Ziel einer Hex-Ansicht: Datei, Datenträger oder Volume, mit Datenquelle.</summary>
public sealed record HexTarget(
    ByteSourceKind Kind,
    string Title,
    DiskInfo? Disk,
    PartitionInfo? Partition,
    Func<bool, IByteSource> Open);
