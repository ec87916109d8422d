namespace DALSARIO.Explorer.Core.Wipe;

/// <summary>Physical size of a drive.</summary>
public enum DiskFormFactor { Unknown, Inch35, Inch25, Inch18, Card }

/// <summary>Whether the erase is refused for a device. The operating system drive and the
/// drive the program runs on are the bad ones: erased while they are in use, they leave
/// Windows without the file that boots it.</summary>
public enum WipeBlock { None, System, InUse, Empty }

/// <summary>How an erase ended.</summary>
public enum WipeResult { Unknown, Erased, ErasedWithErrors, Cancelled, Failed }
