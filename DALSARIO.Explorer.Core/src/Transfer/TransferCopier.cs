/*
 * Copies a list of scanned entries into a target root one by one, then writes a plain-text summary
 * there. CopyAsync works out each entry's target path and hands it to CopyOneAsync. CopyOneAsync
 * uses one shared 1 MiB buffer, writes to a sibling temp file, verifies it and only then moves it
 * to its final name. A file already at the target is never written: equal length and equal hash
 * give AlreadyThere, otherwise Unique picks a fresh numbered name. WriteReport takes the
 * CopyResult list from CopyAsync plus the unselected entries and turns them into the report file.
 */
using DALSARIO.Explorer.Core.FileSystem;

namespace DALSARIO.Explorer.Core.Transfer;

/// Kopiert die ausgewählten Dateien: zuerst als <c>.dalsario-umzug</c> ins Ziel,
/// dann geprüft, erst danach unter den Endnamen. Beschrieben
/// wird im Ziel <b>nie</b> eine Datei, die schon dort liegt – ein gleich großer Eintrag
/// wird gehasht (mitgenommen als „schon da"), alles andere bekommt einen eigenen Namen.
public static class TransferCopier
{
    /// <summary>
    /// Appended to each in-progress file name; Unique checks for it too, so a new name never
    /// collides with a half-written copy.
    /// </summary>
    private const string TempSuffix = ".dalsario-umzug";
    /// <summary>
    /// 1 MiB, used both as the FileStream buffer size and as the size of the single read/write
    /// array shared by all files in one run.
    /// </summary>
    private const int BufferSize = 1024 * 1024;

    /// Wie ein Eintrag am Ziel heißt – bei einer Windows-Installation ohne den
    /// führenden Benutzer-Ordner, sonst unverändert.
    public static string TargetRelative(TransferScan scan, TransferEntry entry) =>
        KeepRelative(scan, entry.RelativePath);

    /// <summary>
    /// Only for a Windows installation layout, a first segment of users, documents and settings or
    /// benutzer (any case) is dropped, e.g. Users\Home\Pictures\a.jpg becomes Home\Pictures\a.jpg.
    /// </summary>
    private static string KeepRelative(TransferScan scan, string relativePath)
    {
        if (scan.Layout != SourceLayout.WindowsInstall)
        {
            return relativePath;
        }
        var parts = relativePath.Split('\\');
        // Requires more than two segments, so a bare Users\a.jpg stays unchanged; only the first
        // segment is removed and the user folder below it remains.
        var underUsers = parts.Length > 2
            && parts[0].ToLowerInvariant() is "users" or "documents and settings" or "benutzer";
        return underUsers ? string.Join('\\', parts[1..]) : relativePath;
    }

    /// Wie ein ganzer Ordner am Ziel heißt – in unserer Pfadform noch mit einem
    /// Dateinamen, der wird dabei abgeschnitten.
    public static string KeepFolder(TransferScan scan, string folder) =>
        folder.Length == 0 ? "" : Path.GetDirectoryName(KeepRelative(scan, folder + "\\x")) ?? "";

    /// <summary>
    /// IO and access errors on one file become a Failed result and the loop goes on; cancellation
    /// and other exceptions end the whole run. Results come back in the same order as entries.
    /// </summary>
    public static async Task<IReadOnlyList<CopyResult>> CopyAsync(
        TransferScan scan,
        IReadOnlyList<TransferEntry> entries,
        string targetRoot,
        IProgress<TransferProgress>? progress,
        CancellationToken ct,
        TransferPlacement? placement = null)
    {
        var results = new List<CopyResult>(entries.Count);
        // Sum over all entries, used only as the total in progress reports.
        var totalBytes = entries.Sum(static e => e.Length);
        var bytesDone = 0L;
        var buffer = new byte[BufferSize];
        // Starts at MinValue so the first callback is reported; after that, reports arriving less
        // than 100 ms after the last one sent are dropped.
        var last = DateTime.MinValue;

        foreach (var entry in entries)
        {
            ct.ThrowIfCancellationRequested();
            // The placement decides the relative path; when it is null or returns null, the
            // structure-keeping TargetRelative is used.
            var target = Path.Combine(targetRoot, placement?.TargetRelative(scan, entry) ?? TargetRelative(scan, entry));
            // Bytes counted before this file; the callback adds the bytes done within the current
            // file to it.
            var startedAt = bytesDone;
            CopyResult result;
            try
            {
                result = await CopyOneAsync(entry, target, buffer, (fileBytes, phase) =>
                {
                    var now = DateTime.UtcNow;
                    if ((now - last).TotalMilliseconds < 100)
                    {
                        return;
                    }
                    last = now;
                    // results.Count is the number of finished files, so the file in progress is
                    // not yet counted.
                    progress?.Report(new TransferProgress(phase, results.Count, startedAt + fileBytes, entries.Count, totalBytes, entry.RelativePath));
                }, ct);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Die eine Datei muss nicht den Rest mitreißen
                result = new CopyResult(entry, target, CopyOutcome.Failed, ex.Message);
            }
            results.Add(result);
            // Advances by the scanned length rather than by bytes read, so a failed or already
            // present file still counts fully; with files of 10 and 20 bytes, bytesDone is 10
            // after the first whatever its outcome.
            bytesDone = startedAt + entry.Length;
        }

        // This last report skips the 100 ms throttle, so the caller always sees the end state with
        // every file counted.
        progress?.Report(new TransferProgress(TransferPhase.Copying, results.Count, bytesDone, entries.Count, totalBytes, ""));
        return results;
    }

    private static async Task<CopyResult> CopyOneAsync(
        TransferEntry entry,
        string target,
        byte[] buffer,
        Action<long, TransferPhase> report,
        CancellationToken ct)
    {
        // Creates the target folder tree before anything is checked or written there.
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);

        var renamed = false;
        // Only a file under the exact target name is checked; equal length is the cheap filter
        // before both files are hashed in full.
        if (File.Exists(target))
        {
            var existing = new FileInfo(target);
            if (existing.Length == entry.Length)
            {
                // A null hash for the existing file counts as different, so the copy goes to a new
                // name instead of being treated as already there.
                var existingHash = TransferScanner.Hash(target, long.MaxValue, ct);
                if (existingHash is not null && existingHash == TransferScanner.Hash(entry.Path, long.MaxValue, ct))
                {
                    return new CopyResult(entry, target, CopyOutcome.AlreadyThere, null);
                }
            }
            // Unterschiedlicher Inhalt mit gleichem Namen: nie überschreiben
            target = Unique(target);
            renamed = true;
        }

        // Built from the possibly renamed target, matching the temp name Unique checked for.
        var temp = target + TempSuffix;
        try
        {
            string sourceHash;
            // Read, write and delete sharing lets a source that another program still has open be
            // read.
            await using (var source = new FileStream(entry.Path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, BufferSize, FileOptions.SequentialScan | FileOptions.Asynchronous))
            await using (var output = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, BufferSize, FileOptions.Asynchronous))
            using (var hash = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256))
            {
                int read;
                var done = 0L;
                // Each chunk is hashed as it is written, so the source is read only once for both
                // copy and checksum.
                while ((read = await source.ReadAsync(buffer, ct)) > 0)
                {
                    hash.AppendData(buffer, 0, read);
                    await output.WriteAsync(buffer.AsMemory(0, read), ct);
                    done += read;
                    report(done, TransferPhase.Copying);
                }
                // FlushAsync empties the stream's buffer, then Flush(true) asks the OS to write
                // through to disk before the temp file is checked and renamed.
                await output.FlushAsync(ct);
                output.Flush(flushToDisk: true);
                sourceHash = Convert.ToHexString(hash.GetHashAndReset());
            }

            // Switches the reported phase to verifying with the file fully counted.
            report(entry.Length, TransferPhase.Verifying);
            // The temp file is read again and must hash to the same text as the hex SHA-256 from
            // the copy loop; on mismatch it is deleted and nothing appears under the target name.
            if (TransferScanner.Hash(temp, long.MaxValue, ct) != sourceHash)
            {
                File.Delete(temp);
                return new CopyResult(entry, target, CopyOutcome.Failed, "Prüfsumme der Kopie weicht ab");
            }
            // Runs only after verification; File.Move without overwrite throws if the name was
            // taken in the meantime, which lands in the catch below.
            File.Move(temp, target);
        }
        catch
        {
            // On any exception, including cancellation, the partial temp file is removed before
            // the exception goes on to CopyAsync.
            TryDelete(temp);
            throw;
        }

        // Zeitstempel der Quelle übernehmen; wo das Ziel sie nicht setzen kann,
        // bleibt es bei den eigenen.
        try
        {
            // The creation time is read from the source at this point, not taken from the scan.
            File.SetLastWriteTimeUtc(target, entry.ModifiedUtc);
            File.SetCreationTimeUtc(target, File.GetCreationTimeUtc(entry.Path));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }

        // Renamed marks that the original name was taken and a numbered name was used instead.
        return new CopyResult(entry, target, renamed ? CopyOutcome.Renamed : CopyOutcome.Copied, null);
    }

    /// Dateiname mit (2), (3) … im vorhandenen Ordner – der erste, der weder als
    /// Datei noch als Zwischenstand vorliegt.
    public static string Unique(string path)
    {
        // Numbering starts at 2 with no upper bound; for a\b.jpg with b (2).jpg present it returns
        // a\b (3).jpg.
        var folder = Path.GetDirectoryName(path)!;
        var stem = Path.GetFileNameWithoutExtension(path);
        var extension = Path.GetExtension(path);
        for (var n = 2; ; n++)
        {
            var candidate = Path.Combine(folder, $"{stem} ({n}){extension}");
            if (!File.Exists(candidate) && !File.Exists(candidate + TempSuffix))
            {
                return candidate;
            }
        }
    }

    /// <summary>
    /// Swallows IO and access errors, so the exception rethrown from the copy is the original one.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    // ----- Protokolldatei im Ziel -----

    /// Legt im Ziel eine <c>.txt</c> ab: was kopiert wurde, was am Ziel schon lag,
    /// was warum nicht mitgenommen wurde und wie die Ordner am Ziel abgelegt wurden.
    public static string WriteReport(
        TransferScan scan,
        string targetRoot,
        IReadOnlyList<CopyResult> results,
        IReadOnlyCollection<TransferEntry> notSelected,
        Func<TransferReason, string> reasonText,
        DateTime now,
        TransferPlacement? placement = null,
        Func<FolderPlacement, string>? placementText = null)
    {
        // Sizes use the current culture like the other numbers in the report.
        static string Size(long bytes) => ByteSize.Format(bytes, System.Globalization.CultureInfo.CurrentCulture);

        var text = new System.Text.StringBuilder();
        text.AppendLine("DALSARIO.Explorer – Zusammenräumen");
        text.AppendLine(System.Globalization.CultureInfo.CurrentCulture, $"Datum:  {now:dd.MM.yyyy HH:mm}");
        text.AppendLine(System.Globalization.CultureInfo.CurrentCulture, $"Quelle: {scan.Root}");
        text.AppendLine(System.Globalization.CultureInfo.CurrentCulture, $"Ziel:   {targetRoot}");
        text.AppendLine();

        // Copied and Renamed both count as transferred; AlreadyThere and Failed are counted
        // separately.
        var transferred = results.Where(static r => r.Outcome is CopyOutcome.Copied or CopyOutcome.Renamed).ToList();
        // Files already at the target come from two places: those skipped during the copy and
        // those the scan marked and left unselected.
        var already = results.Count(static r => r.Outcome == CopyOutcome.AlreadyThere)
            + notSelected.Count(static e => e.Reason == TransferReason.AlreadyAtTarget);
        var failed = results.Where(static r => r.Outcome == CopyOutcome.Failed).ToList();

        text.AppendLine(System.Globalization.CultureInfo.CurrentCulture, $"Kopiert und geprüft:   {transferred.Count:N0} Dateien, {Size(transferred.Sum(static r => r.Entry.Length))}");
        text.AppendLine(System.Globalization.CultureInfo.CurrentCulture, $"Schon am Ziel:         {already:N0} Dateien");
        text.AppendLine(System.Globalization.CultureInfo.CurrentCulture, $"Fehler:                {failed.Count:N0} Dateien");
        text.AppendLine(System.Globalization.CultureInfo.CurrentCulture, $"Nicht mitgenommen:     {notSelected.Count:N0} Dateien, {Size(notSelected.Sum(static e => e.Length))}");
        if (scan.DeniedFolders.Count > 0)
        {
            text.AppendLine(System.Globalization.CultureInfo.CurrentCulture, $"Nicht lesbare Ordner:  {scan.DeniedFolders.Count:N0}");
        }
        text.AppendLine();

        // Wo was ankommt
        if (placement is { IsDefault: false })
        {
            text.AppendLine("Ablage am Ziel (sonst Struktur erhalten)");
            // Folders are listed in case-insensitive order, with an empty key shown as the whole
            // source; without placementText the mode's enum name is printed.
            foreach (var (folder, choice) in placement.Folders.OrderBy(static f => f.Key, StringComparer.OrdinalIgnoreCase))
            {
                var how = placementText?.Invoke(choice) ?? choice.Mode.ToString();
                text.AppendLine(System.Globalization.CultureInfo.CurrentCulture, $"  {(folder.Length == 0 ? "(ganze Quelle)" : folder)}: {how}");
            }
            text.AppendLine();
        }

        text.AppendLine("Nicht mitgenommen, nach Grund");
        // Groups are ordered by the reason's enum value; the text is padded to 40 characters and
        // the count right-aligned in 10.
        foreach (var reason in notSelected.GroupBy(static e => e.Reason).OrderBy(static g => g.Key))
        {
            text.AppendLine(System.Globalization.CultureInfo.CurrentCulture, $"  {reasonText(reason.Key),-40} {reason.Count(),10:N0} Dateien  {Size(reason.Sum(static e => e.Length)),12}");
        }
        text.AppendLine();

        if (failed.Count > 0)
        {
            text.AppendLine("Fehler");
            foreach (var result in failed)
            {
                text.AppendLine(System.Globalization.CultureInfo.CurrentCulture, $"  {result.Entry.Path}: {result.Error}");
            }
            text.AppendLine();
        }

        if (scan.DeniedFolders.Count > 0)
        {
            text.AppendLine("Nicht lesbare Ordner (fehlende Rechte)");
            foreach (var folder in scan.DeniedFolders)
            {
                text.AppendLine("  " + folder);
            }
            text.AppendLine();
        }

        var renamed = results.Where(static r => r.Outcome == CopyOutcome.Renamed).ToList();
        if (renamed.Count > 0)
        {
            text.AppendLine("Unter anderem Namen abgelegt (Name am Ziel schon vergeben)");
            foreach (var result in renamed)
            {
                // Shows the scanned source path next to the new name relative to the target root.
                text.AppendLine(System.Globalization.CultureInfo.CurrentCulture, $"  {result.Entry.RelativePath} → {Path.GetRelativePath(targetRoot, result.Target)}");
            }
            text.AppendLine();
        }

        // Only entries the scan linked to another file are listed, with the path of the copy that
        // was kept or already present.
        var duplicates = notSelected.Where(static e => e.DuplicateOf is not null).ToList();
        if (duplicates.Count > 0)
        {
            text.AppendLine("Doppelt – stattdessen mitgenommen bzw. schon am Ziel");
            foreach (var entry in duplicates)
            {
                text.AppendLine(System.Globalization.CultureInfo.CurrentCulture, $"  {entry.RelativePath} = {entry.DuplicateOf}");
            }
            text.AppendLine();
        }

        text.AppendLine("Kopierte Dateien");
        foreach (var result in transferred)
        {
            var relative = Path.GetRelativePath(targetRoot, result.Target);
            // Marked as moved when the target folder differs, ignoring case, from the folder of
            // the structure-keeping path; a numbered name in the same folder is not marked.
            var moved = !string.Equals(Path.GetDirectoryName(relative), Path.GetDirectoryName(TargetRelative(scan, result.Entry)), StringComparison.OrdinalIgnoreCase);
            text.AppendLine(System.Globalization.CultureInfo.CurrentCulture, $"  {relative}  ({Size(result.Entry.Length)}){(moved ? "  ← " + result.Entry.RelativePath : "")}");
        }

        // Date and minute in the name keep reports of runs in different minutes side by side.
        var name = $"Zusammenräumen {now:yyyy-MM-dd HHmm}.txt";
        var path = Path.Combine(targetRoot, name);
        // Creates targetRoot in case no file was copied at all.
        Directory.CreateDirectory(targetRoot);
        // UTF-8 with a byte order mark, so editors can detect the encoding of umlauts and arrows.
        File.WriteAllText(path, text.ToString(), new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
        return path;
    }
}
