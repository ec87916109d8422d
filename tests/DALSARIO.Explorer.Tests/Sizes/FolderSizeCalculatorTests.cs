/*
 * Checks that FolderSizeCalculator adds up the file sizes in a folder and counts the files and the
 * empty subfolders.
 */
using DALSARIO.Explorer.Core.Sizes;

namespace DALSARIO.Explorer.Tests.Sizes;

public class FolderSizeCalculatorTests
{
    [Fact]
    public async Task SumsFilesAndCountsEmptySubfolders()
    {
        using var temp = new TempFolder();
        temp.File("a.txt", new string('a', 100));
        temp.File("b.txt", new string('b', 23));
        temp.Folder("leer1");
        temp.Folder("leer2");

        var size = await FolderSizeCalculator.CalculateAsync(temp.Path, 1, null, null, CancellationToken.None);

        Assert.NotNull(size);
        Assert.Equal(123, size.Size);
        Assert.Equal(2, size.FileCount);
        // 100 + 23 gives 123 bytes from two files; the two empty folders add no size but are
        // counted.
        Assert.Equal(2, size.EmptySubfolderCount);
    }
}
