/*
 * Decides which file names do not count as folder content and which folders cleanup must leave
 * alone. A folder is excluded by its attributes, by its name, or by lying at or below a system
 * folder taken from the environment. The empty-folder search consults these rules while it walks a
 * tree.
 */
namespace DALSARIO.Explorer.Core.Cleanup;

/// <summary>
/// Regeln, welche Dateien beim Aufräumen nicht als Inhalt zählen und welche Ordner unangetastet bleiben.
/// </summary>
public static class CleanupRules
{
    /// <summary>
    /// Lookups ignore case, so "THUMBS.DB" is ignorable too.
    /// </summary>
    private static readonly HashSet<string> IgnorableFiles = new(StringComparer.OrdinalIgnoreCase)
    {
        "Thumbs.db", "desktop.ini", ".DS_Store",
    }; // zählen nicht als Inhalt eines Ordners

    // bleiben unangetastet
    private static readonly HashSet<string> ProtectedNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "System Volume Information", "AppData", "node_modules",
    };

    /// <summary>Windows-, Programm- und Programmdatenordner.</summary>
    private static readonly string[] ProtectedRoots = new[]
    {
        Environment.GetFolderPath(Environment.SpecialFolder.Windows),
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
    }.Where(p => p.Length > 0).Select(Path.TrimEndingDirectorySeparator).ToArray();

    /// <summary>
    /// Matches the bare file name only, not a path.
    /// </summary>
    public static bool IsIgnorableFile(string name) => IgnorableFiles.Contains(name);

    /// <summary>Reparse-Points, System-/Versteckt-Ordner, Namen mit Sonderbedeutung und die geschützten
    /// Systemordner selbst bleiben unangetastet.</summary>
    public static bool IsProtected(DirectoryInfo folder)
        => folder.Attributes.HasFlag(FileAttributes.ReparsePoint)
        || folder.Attributes.HasFlag(FileAttributes.Hidden)
        || folder.Attributes.HasFlag(FileAttributes.System)
        || folder.Name.StartsWith('$') || folder.Name.StartsWith('.')
        || ProtectedNames.Contains(folder.Name)
        || ProtectedRoots.Contains(Path.TrimEndingDirectorySeparator(folder.FullName),
            StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// True when the path equals a protected root or lies below it. Appending the separator before
    /// the prefix test keeps a sibling such as "C:\WindowsOld" from matching "C:\Windows".
    /// </summary>
    public static bool IsInsideProtectedRoot(string path)
    {
        // Resolving to a full path and trimming the trailing separator lets relative input and
        // "C:\Windows\" compare like the stored roots, which were trimmed the same way.
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        return ProtectedRoots.Any(root => full.Equals(root, StringComparison.OrdinalIgnoreCase)
            || full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
    }
}
