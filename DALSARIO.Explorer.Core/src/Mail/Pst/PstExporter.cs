using System.Globalization;
using System.Text;

namespace DALSARIO.Explorer.Core.Mail.Pst;

/// <summary>Export progress, reported at most every 150 ms and once more at the end.</summary>
public sealed record PstExportProgress(int Done, int Total, string Folder)
{
    /// <summary>Messages per second as text, with one decimal place.</summary>
    public static string Rate(int count, TimeSpan elapsed) =>
        (elapsed.TotalSeconds > 0 ? count / elapsed.TotalSeconds : 0).ToString("0.#", CultureInfo.CurrentCulture);
}

/// <summary>Outcome of an export run. ErrorLog is null when nothing failed.</summary>
public sealed record PstExportResult(int Exported, int Failed, int Folders,
    string TargetFolder, string? ErrorLog);

/// <summary>
/// Writes every folder of a <see cref="PstStore"/> that holds messages as .eml: folder hierarchy becomes a directory
/// tree under targetRoot and every message a file named "yyyy-MM-dd HHmm Subject.eml" (local time,
/// suffix " (2)", " (3)" … in case of collisions). Messages that fail to parse are counted and
/// collected in "Fehler beim Export.txt"; the rest of the run keeps going. File write times are
/// set to the message's Date.
/// </summary>
public static class PstExporter
{
    public static PstExportResult Export(PstStore store, PstFolder start, string targetRoot,
        IProgress<PstExportProgress>? progress, CancellationToken ct)
    {
        var storeDir = Path.Combine(targetRoot, EmlWriter.SafeName(store.Name, 80));
        int total = start.TotalMessages, done = 0, failed = 0, folders = 0;
        var errors = new StringBuilder();
        // MinValue makes the first message report at once.
        var lastReport = DateTime.MinValue;

        foreach (var folder in PstStore.Descendants(start))
        {
            // Folders without messages get no directory and are not counted.
            if (folder.Messages.Count == 0)
                continue;
            // Cancellation is checked per folder and per message. The exception passes the catch
            // filter, so no error log or final report is written.
            ct.ThrowIfCancellationRequested();

            var dir = Path.Combine(storeDir, FolderPath(folder, start));
            Directory.CreateDirectory(dir);
            ++folders;
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var nid in folder.Messages)
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    var message = store.ReadMessage(nid);
                    var name = FileName(message);
                    var stem = name;
                    // Names already used in this folder are kept case-insensitively, and existing
                    // files are also skipped, so earlier runs are never overwritten. If
                    // "2024-03-01 0930 Hallo" is taken, the loop tries " (2)", then " (3)".
                    for (int n = 2; !used.Add(stem) || File.Exists(Path.Combine(dir, stem + ".eml")); ++n)
                        stem = $"{name} ({n})";
                    var filePath = Path.Combine(dir, stem + ".eml");
                    File.WriteAllBytes(filePath, EmlWriter.Write(message));
                    if (message.Date is { } sent)
                        File.SetLastWriteTimeUtc(filePath, sent);
                }
                catch (Exception e) when (e is InvalidDataException or IOException or NotSupportedException
                    or ArgumentException or IndexOutOfRangeException)
                {
                    ++failed;
                    errors.Append(CultureInfo.InvariantCulture, $"{folder.Path}\tElement {nid:X}\t{e.Message}").Append("\r\n");
                }
                // Failed messages count too, which keeps done in step with total. Exported is done
                // minus failed.
                ++done;

                var now = DateTime.UtcNow;
                if ((now - lastReport).TotalMilliseconds >= 150)
                {
                    lastReport = now;
                    progress?.Report(new PstExportProgress(done, total, folder.Path));
                }
            }
        }
        // This final report bypasses the 150 ms throttle and clears the folder name.
        progress?.Report(new PstExportProgress(done, total, ""));

        string? log = null;
        if (errors.Length > 0)
        {
            Directory.CreateDirectory(storeDir);
            log = Path.Combine(storeDir, "Fehler beim Export.txt");
            // UTF8Encoding(true) writes a byte order mark.
            File.WriteAllText(log, errors.ToString(), new UTF8Encoding(true));
        }
        return new PstExportResult(done - failed, failed, folders, storeDir, log);
    }

    /// <summary>Relative path of a folder below the export root ("Posteingang\Sub").</summary>
    private static string FolderPath(PstFolder folder, PstFolder start)
    {
        var parts = new List<string>();
        // The start folder adds no segment, so its own messages go directly into storeDir.
        for (var f = folder; f is not null && f != start; f = f.Parent)
            parts.Insert(0, EmlWriter.SafeName(f.Name, 60));
        return Path.Combine([.. parts]);
    }

    private static string FileName(PstMessage message)
    {
        var date = message.Date?.ToLocalTime().ToString("yyyy-MM-dd HHmm", CultureInfo.InvariantCulture) ?? "ohne Datum";
        var subject = string.IsNullOrWhiteSpace(message.Subject) ? "(kein Betreff)" : message.Subject;
        return EmlWriter.SafeName(date + " " + subject, 100);
    }
}
