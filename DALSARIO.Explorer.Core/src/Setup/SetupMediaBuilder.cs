/*
 * Builds Windows installation media in exactly one target: a folder, a USB stick or an ISO file.
 * BuildAsync exports the chosen edition from the source's install image into a working folder. If
 * there are drivers or updates, it mounts that copy, adds them, commits and recompresses it, and
 * it can also add storage drivers to a copy of boot.wim. It then prepares the target, checks free
 * space and copies the source tree plus the rebuilt images, splitting install.wim for a stick when
 * it is too large; for an ISO it writes the file from the staged folder. The local mounted flag
 * tells the finally block whether an image must be discarded before the working folder is deleted.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace DALSARIO.Explorer.Core.Setup;

/// <summary>
/// Baut einen Windows-Installationsdatenträger (Ordner, USB-Stick oder ISO-Datei);
/// Treiber und Updates kommen dabei ins Abbild.
/// </summary>
public sealed partial class SetupMediaBuilder(ToolRunner runner)
{
    /// <summary>
    /// Largest file FAT32 can hold, 2^32−1 bytes; a larger install.wim is split when the target is
    /// a stick.
    /// </summary>
    public const long Fat32MaxFile = 4_294_967_295;
    /// <summary>
    /// 32,000 MiB = 33,554,432,000 bytes, used in the stick script as the upper bound of the single
    /// partition.
    /// </summary>
    public const long Fat32MaxPartition = 32_000L * 1024 * 1024;
    private const string StickLabel = "WINSETUP";

    /// <summary>
    /// Steps run in a fixed order because both images share one mount folder: install.wim is
    /// committed and unmounted before boot.wim is mounted there.
    /// </summary>
    public async Task<SetupResult> BuildAsync(SetupSource source, SetupMediaOptions options,
        IProgress<SetupProgress> progress, CancellationToken ct)
    {
        // Counts the targets that are set: (null, null, "a.iso") gives 1 and passes, while none or
        // two set throws before anything touches the disk.
        if (new object?[] { options.TargetFolder, options.Usb, options.IsoFile }.Count(o => o is not null) != 1)
            throw new ArgumentException("Genau ein Ziel angeben.", nameof(options));

        var work = Path.Combine(options.WorkFolder, "dalsario-installationsmedium");
        var mount = Path.Combine(work, "mount");
        // Removes what a previous run left, including an image still mounted there, so Mount-Image
        // later starts with an empty folder.
        await ResetWorkAsync(work, mount);
        Directory.CreateDirectory(mount);

        // Set just before each Mount-Image and cleared only after a successful commit, so the
        // finally block discards exactly when an image may still be attached.
        var mounted = false;
        try
        {
            // Treiberordner: das, was dieser PC hat, und zusätzlich ein fremder.
            var driverFolders = new List<string>();
            if (options.DriversFromThisPc)
            {
                progress.Report(new SetupProgress(SetupPhase.ExportDrivers));
                var exported = Path.Combine(work, "treiber");
                Directory.CreateDirectory(exported);
                // Exports the drivers installed on the running system into a folder inside work,
                // which the finally block deletes again.
                await runner.DismAsync($"/Online /Export-Driver /Destination:\"{exported}\"", ct: ct);
                driverFolders.Add(exported);
            }
            if (!string.IsNullOrWhiteSpace(options.DriverFolder)) driverFolders.Add(options.DriverFolder);
            // A folder that does not exist counts 0, so with nothing found the mount step can be
            // skipped entirely.
            var driverCount = driverFolders.Sum(CountInfs);

            var updates = UpdateFiles(options.UpdateFolder);
            var skipped = new List<string>();
            var image = Path.Combine(work, "install.wim");

            // Das Abbild als „maximale“ Kopie ziehen: das verkleinert es oft schon um
            // ein Drittel, und nur so lässt es sich danach überhaupt bearbeiten.
            progress.Report(new SetupProgress(SetupPhase.ExportImage, 0));
            // Only the selected index is exported, so the new file holds one image and every later
            // call addresses it as index 1.
            await runner.DismAsync($"/Export-Image /SourceImageFile:\"{source.InstallImage}\" /SourceIndex:{options.ImageIndex} " +
                $"/DestinationImageFile:\"{image}\" /Compress:max /CheckIntegrity",
                Phase(progress, SetupPhase.ExportImage), ct);

            // Without drivers or updates the exported image is used unchanged and nothing is
            // mounted.
            if (driverCount > 0 || updates.Count > 0)
            {
                progress.Report(new SetupProgress(SetupPhase.MountImage, 0));
                // Set before the call, so a mount that fails halfway is still discarded in the
                // finally block.
                mounted = true;
                await runner.DismAsync($"/Mount-Image /ImageFile:\"{image}\" /Index:1 /MountDir:\"{mount}\"",
                    Phase(progress, SetupPhase.MountImage), ct);

                // Folders without .inf files get no Add-Driver call; /Recurse also picks up
                // packages in subfolders.
                foreach (var folder in driverFolders.Where(f => CountInfs(f) > 0))
                {
                    progress.Report(new SetupProgress(SetupPhase.AddDrivers, 0));
                    await runner.DismAsync($"/Image:\"{mount}\" /Add-Driver /Driver:\"{folder}\" /Recurse",
                        Phase(progress, SetupPhase.AddDrivers), ct);
                }
                for (var i = 0; i < updates.Count; i++)
                {
                    // For the second of five updates this reads "2/5 · name.msu" and is shown with
                    // that update's progress.
                    var detail = $"{i + 1}/{updates.Count} · {Path.GetFileName(updates[i])}";
                    progress.Report(new SetupProgress(SetupPhase.AddUpdates, 0, detail));
                    try
                    {
                        await runner.DismAsync($"/Image:\"{mount}\" /Add-Package /PackagePath:\"{updates[i]}\"",
                            Phase(progress, SetupPhase.AddUpdates, detail), ct);
                    }
                    catch (SetupToolException ex) when (IsNotApplicable(ex))
                    {
                        // DISM ordnet ein Paket nur einem Windows-Zweig zu (0x800f081e): das
                        // Sicherheitsupdate für 22H2 passt nicht nach 24H2. Der Rest wird
                        // angewendet, und die Datei bleibt im Ordner für den nächsten Wurf.
                        runner.Log("Übersprungen (passt nicht): " + updates[i]);
                        skipped.Add(Path.GetFileName(updates[i]));
                    }
                }

                // Cleanup only runs if at least one update was applied: with three updates and
                // three skipped, 3 > 3 is false.
                if (options.CleanupComponents && updates.Count > skipped.Count)
                {
                    progress.Report(new SetupProgress(SetupPhase.Cleanup, 0));
                    await runner.DismAsync($"/Image:\"{mount}\" /Cleanup-Image /StartComponentCleanup /ResetBase",
                        Phase(progress, SetupPhase.Cleanup), ct);
                }
                progress.Report(new SetupProgress(SetupPhase.SaveImage, 0));
                // /Commit writes the added drivers and packages back into install.wim; only then
                // is the image no longer mounted.
                await runner.DismAsync($"/Unmount-Image /MountDir:\"{mount}\" /Commit",
                    Phase(progress, SetupPhase.SaveImage), ct);
                mounted = false;

                progress.Report(new SetupProgress(SetupPhase.CompactImage, 0));
                var compact = Path.Combine(work, "install-neu.wim");
                // Exporting the committed image into a second file writes a fresh, maximally
                // compressed WIM, which then replaces the original under the same name, so later
                // steps keep using image.
                await runner.DismAsync($"/Export-Image /SourceImageFile:\"{image}\" /SourceIndex:1 " +
                    $"/DestinationImageFile:\"{compact}\" /Compress:max",
                    Phase(progress, SetupPhase.CompactImage), ct);
                File.Delete(image);
                File.Move(compact, image);
            }

            // Starttreiber ins Setup-Programm, sonst zeigt Windows kein Laufwerk.
            string? bootImage = null;
            var bootDriverCount = 0;
            // A source without sources\boot.wim skips this step even when boot drivers were
            // requested.
            if (options.BootDrivers && File.Exists(source.BootImage))
            {
                var storage = Path.Combine(work, "setup-treiber");
                // Takes only storage-class packages from the same driver folders; if none are
                // found, boot.wim stays as it is in the source.
                bootDriverCount = CollectStorageDrivers(driverFolders, storage);
                if (bootDriverCount > 0)
                {
                    progress.Report(new SetupProgress(SetupPhase.BootDrivers));
                    bootImage = Path.Combine(work, "boot.wim");
                    File.Copy(source.BootImage, bootImage);
                    // Clears attributes such as read-only carried over from the source, so the
                    // copy can be mounted and committed.
                    File.SetAttributes(bootImage, FileAttributes.Normal);

                    // Picks the last image whose name contains "Setup"; if none matches, index 2
                    // is used.
                    var index = DismOutput.Images(await runner.DismAsync(
                        $"/Get-WimInfo /WimFile:\"{bootImage}\"", ct: ct)).LastOrDefault(i =>
                        i.Name.Contains("Setup", StringComparison.OrdinalIgnoreCase))?.Index ?? 2;
                    mounted = true;
                    await runner.DismAsync($"/Mount-Image /ImageFile:\"{bootImage}\" /Index:{index} /MountDir:\"{mount}\"", ct: ct);
                    await runner.DismAsync($"/Image:\"{mount}\" /Add-Driver /Driver:\"{storage}\" /Recurse",
                        Phase(progress, SetupPhase.BootDrivers), ct);
                    await runner.DismAsync($"/Unmount-Image /MountDir:\"{mount}\" /Commit", ct: ct);
                    mounted = false;
                }
            }

            // Ziel
            string targetRoot;
            if (options.Usb is { } usb)
            {
                progress.Report(new SetupProgress(SetupPhase.PrepareStick));
                targetRoot = await PrepareStickAsync(usb, ct);
            }
            else if (options.IsoFile is not null)
            {
                // The ISO staging folder sits inside work and is therefore removed by the finally
                // block once the ISO is written.
                targetRoot = Path.Combine(work, "iso") + Path.DirectorySeparatorChar;
                Directory.CreateDirectory(targetRoot);
            }
            else
            {
                // Normalised to one trailing separator; an existing folder that has any content
                // throws, with the path as the message, instead of being written into.
                targetRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(options.TargetFolder!)) + Path.DirectorySeparatorChar;
                if (Directory.Exists(targetRoot) && Directory.EnumerateFileSystemEntries(targetRoot).Any())
                    throw new IOException(targetRoot);
                Directory.CreateDirectory(targetRoot);
            }

            var imageSize = new FileInfo(image).Length;
            // Only a stick is split; a folder or ISO target gets install.wim whole, whatever its
            // size.
            var split = options.Usb is not null && imageSize > Fat32MaxFile;
            // The source's own install images, and boot.wim when it was rebuilt, are left out of
            // the copy because the new versions are written separately.
            var skip = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                Path.Combine("sources", "install.wim"), Path.Combine("sources", "install.esd"),
                Path.Combine("sources", "install.swm"),
            };
            if (bootImage is not null) skip.Add(Path.Combine("sources", "boot.wim"));

            var files = Directory.EnumerateFiles(source.Root, "*", SearchOption.AllDirectories)
                .Select(f => (Full: f, Rel: Path.GetRelativePath(source.Root, f)))
                .Where(f => !skip.Contains(f.Rel))
                .ToList();
            // Example: 1.2 GB of source files + 4.5 GB image + 0.6 GB boot.wim gives need = 6.3
            // GB, checked against the drive of targetRoot.
            var need = files.Sum(f => new FileInfo(f.Full).Length) + imageSize +
                       (bootImage is null ? 0 : new FileInfo(bootImage).Length);
            // For a stick this is the new drive letter; for an ISO it is the drive of the working
            // folder.
            var free = new DriveInfo(Path.GetPathRoot(targetRoot)!).AvailableFreeSpace;
            if (free < need) throw new SetupSpaceException(need, free);
            if (options.IsoFile is not null)
            {
                // ISO-Datei und der Ordner dafür liegen am selben Platz, und die Datei
                // wächst, ehe der Ordner gelöscht werden kann: der Platzbedarf steigt kurz.
                var root = Path.GetPathRoot(Path.GetFullPath(options.IsoFile))!;
                var same = string.Equals(root, Path.GetPathRoot(targetRoot), StringComparison.OrdinalIgnoreCase);
                // With need = 6 GB and the ISO on the same drive as the staging folder, isoNeed =
                // 6 GB + 64 MiB + 6 GB; on another drive it is 6 GB + 64 MiB.
                var isoNeed = need + 64L * 1024 * 1024 + (same ? need : 0);
                var isoFree = new DriveInfo(root).AvailableFreeSpace;
                if (isoFree < isoNeed) throw new SetupSpaceException(isoNeed, isoFree);
            }

            // One counter spans all copies, so the reported fraction is measured against the whole
            // of need.
            var counter = new ByteCounter(need, progress);
            foreach (var (full, rel) in files) await CopyAsync(full, Path.Combine(targetRoot, rel), counter, ct);
            if (bootImage is not null) await CopyAsync(bootImage, Path.Combine(targetRoot, "sources", "boot.wim"), counter, ct);
            if (split)
            {
                progress.Report(new SetupProgress(SetupPhase.WriteImage, 0));
                // /FileSize:3800 limits each part to 3800 MB, below Fat32MaxFile.
                await runner.DismAsync($"/Split-Image /ImageFile:\"{image}\" /SWMFile:\"{Path.Combine(targetRoot, "sources", "install.swm")}\" /FileSize:3800",
                    Phase(progress, SetupPhase.WriteImage), ct);
            }
            else
            {
                await CopyAsync(image, Path.Combine(targetRoot, "sources", "install.wim"), counter, ct);
            }

            // Die ISO-Datei wird aus dem fertigen Ordner erzeugt und der Ordner dann gelöscht.
            if (options.IsoFile is not null)
            {
                // The working copy of install.wim is already in the staging folder, so deleting it
                // frees space before the ISO grows.
                File.Delete(image);
                progress.Report(new SetupProgress(SetupPhase.WriteIso, 0));
                await IsoWriter.WriteAsync(targetRoot, options.IsoFile,
                    options.EditionName ?? Path.GetFileNameWithoutExtension(options.IsoFile),
                    Phase(progress, SetupPhase.WriteIso), ct);
                // The staging folder is deleted in the finally block, so the result points to the
                // ISO file.
                targetRoot = options.IsoFile;
            }

            // Skipped updates are subtracted, so the count covers only updates that DISM applied.
            return new SetupResult(targetRoot, imageSize, driverCount, updates.Count - skipped.Count,
                bootDriverCount, split, skipped);
        }
        finally
        {
            // Runs after success, failure and cancellation alike: a still-mounted image is
            // discarded first, then work is deleted with every intermediate file.
            progress.Report(new SetupProgress(SetupPhase.Tidy));
            if (mounted) await DiscardAsync(mount);
            DeleteQuietly(work);
        }
    }

    /// <summary>DISM meldet ein Paket, das zu dieser Windows-Version nicht passt (0x800f081e).</summary>
    internal static bool IsNotApplicable(SetupToolException ex) =>
        ex.Message.Contains("0x800f081e", StringComparison.OrdinalIgnoreCase) ||
        ex.Message.Contains("not applicable", StringComparison.OrdinalIgnoreCase) ||
        ex.ExitCode == unchecked((int)0x800f081eu);

    /// <summary>Updates aus einem Ordner, in bekannter Reihenfolge (KB-Nummer).</summary>
    public static IReadOnlyList<string> UpdateFiles(string? folder)
    {
        // A null, blank or missing folder gives an empty list, so no updates are added.
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return [];
        // Only the folder's top level is scanned; files are ordered by KB number, then by name,
        // and files without a KB number come last.
        return Directory.EnumerateFiles(folder)
            .Where(f => f.EndsWith(".msu", StringComparison.OrdinalIgnoreCase) ||
                        f.EndsWith(".cab", StringComparison.OrdinalIgnoreCase))
            .OrderBy(f => KbNumber(Path.GetFileName(f)))
            .ThenBy(f => f, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Reads the first "kb" followed by 6 to 8 digits, ignoring case: "Windows-KB5040442-x64.msu"
    /// gives 5040442, and "readme.cab" gives long.MaxValue.
    /// </summary>
    internal static long KbNumber(string name)
    {
        var m = KbPattern().Match(name);
        return m.Success ? long.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) : long.MaxValue;
    }

    /// <summary>
    /// Counts .inf files recursively; a missing folder counts 0.
    /// </summary>
    public static int CountInfs(string folder) =>
        Directory.Exists(folder) ? Directory.EnumerateFiles(folder, "*.inf", SearchOption.AllDirectories).Count() : 0;

    /// <summary>
    /// Nur Treiber, die eine Festplatte, SSD oder einen Speichercontroller ansprechen —
    /// alles andere würde das Setup-Programm ohne Not aufblähen.
    /// </summary>
    internal static int CollectStorageDrivers(IEnumerable<string> driverFolders, string target)
    {
        // The result counts storage .inf files, not folders: a folder holding two of them is
        // copied twice under two numbers.
        var copied = 0;
        foreach (var inf in driverFolders.Where(Directory.Exists)
                     .SelectMany(f => Directory.EnumerateFiles(f, "*.inf", SearchOption.AllDirectories)))
        {
            string infClass;
            // An .inf that cannot be read is skipped rather than ending the run.
            try { infClass = DismOutput.InfClass(File.ReadLines(inf)); }
            catch (IOException) { continue; }
            if (!DismOutput.IsStorageClass(infClass)) continue;

            var packageFolder = Path.GetDirectoryName(inf)!;
            // The running number keeps packages with the same folder name apart: "1-name",
            // "2-name".
            var dest = Path.Combine(target,
                (++copied).ToString(CultureInfo.InvariantCulture) + "-" + Path.GetFileName(packageFolder));
            CopyTree(packageFolder, dest);
        }
        return copied;
    }

    private async Task<string> PrepareStickAsync(UsbTarget usb, CancellationToken ct)
    {
        // The script touches the disk only if it is on USB, is neither the system nor the boot
        // disk, and still has the size and serial captured in usb. It then makes the disk online
        // and writable, clears it unless it is RAW, creates one active MBR partition, formats it
        // FAT32 and prints the drive letter last. A 64 GB stick gets a 32,000 MiB partition; an 8
        // GB stick gets its size minus 16 MB.
        var script = $"$n = {usb.DiskNumber.ToString(CultureInfo.InvariantCulture)}\r\n" +
            $"$disk = Get-Disk -Number $n\r\n" +
            "if ($disk.BusType -ne 'USB' -or $disk.IsSystem -or $disk.IsBoot) " +
            "{ throw 'Kein USB-Datenträger oder Systemdatenträger.' }\r\n" +
            $"if ($disk.Size -ne {usb.Size.ToString(CultureInfo.InvariantCulture)} -or \"$($disk.SerialNumber)\".Trim() -ne " +
            $"{ToolRunner.Quote(usb.SerialNumber.Trim())}) {{ throw 'Der Datenträger hat sich geändert.' }}\r\n" +
            "if ($disk.IsOffline) { Set-Disk -Number $n -IsOffline $false }\r\n" +
            "if ($disk.IsReadOnly) { Set-Disk -Number $n -IsReadOnly $false }\r\n" +
            "if ($disk.PartitionStyle -ne 'RAW') { Clear-Disk -Number $n -RemoveData -RemoveOEM -Confirm:$false }\r\n" +
            "Initialize-Disk -Number $n -PartitionStyle MBR\r\n" +
            $"$size = [Math]::Min((Get-Disk -Number $n).Size - 16MB, {Fat32MaxPartition.ToString(CultureInfo.InvariantCulture)})\r\n" +
            "$part = New-Partition -DiskNumber $n -Size $size -IsActive -AssignDriveLetter\r\n" +
            $"Format-Volume -Partition $part -FileSystem FAT32 -NewFileSystemLabel '{StickLabel}' -Confirm:$false -Force | Out-Null\r\n" +
            "(Get-Partition -DiskNumber $n -PartitionNumber $part.PartitionNumber).DriveLetter";
        var output = await runner.PowerShellAsync(script, ct);
        // The drive letter must be the last line of output: "E" gives "E:\"; anything else throws
        // with the whole output.
        var letter = output.Split('\n')[^1].Trim();
        if (letter.Length != 1 || !char.IsLetter(letter[0])) throw new SetupToolException(output, -3);
        return letter + ":\\";
    }

    /// <summary>
    /// Räumt den Arbeitsordner auf und löst ein Abbild, das von einem früheren Lauf
    /// noch an diesem Ordner hängt — sonst liegt er wegen der Sperre nie mehr weg.
    /// </summary>
    private async Task ResetWorkAsync(string work, string mount)
    {
        // Only a non-empty mount folder suggests an image left attached; an empty one is simply
        // deleted with work.
        if (Directory.Exists(mount) && Directory.EnumerateFileSystemEntries(mount).Any())
            await DiscardAsync(mount);
        DeleteQuietly(work);
    }

    private async Task DiscardAsync(string mount)
    {
        // No cancellation token is passed, so cleanup still runs after the caller cancelled;
        // /Cleanup-Wim then removes stale mount data.
        try { await runner.DismAsync($"/Unmount-Image /MountDir:\"{mount}\" /Discard"); }
        catch (SetupToolException) { /* schon wieder ausgehängt, zum Beispiel vom letzten Lauf */ }
        try { await runner.DismAsync("/Cleanup-Wim"); }
        catch (SetupToolException) { /* andere Abbilder hängen noch — sie beim nächsten Anlauf */ }
    }

    private static void DeleteQuietly(string folder)
    {
        // Failures are swallowed so cleanup never hides the exception or result of the build.
        try { if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true); }
        catch (IOException) { /* ein Rest bleibt liegen; der nächste Lauf räumt ihn weg */ }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>Schreibt Fortschritt der gerade laufenden Phase auf ihren Balken.</summary>
    private static IProgress<double> Phase(IProgress<SetupProgress> progress, SetupPhase phase, string detail = "") =>
        new SyncProgress<double>(f => progress.Report(new SetupProgress(phase, f, detail)));

    /// <summary>Kopiert mit Fortschritt und setzt die Attribute der Kopie auf normal.</summary>
    private static async Task CopyAsync(string from, string to, ByteCounter counter, CancellationToken ct)
    {
        // FileMode.CreateNew throws if the target file exists, so nothing already at the target is
        // overwritten.
        Directory.CreateDirectory(Path.GetDirectoryName(to)!);
        await using var input = new FileStream(from, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, useAsync: true);
        await using var output = new FileStream(to, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 20, useAsync: true);
        // 4 MiB per read; the counter is fed after each write with the bytes actually read.
        var buffer = new byte[4 << 20];
        int read;
        while ((read = await input.ReadAsync(buffer, ct)) > 0)
        {
            await output.WriteAsync(buffer.AsMemory(0, read), ct);
            counter.Add(read);
        }
        File.SetAttributes(to, FileAttributes.Normal);
    }

    private static void CopyTree(string from, string to)
    {
        Directory.CreateDirectory(to);
        // Unlike CopyAsync this overwrites, and subfolders of the package are copied as well.
        foreach (var f in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
        {
            var dest = Path.Combine(to, Path.GetRelativePath(from, f));
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            File.Copy(f, dest, overwrite: true);
        }
    }

    [GeneratedRegex(@"kb(\d{6,8})", RegexOptions.IgnoreCase)]
    private static partial Regex KbPattern();

    /// <summary>Zählt geschriebene Bytes und meldet nicht öfter als alle 32 MB — sonst
    /// überschwemmt ein kopierender Stick die Oberfläche mit Nachrichten.</summary>
    private sealed class ByteCounter(long total, IProgress<SetupProgress> progress)
    {
        /// <summary>
        /// _reported holds the value of _done at the last report.
        /// </summary>
        private long _done, _reported;

        public void Add(long bytes)
        {
            _done += bytes;
            // With 4 MiB chunks a report goes out every eighth chunk, and always once total is
            // reached; a total of 0 reports a null fraction.
            if (_done - _reported < 32L << 20 && _done < total) return;
            _reported = _done;
            progress.Report(new SetupProgress(SetupPhase.WriteImage, total > 0 ? (double)_done / total : null));
        }
    }

    /// <summary>Meldet synchron, damit der Aufrufer Fortschritte ohne neuen Ablauf aufbereiten kann.</summary>
    private sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
    {
        /// <summary>
        /// Calls the callback directly on the calling thread, unlike Progress&lt;T&gt;, which posts
        /// to a captured synchronization context.
        /// </summary>
        public void Report(T value) => report(value);
    }
}
