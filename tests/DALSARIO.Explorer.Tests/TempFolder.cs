/*
 * Gives each test a fresh directory under the system temp path, created when the instance is
 * built. File and Folder build paths relative to it, and Dispose deletes the whole tree.
 */
namespace DALSARIO.Explorer.Tests;

/// <summary>A temporary folder for one test, removed with everything in it.</summary>
public sealed class TempFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("dalsario-test-").FullName;

    public string File(string relative, string content = "")
    {
        var full = System.IO.Path.Combine(Path, relative);
        // Parent folders are created first, so a nested relative path such as source/Brief.docx
        // works on an empty folder.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full)!);
        System.IO.File.WriteAllText(full, content);
        return full;
    }

    public string Folder(string relative) => Directory.CreateDirectory(System.IO.Path.Combine(Path, relative)).FullName;

    public void Dispose()
    {
        // Deletion errors are swallowed, so a file still held open leaves the folder behind
        // instead of failing the test.
        try { Directory.Delete(Path, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
