using System;
using DALSARIO.Explorer.Core.Hex;
using DALSARIO.Explorer.Core.Storage;

namespace DALSARIO.Explorer.Recovery;

/// <summary>
/// Was in der Wiederherstellung zur Wahl steht.
/// </summary>
public sealed record RecoveryTarget(
    string Title,
    DiskInfo Disk,
    PartitionInfo? Partition,
    Func<IByteSource> Open);
