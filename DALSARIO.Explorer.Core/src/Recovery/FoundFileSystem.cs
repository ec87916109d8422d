namespace DALSARIO.Explorer.Core.Recovery;

/// <summary>Which file system a recovered part holds.</summary>
public enum FoundFileSystem { Ntfs, Fat32, ExFat }

/// <summary>How sure the free space figure of a search result is, and why where it is not.</summary>
public enum FreeSpaceSource
{
    /// <summary>The boot sector says how big the volume is.</summary>
    Known,
    /// <summary>The boot sector is gone, so the space the volume covers is not known.</summary>
    Unknown,
    /// <summary>The data being shown comes from outside any partition, such as the root index
    /// of an unpartitioned disk, and there is no free space figure for it at all.</summary>
    Unpartitioned,
}
