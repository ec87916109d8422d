/*
 * An immutable listing item. Extension is lowercased and is empty for directories.
 */
using System.IO;

namespace DALSARIO.Explorer.Core.FileSystem;

public sealed record FileEntry(
    string Name,
    string FullPath,
    bool   IsDirectory,
    long?  Size,
    DateTimeOffset ModifiedAt,
    FileAttributes Attributes)
{
    public bool   IsHidden   => Attributes.HasFlag(FileAttributes.Hidden);
    public string Extension  => IsDirectory ? "" : Path.GetExtension(Name).ToLowerInvariant();
}
