using DALSARIO.Explorer.Core.Blocklist;
using DALSARIO.Explorer.Core.Deletion;

namespace DALSARIO.Explorer.Tests.Blocklist;

public class BlocklistTests
{
    [Fact]
    public async Task RememberedFileIsFoundUnderAnotherName()
    {
        using var temp = new TempFolder();
        var original = temp.File("alt/rechnung.pdf", "gemerkter Inhalt");
        string hash = await FileHasher.ComputeAsync(original, CancellationToken.None);
        var store = new BlocklistStore(Path.Combine(temp.Path, "gemerkt.jsonl"));
        // The entry keeps the hash, the size and the original path, so a match can report where
        // the content first came from.
        store.Add([new HashEntry(HashEntry.Sha256, hash, new FileInfo(original).Length,
            BlocklistStore.ExplorerLabel, temp.Path, original, DateTimeOffset.UtcNow)]);
        // With the original gone, a match can only come from the copy, which has a new name and
        // extension.
        File.Delete(original);
        var copy = temp.File("neu/umbenannt.bin", "gemerkter Inhalt");
        // Both texts are 16 bytes long, so size alone cannot tell them apart and only the hash
        // can.
        temp.File("neu/gleich-lang.bin", "anderer  Inhalt!");

        // "neu" lies inside the first root: its copy is still found once.
        var matches = await BlocklistScanner.ScanAsync([temp.Path, Path.Combine(temp.Path, "neu")], store, null, CancellationToken.None);

        var match = Assert.Single(matches);
        Assert.Equal(copy, match.Path);
        Assert.Equal(original, match.Entry.OriginalPath);
    }

    [Fact]
    public async Task SecureEraserRemovesFilesAndFolders()
    {
        using var temp = new TempFolder();
        var file = temp.File("geheim.txt", "streng geheim");
        var folder = temp.Folder("ordner");
        temp.File("ordner/unter/noch.txt", "auch geheim");
        // A link in the folder goes with it; the file it points to outside stays as it is.
        var outside = temp.File("draussen.txt", "bleibt");
        File.CreateSymbolicLink(Path.Combine(folder, "verweis.txt"), outside);

        // The result lists the items that could not be erased; empty means every item went.
        var failed = await SecureEraser.EraseAsync([file, folder], null, CancellationToken.None);

        Assert.Empty(failed);
        Assert.False(File.Exists(file));
        Assert.False(Directory.Exists(folder));
        Assert.Equal("bleibt", File.ReadAllText(outside));
    }
}
