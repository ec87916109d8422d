/*
 * Checks that a folder on the KeepList hides its otherwise empty parent from EmptyFolderFinder.
 * Also checks that Split separates paths outside kept folders from the kept folder and what lies
 * inside it.
 */
using DALSARIO.Explorer.Core.Cleanup;
using DALSARIO.Explorer.Core.Protection;

namespace DALSARIO.Explorer.Tests.Protection;

public class KeepListTests
{
    [Fact]
    public async Task KeptFolderKeepsItsParentOutOfTheCleanup()
    {
        using var temp = new TempFolder();
        var kept = temp.Folder("eltern/behalten");
        var keep = new KeepList(Path.Combine(temp.Path, "belassen.json"));
        keep.Add(kept, DateTimeOffset.UtcNow);

        var result = await EmptyFolderFinder.FindAsync(temp.Path, CancellationToken.None, keep.IsKept);

        // The parent holds only the kept folder, so it must not be reported empty, and
        // WouldTouchKept flags it.
        Assert.Empty(result.TopMost);
        Assert.True(keep.WouldTouchKept(Path.Combine(temp.Path, "eltern")));
    }

    [Fact]
    public void ADeleteSendsOnlyThePathsOutsideAKeptFolder()
    {
        using var temp = new TempFolder();
        var kept = temp.Folder("behalten");
        var inside = temp.File("behalten/vertrag.pdf");
        var other = temp.File("alt.txt");
        var keep = new KeepList(Path.Combine(temp.Path, "belassen.json"));
        keep.Add(kept, DateTimeOffset.UtcNow);

        var (free, held) = keep.Split([kept, inside, other]);

        Assert.Equal([other], free);
        Assert.Equal([kept, inside], held);
    }
}
