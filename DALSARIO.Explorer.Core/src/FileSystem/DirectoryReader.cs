namespace DALSARIO.Explorer.Core.FileSystem;

/// <summary>Liest den Inhalt eines Ordners (ohne Unterordner) für die Dateiliste.</summary>
public static class DirectoryReader
{
    /// <summary>
    /// Files and folders directly in <paramref name="path"/>; folders carry no size. Hidden entries
    /// are left out unless <paramref name="showHidden"/>. A missing or unreadable folder throws
    /// (IOException or UnauthorizedAccessException) instead of listing nothing.
    /// </summary>
    public static IReadOnlyList<FileEntry> Read(string path, bool showHidden)
    {
        var options = new EnumerationOptions
        {
            AttributesToSkip = showHidden ? FileAttributes.None : FileAttributes.Hidden,
            IgnoreInaccessible = false,
            RecurseSubdirectories = false,
        };
        return new DirectoryInfo(path).EnumerateFileSystemInfos("*", options)
            .Select(info => new FileEntry(
                info.Name,
                info.FullName,
                info is DirectoryInfo,
                info is FileInfo file ? file.Length : null,
                new DateTimeOffset(info.LastWriteTimeUtc, TimeSpan.Zero),
                info.Attributes))
            .ToList();
    }
}
