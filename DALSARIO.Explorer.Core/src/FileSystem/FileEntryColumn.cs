namespace DALSARIO.Explorer.Core.FileSystem;

/// <summary>Columns of the file lists. The view stores one definition that holds its width,
/// sort, and visibility.</summary>
public enum FileEntryColumn
{
    /// <summary>
    /// Unknown is 0, the value an unset column holds.
    /// </summary>
    Unknown,
    Name,
    ModifiedAt,
    Type,
    Size,
}
