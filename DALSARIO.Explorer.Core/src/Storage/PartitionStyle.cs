namespace DALSARIO.Explorer.Core.Storage;

/// <summary>
/// Raw follows the Windows storage meaning: a disk without a partition table yet.
/// </summary>
public enum PartitionStyle { Unknown, Mbr, Gpt, Raw }

public enum PartitionRole
{
    Unknown,
    Data,
    /// <summary>EFI system partition. Deleting it makes the disk unbootable.</summary>
    EfiSystem,
    /// <summary>Microsoft reserved partition. Contains no data and is invisible in Explorer,
    /// hence this row.</summary>
    Reserved,
    /// <summary>Windows recovery partition.</summary>
    Recovery,
    SystemActive
}
