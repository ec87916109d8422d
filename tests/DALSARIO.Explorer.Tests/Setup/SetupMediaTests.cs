/*
 * Tests the setup-media code in layers. First come the parsers for dism output, the sorting of
 * update files and the rules for volume labels. Then comes a full BuildAsync that exports one
 * image from a two-image install.wim made with wimlib-imagex, and finally a dism call that fails.
 * The static constructor puts the Dism folder under ProgramSources.Root first on PATH, so
 * ToolRunner finds "dism" by name. The build test checks the copied tree, the exported image, an
 * emptied work folder and the order of the reported phases.
 */
using System.Diagnostics;
using DALSARIO.Explorer.Core.Setup;

namespace DALSARIO.Explorer.Tests.Setup;

public class SetupMediaTests
{
    [Fact]
    public void DismOutputGivesImagesSizesProgressAndError()
    {
        // The two sizes use comma and dot grouping, so Images has to accept either separator.
        const string wimInfo =
            "Deployment Image Servicing and Management tool\r\nVersion: 10.0.22621.1\r\n\r\n" +
            "Details for image : D:\\sources\\install.wim\r\n\r\n" +
            "Index : 1\r\nName : Windows 11 Home\r\nDescription : Windows 11 Home\r\nSize : 16,059,296,613 bytes\r\n\r\n" +
            "Index : 6\r\nName : Windows 11 Pro\r\nDescription : Windows 11 Pro\r\nSize : 16.331.045.120 bytes\r\n\r\n" +
            "The operation completed successfully.\r\n";

        Assert.Equal(
            [new WindowsImage(1, "Windows 11 Home", "Windows 11 Home", 16_059_296_613),
             new WindowsImage(6, "Windows 11 Pro", "Windows 11 Pro", 16_331_045_120)],
            DismOutput.Images(wimInfo));
        // The percentage is turned into a fraction: 15.1% gives 0.151 and 100.0% gives 1.0; a line
        // without a bar gives null.
        Assert.Equal(0.151, DismOutput.Progress("[=========                 15.1%                          ]"));
        Assert.Equal(1.0, DismOutput.Progress("[==========================100.0%==========================]"));
        Assert.Null(DismOutput.Progress("Index : 1"));
        // "3 of 12" gives 3 / 12 = 0.25.
        Assert.Equal(0.25, DismOutput.CountProgress("Installing 3 of 12 - Package_for_KB5040442"));
        // Error joins the "Error:" line to the next non-empty message line and leaves out the
        // progress bar and the log-file hint.
        Assert.Equal("Error: 0x800f081e The specified package is not applicable to this image.",
            DismOutput.Error("Processing 1 of 1\n[====100.0%====]\n\nError: 0x800f081e\n\nThe specified package is not applicable to this image.\n\nThe DISM log file can be found at C:\\Windows\\Logs\\DISM\\dism.log\n"));
    }

    [Fact]
    public void UpdatesAreOrderedByKbNumber()
    {
        using var temp = new TempFolder();
        temp.File("windows11.0-kb5040442-x64.msu");
        temp.File("Windows11.0-KB890830-x64.cab");
        temp.File("ssu-kb5031274.msu");
        temp.File("liesmich.txt");
        temp.File("treiber.cab");

        // Only .msu and .cab files are kept; names with a KB number sort by it numerically and
        // case-insensitively (890830, 5031274, 5040442), treiber.cab has none and comes last, and
        // the .txt file is dropped.
        var names = SetupMediaBuilder.UpdateFiles(temp.Path).Select(Path.GetFileName);

        Assert.Equal(["Windows11.0-KB890830-x64.cab", "ssu-kb5031274.msu", "windows11.0-kb5040442-x64.msu", "treiber.cab"], names);
        // A missing updates folder gives an empty result instead of throwing.
        Assert.Empty(SetupMediaBuilder.UpdateFiles(Path.Combine(temp.Path, "fehlt")));
    }

    [Fact]
    public void VolumeLabelKeepsLettersDigitsAndUnderscores()
    {
        // Letters are upper-cased, spaces become underscores and "!" is dropped.
        Assert.Equal("WIN_11_X64", IsoWriter.VolumeLabel("Win 11 x64!"));
        // With no usable character left, the label falls back to WINSETUP.
        Assert.Equal("WINSETUP", IsoWriter.VolumeLabel("!!!"));
        // Forty characters are cut to 32.
        Assert.Equal(32, IsoWriter.VolumeLabel(new string('a', 40)).Length);
    }

    [Fact]
    public async Task BuildToFolderLeavesTreeAndExportedImageAndNoWorkFolder()
    {
        using var temp = new TempFolder();
        var iso = temp.Folder("iso");
        temp.File("iso/setup.exe", "setup");
        temp.File("iso/boot/bcd", "bcd");
        temp.File("iso/sources/lang.ini", "[Available UI Languages]");
        temp.File("home/Windows/explorer.exe", "home");
        temp.File("pro/Windows/explorer.exe", "pro");
        temp.File("updates/windows11.0-kb5040442-x64.msu", "update");
        // The capture and the append give install.wim two images, so the build has to pick Pro by
        // its index.
        Wimlib("capture", Path.Combine(temp.Path, "home"), Path.Combine(iso, "sources", "install.wim"), "Windows 11 Home");
        Wimlib("append", Path.Combine(temp.Path, "pro"), Path.Combine(iso, "sources", "install.wim"), "Windows 11 Pro");
        var runner = new ToolRunner(Path.Combine(temp.Path, "log.txt"));
        var target = Path.Combine(temp.Path, "ziel");
        var phases = new List<SetupPhase>();

        await using var source = await SetupSource.OpenAsync(iso, runner);
        var pro = (await source.ImagesAsync()).Single(i => i.Name == "Windows 11 Pro");
        // The options give the target folder, Pro's index, an updates folder holding one .msu and
        // a work folder under temp, which must be empty once the build ends.
        var result = await new SetupMediaBuilder(runner).BuildAsync(source,
            new SetupMediaOptions(target, null, null, pro.Index, false, null, Path.Combine(temp.Path, "updates"),
                CleanupComponents: true, BootDrivers: false, WorkFolder: temp.Folder("arbeit")),
            new SyncProgress(p => phases.Add(p.Phase)), CancellationToken.None);

        // The target in the result ends with a directory separator.
        Assert.Equal(target + Path.DirectorySeparatorChar, result.Target);
        Assert.Equal(1, result.UpdateCount);
        Assert.Equal("setup", File.ReadAllText(Path.Combine(target, "setup.exe")));
        Assert.True(File.Exists(Path.Combine(target, "boot", "bcd")));
        Assert.True(File.Exists(Path.Combine(target, "sources", "lang.ini")));
        // The built install.wim is read back through dism and holds only the exported Pro image.
        var built = DismOutput.Images(await runner.DismAsync($"/Get-WimInfo /WimFile:\"{Path.Combine(target, "sources", "install.wim")}\""));
        Assert.Equal("Windows 11 Pro", Assert.Single(built).Name);
        Assert.Empty(Directory.EnumerateFileSystemEntries(Path.Combine(temp.Path, "arbeit")));
        // Distinct keeps the first occurrence of each phase, so this checks the order in which
        // phases first appear, not how often each was reported.
        Assert.Equal([SetupPhase.ExportImage, SetupPhase.MountImage, SetupPhase.AddUpdates, SetupPhase.Cleanup,
                SetupPhase.SaveImage, SetupPhase.CompactImage, SetupPhase.WriteImage, SetupPhase.Tidy],
            phases.Distinct());
    }

    [Fact]
    public async Task FailingDismThrowsItsErrorAndExitCode()
    {
        using var temp = new TempFolder();
        var runner = new ToolRunner(Path.Combine(temp.Path, "log.txt"));

        // dism fails on a missing wim, and DismAsync turns that failure into a SetupToolException.
        var ex = await Assert.ThrowsAsync<SetupToolException>(() =>
            runner.DismAsync($"/Get-WimInfo /WimFile:\"{Path.Combine(temp.Path, "fehlt.wim")}\""));

        Assert.NotEqual(0, ex.ExitCode);
        Assert.Contains("fehlt.wim", ex.Message);
        // The message carries the tool's error but not the trailing log-file hint.
        Assert.DoesNotContain("DISM log file", ex.Message);
        // The command line reaches the log file even when the tool fails.
        Assert.Contains("/Get-WimInfo", File.ReadAllText(runner.LogFile));
    }

    /// <summary>
    /// Runs once before the class is first used, so every test resolves dism through the prepended
    /// folder.
    /// </summary>
    static SetupMediaTests()
    {
        // The dism stand-in is found by name on the search path, as the real one is on Windows.
        var stubs = Path.Combine(ProgramSources.Root, "stubs", "Dism");
        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        // The check keeps PATH from listing the folder twice.
        if (!path.Split(Path.PathSeparator).Contains(stubs))
            Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + path);
    }

    /// <summary>
    /// Reads stdout to the end before WaitForExit, so a full pipe cannot stall the tool, and fails
    /// the test on a non-zero exit code.
    /// </summary>
    private static void Wimlib(params string[] args)
    {
        var info = new ProcessStartInfo("wimlib-imagex") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) info.ArgumentList.Add(a);
        using var process = Process.Start(info)!;
        process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
    }

    /// <summary>
    /// Calls report on the reporting thread, unlike Progress&lt;T&gt;, which posts to a captured
    /// context, so phases is complete as soon as BuildAsync returns.
    /// </summary>
    private sealed class SyncProgress(Action<SetupProgress> report) : IProgress<SetupProgress>
    {
        public void Report(SetupProgress value) => report(value);
    }
}
