/*
 * Exercises the duplicate tools on temporary folders and in-memory groups. DuplicateFinder groups
 * files with equal content, DuplicateStore.Merge drops stale entries under rescanned roots, and
 * DuplicateDeleter refuses to remove a group's last copy.
 */
using DALSARIO.Explorer.Core.Duplicates;

namespace DALSARIO.Explorer.Tests.Duplicates;

public class DuplicateTests
{
    [Fact]
    public async Task FinderGroupsEqualFilesOnly()
    {
        using var temp = new TempFolder();
        var first = temp.File("a/foto.jpg", "gleicher Inhalt");
        var second = temp.File("b/kopie.jpg", "gleicher Inhalt");
        temp.File("c/anders.jpg", "anderer Inhalt");

        var groups = await DuplicateFinder.FindAsync([temp.Path], 1, null, CancellationToken.None);

        var group = Assert.Single(groups);
        Assert.Equal([first, second], group.Files.Select(f => f.Path).Order(StringComparer.Ordinal));
        // WastedBytes is one extra copy of the 15-character content.
        Assert.Equal(15, group.WastedBytes);
    }

    [Fact]
    public void MergeDropsStaleEntriesUnderRescannedRoot()
    {
        string root = Path.Combine(Path.GetTempPath(), "Daten");
        // "Datenbank" shares the start "Daten" with root but lies outside it, so its entries must
        // survive: the match is by folder, not by string prefix.
        string beside = Path.Combine(Path.GetTempPath(), "Datenbank");
        DuplicateFile File(string folder, string name) => new(Path.Combine(folder, name), DateTimeOffset.UnixEpoch);
        var old = new List<DuplicateGroup>
        {
            new("AA", 10, [File(root, "weg.txt"), File(beside, "eins.txt"), File(beside, "zwei.txt")]),
            new("BB", 20, [File(root, "x.txt"), File(root, "y.txt")]),
        };

        // With root rescanned and no new groups, BB loses both files and disappears, and AA keeps
        // only its two entries outside root.
        var merged = DuplicateStore.Merge(old, [root], []);

        var group = Assert.Single(merged);
        Assert.Equal([File(beside, "eins.txt"), File(beside, "zwei.txt")], group.Files);
    }

    [Fact]
    public void MergeUnderTheDriveRootDropsStaleEntries()
    {
        var old = new List<DuplicateGroup> { new("AA", 10, [new("/a/weg.txt", DateTimeOffset.UnixEpoch), new("/b/weg.txt", DateTimeOffset.UnixEpoch)]) };

        // Every path lies under "/", so both entries are dropped and the group disappears.
        Assert.Empty(DuplicateStore.Merge(old, ["/"], []));
    }

    [Fact]
    public async Task DeleterDeletesACopyButNeverTheLast()
    {
        using var temp = new TempFolder();
        temp.File("eins.txt", "doppelt");
        temp.File("zwei.txt", "doppelt");
        var group = Assert.Single(await DuplicateFinder.FindAsync([temp.Path], 1, null, CancellationToken.None));

        // Asking to delete every copy is refused for each file with LastCopy; the second call
        // deletes one file and frees its 7 bytes, the length of "doppelt".
        var all = DuplicateDeleter.DeletePermanently(group.Files.Select(f => (group, f)).ToList(), null, CancellationToken.None);
        var one = DuplicateDeleter.DeletePermanently([(group, group.Files[0])], null, CancellationToken.None);

        Assert.Empty(all.Deleted);
        Assert.All(all.Failures, f => Assert.Equal(DeleteFailureReason.LastCopy, f.Reason));
        Assert.Equal([group.Files[0].Path], one.Deleted);
        Assert.Equal(7, one.FreedBytes);
        Assert.True(File.Exists(group.Files[1].Path));
    }
}
