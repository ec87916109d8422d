using DALSARIO.Explorer.Core.Cleanup;

namespace DALSARIO.Explorer.Tests.Cleanup;

public class EmptyFolderFinderTests
{
    [Fact]
    public async Task ReportsTopMostEmptyFoldersAndCountsAll()
    {
        using var temp = new TempFolder();
        temp.Folder("a/b/c");
        temp.File("d/inhalt.txt", "x");
        temp.Folder("d/e");
        // A folder holding only Thumbs.db still counts as empty, as the expected "f" shows.
        temp.File("f/Thumbs.db", "x");

        var result = await EmptyFolderFinder.FindAsync(temp.Path, CancellationToken.None);

        Assert.Equal(
            new[] { "a", "d/e", "f" }.Select(p => Path.Combine(temp.Path, p)).Order(),
            result.TopMost.Order());
        // All empty folders are counted, not only the top-most ones: a, a/b, a/b/c, d/e and f give
        // 5. d holds a file, so it is not counted.
        Assert.Equal(5, result.FolderCount);
    }

    [Fact]
    public void ProtectedRootIsRefused()
    {
        using var temp = new TempFolder();
        string programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

        Assert.True(CleanupRules.IsInsideProtectedRoot(Path.Combine(programData, "Hersteller")));
        // A sibling whose name only begins with the protected path is not inside it.
        Assert.False(CleanupRules.IsInsideProtectedRoot(programData + "2"));
        Assert.False(CleanupRules.IsInsideProtectedRoot(temp.Path));
    }
}
