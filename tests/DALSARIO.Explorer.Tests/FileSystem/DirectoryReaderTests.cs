/*
 * Tests DirectoryReader.Read on real temporary folders and the sorting by FileEntryComparer. It
 * covers sizes for files and none for folders, hidden entries only on request, an IOException for
 * a missing folder, and folders placed first.
 */
using DALSARIO.Explorer.Core.FileSystem;

namespace DALSARIO.Explorer.Tests.FileSystem;

public class DirectoryReaderTests
{
    [Fact]
    public void ListsFilesAndFoldersAndHidesHiddenUnlessAsked()
    {
        using var temp = new TempFolder();
        temp.File("brief.txt", "hallo");
        temp.Folder("Fotos");
        var hidden = temp.File(".versteckt");
        // Sets the Hidden attribute explicitly, since a leading dot alone does not hide a file on
        // Windows.
        File.SetAttributes(hidden, File.GetAttributes(hidden) | FileAttributes.Hidden);

        var shown = DirectoryReader.Read(temp.Path, showHidden: false);

        Assert.Equal(["Fotos", "brief.txt"], shown.Select(e => e.Name).Order(StringComparer.Ordinal));
        // "hallo" is 5 bytes.
        Assert.Equal(5, shown.Single(e => e.Name == "brief.txt").Size);
        Assert.Null(shown.Single(e => e.Name == "Fotos").Size);
        Assert.True(shown.Single(e => e.Name == "Fotos").IsDirectory);
        Assert.Contains(DirectoryReader.Read(temp.Path, showHidden: true), e => e.Name == ".versteckt");
    }

    [Fact]
    public void MissingFolderThrows()
    {
        using var temp = new TempFolder();

        Assert.ThrowsAny<IOException>(() => DirectoryReader.Read(Path.Combine(temp.Path, "fehlt"), false));
    }

    [Fact]
    public void SortsFoldersFirstInNaturalNameOrderBothWays()
    {
        using var temp = new TempFolder();
        temp.File("datei10.txt");
        temp.File("datei2.txt");
        temp.Folder("zeta");
        var entries = DirectoryReader.Read(temp.Path, false);

        var ascending = entries.Order(new FileEntryComparer(FileEntryColumn.Name, false)).Select(e => e.Name);
        var descending = entries.Order(new FileEntryComparer(FileEntryColumn.Name, true)).Select(e => e.Name);

        // Natural order compares the digits as numbers, so datei2 comes before datei10. Descending
        // reverses the files, but the folder stays first.
        Assert.Equal(["zeta", "datei2.txt", "datei10.txt"], ascending);
        Assert.Equal(["zeta", "datei10.txt", "datei2.txt"], descending);
    }
}
