namespace DALSARIO.Explorer.Core.Storage;

public enum StorageTaskKind
{
    Unknown,
    InitializeDisk,
    CreatePartition,
    DeletePartition,
    ResizePartition,
    FormatVolume,
    SetDriveLetter,
    SetLabel,
}

/// <summary>Why a task did not happen as asked. Carries the Win32 code when the cause came out of Windows.</summary>
public enum StorageError
{
    /// <summary>
    /// Unknown is 0, so a StorageError that was never set shows as Unknown.
    /// </summary>
    Unknown,
    Protected,
    NotFound,
    Changed,
    InvalidInput,
    WindowsError,
    AccessDenied
}
