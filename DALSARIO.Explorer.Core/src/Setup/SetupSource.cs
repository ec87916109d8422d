/*
 * Opens a Windows installation source, either an ISO file or a folder, and exposes its root, its
 * install image and the boot.wim path. OpenAsync attaches an ISO through PowerShell unless it is
 * already attached, and remembers whether it did so; DisposeAsync detaches it only in that case.
 * Opening fails if sources has neither install.wim nor install.esd.
 */
namespace DALSARIO.Explorer.Core.Setup;

/// <summary>Offene Windows-Installationsquelle — ISO-Datei oder Ordner.</summary>
public sealed class SetupSource : IAsyncDisposable
{
    private readonly ToolRunner _runner;
    /// <summary>
    /// Full ISO path, set only when this instance attached it; null means nothing to detach.
    /// </summary>
    private readonly string? _mountedIso;

    private SetupSource(ToolRunner runner, string root, string installImage, string? mountedIso)
    { _runner = runner; Root = root; InstallImage = installImage; _mountedIso = mountedIso; }

    public string Root { get; }
    public string InstallImage { get; }
    public string BootImage => Path.Combine(Root, "sources", "boot.wim");

    public static async Task<SetupSource> OpenAsync(string source, ToolRunner runner, CancellationToken ct = default)
    {
        string root;
        string? mounted = null;

        // Only an existing file ending in .iso is attached; an existing folder is used directly,
        // and anything else throws.
        if (File.Exists(source) && source.EndsWith(".iso", StringComparison.OrdinalIgnoreCase))
        {
            // Polls up to 20 times at 500 ms for a drive letter, then prints "owned|letter", such
            // as "True|F".
            var output = await runner.PowerShellAsync(
                $"$p = {ToolRunner.Quote(Path.GetFullPath(source))}\n" +
                "$image = Get-DiskImage -ImagePath $p\n" +
                "$own = $false\n" +
                "if (-not $image.Attached) { $image = Mount-DiskImage -ImagePath $p -StorageType ISO -PassThru; $own = $true }\n" +
                "$letter = $null\n" +
                "for ($i = 0; $i -lt 20 -and -not $letter; $i++) { $letter = ($image | Get-Volume).DriveLetter; if (-not $letter) { Start-Sleep -Milliseconds 500 } }\n" +
                "if (-not $letter) { throw 'no drive letter' }\n" +
                "\"$own|$letter\"", ct);

            // "True|F" gives root "F:\" and records the ISO for detaching; "False|F" leaves an ISO
            // attached elsewhere alone.
            var parts = output.Split('\n')[^1].Trim().Split('|');
            if (parts.Length != 2 || parts[1].Length != 1) throw new SetupToolException(output, -1);
            root = parts[1] + ":\\";
            if (parts[0].Equals("True", StringComparison.OrdinalIgnoreCase)) mounted = Path.GetFullPath(source);
        }
        else if (Directory.Exists(source))
        {
            root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(source)) + Path.DirectorySeparatorChar;
        }
        else throw new FileNotFoundException(source);

        // install.wim is preferred when both install.wim and install.esd exist.
        var image = new[] { "install.wim", "install.esd" }.Select(n => Path.Combine(root, "sources", n))
                        .FirstOrDefault(File.Exists);
        // Created before the check, so an ISO attached here is detached again when no install
        // image is found.
        var src = new SetupSource(runner, root, image ?? "", mounted);
        if (image is null)
        {
            await src.DisposeAsync();
            throw new SetupToolException("sources\\install.wim", -2);
        }
        return src;
    }

    public async Task<IReadOnlyList<WindowsImage>> ImagesAsync(CancellationToken ct = default) =>
        DismOutput.Images(await _runner.DismAsync($"/Get-WimInfo /WimFile:\"{InstallImage}\"", ct: ct));

    public async ValueTask DisposeAsync()
    {
        if (_mountedIso is null) return;
        // CancellationToken.None lets the ISO be detached even after the caller cancelled.
        try { await _runner.PowerShellAsync("Dismount-DiskImage -ImagePath " + ToolRunner.Quote(_mountedIso) + " | Out-Null", CancellationToken.None); }
        catch (SetupToolException) { /* Datei ist vielleicht benutzt — Windows hängt sie irgendwann von selbst aus */ }
    }
}

public sealed class SetupToolException(string message, int exitCode) : Exception(message)
{
    /// <summary>
    /// IsNotApplicable compares this with DISM's 0x800f081e; -1, -2 and -3 are raised by the code
    /// shown here.
    /// </summary>
    public int ExitCode { get; } = exitCode;
}
