using DALSARIO.Explorer.Core.Cleanup;

namespace DALSARIO.Explorer.Tests.Cleanup;

public class PcCleanupTests
{
    [Fact]
    public void TempCleanupRemovesOldFilesAndEmptiedFoldersAndKeepsFreshOnes()
    {
        using var temp = new TempFolder();
        var now = DateTime.UtcNow;
        var tempFolder = Path.Combine(temp.Path, "Users", "anna", "AppData", "Local", "Temp");
        string Aged(string relative, int bytes, TimeSpan age)
        {
            var file = temp.File(Path.Combine(tempFolder, relative), new string('x', bytes));
            File.SetLastWriteTimeUtc(file, now - age);
            return file;
        }
        var old = Aged("alt.tmp", 100, TimeSpan.FromDays(3));
        var nested = Aged(Path.Combine("setup", "teil", "alt.log"), 20, TimeSpan.FromDays(2));
        var fresh = Aged("neu.tmp", 7, TimeSpan.FromHours(2));
        // The profile list points at the user folder, so UserTemp resolves to its
        // AppData/Local/Temp.
        var paths = new CleanupPaths(temp.Folder("Windows"), temp.Folder("ProgramData"),
            [Path.Combine(temp.Path, "Users", "anna")]);

        var measured = PcCleaner.Measure(CleanupArea.UserTemp, paths, now, CancellationToken.None);
        var cleaned = PcCleaner.Clean(CleanupArea.UserTemp, paths, now, null, CancellationToken.None);

        // 120 = 100 + 20 bytes from the two files older than the cut-off; the 7-byte file, two
        // hours old, is left alone.
        Assert.Equal(new CleanupResult(CleanupArea.UserTemp, 120, 2), measured);
        Assert.Equal(new CleanupResult(CleanupArea.UserTemp, 120, 2, 0), cleaned);
        Assert.False(File.Exists(old));
        Assert.False(File.Exists(nested));
        Assert.True(File.Exists(fresh));
        // The emptied setup/teil chain goes with its file, but the Temp folder itself stays.
        Assert.False(Directory.Exists(Path.Combine(tempFolder, "setup")));
        Assert.True(Directory.Exists(tempFolder));
    }

    [Fact]
    public async Task FillingWithALimitWritesThatMuchAndRemovesItsFiles()
    {
        using var temp = new TempFolder();
        // The limit is not a whole number of MiB, so the last write is a short piece and the total
        // must still match exactly.
        const long limit = (3L << 20) + 5;
        var reports = new List<FillProgress>();

        var outcome = await FreeSpaceFiller.FillAsync(temp.Path, new SyncProgress(reports.Add), CancellationToken.None, limit);

        Assert.Equal(limit, outcome.Written);
        Assert.True(outcome.Complete);
        Assert.Equal(new FillProgress(limit, limit), reports[^1]);
        Assert.False(Directory.Exists(Path.Combine(temp.Path, FreeSpaceFiller.FolderName)));
    }

    /// <summary>
    /// Progress&lt;T&gt; posts reports through the synchronization context, so the last one could
    /// arrive after the await. This class calls straight through, so reports[^1] is the final
    /// report.
    /// </summary>
    private sealed class SyncProgress(Action<FillProgress> report) : IProgress<FillProgress>
    {
        public void Report(FillProgress value) => report(value);
    }
}
