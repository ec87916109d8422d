using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DALSARIO.Explorer.Core.Wipe;

/// <summary>Hält das Protokoll der Löschungen und gibt die laufenden Belegnummern aus.</summary>
/// <param name="path">Ablageort der Protokolldatei.</param>
public sealed class WipeStore(string path)
{
    /// <summary>Einstellungen für die Protokolldatei: eingerückt, Aufzählungen als Text.</summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>Standardprotokoll in der gemeinsamen Programmdatenablage der Arbeitsstation.</summary>
    public static string DefaultPath { get; } = System.IO.Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.CommonApplicationData), "DALSARIO", "Explorer", "loeschungen.json");

    /// <summary>Ablageort der Protokolldatei.</summary>
    public string Path { get; } = path;

    /// <summary>Lädt das Protokoll. Fehlt die Datei, ist das Protokoll leer.</summary>
    /// <returns>Eintragungen in der Reihenfolge der Ablage.</returns>
    public IReadOnlyList<WipeRecord> Load()
    {
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                // Read-only sharing keeps the log from being read while Change rewrites it; that
                // IOException is retried as in Change. A missing file or folder reads as an empty
                // log and creates nothing.
                using var stream = new FileStream(Path, FileMode.Open, FileAccess.Read, FileShare.Read);
                return JsonSerializer.Deserialize<List<WipeRecord>>(stream, Json) ?? [];
            }
            catch (FileNotFoundException)
            {
                return [];
            }
            catch (DirectoryNotFoundException)
            {
                return [];
            }
            catch (IOException) when (attempt < 20)
            {
                // Die Datei wird gerade geschrieben; kurz gewartet und erneut versucht.
                Thread.Sleep(100);
            }
        }
    }

    /// <summary>Hängt Eintragungen an das Protokoll an und zählt ihnen die Belegnummern.</summary>
    /// <param name="records">Anzufügende Eintragungen.</param>
    /// <param name="letter">Gerätebuchstabe für die Belegnummern.</param>
    /// <returns>Die um ihre Belegnummern ergänzten, tatsächlich angefügten Eintragungen.</returns>
    public IReadOnlyList<WipeRecord> Add(IEnumerable<WipeRecord> records, char letter = WipeNumbers.DefaultLetter)
    {
        // Change may run the lambda again after a failed attempt, so only the last pass's result
        // is returned.
        IReadOnlyList<WipeRecord> added = Array.Empty<WipeRecord>();
        Change(list =>
        {
            added = WipeNumbers.Assign(list, records, letter);
            list.AddRange(added);
        });
        return added;
    }

    /// <summary>Führt Eintragungen eines anderen Rechners ein. Eintragungen, die es schon gibt, bleiben
    /// unangetastet; Belegnummern, die bereits vergeben sind, werden gemeldet.</summary>
    /// <param name="records">Eintragungen aus einer anderen Protokolldatei.</param>
    /// <param name="letter">Gerätebuchstabe, den die eingeführten Eintragungen erhalten, wenn sie noch keine
    /// Nummer führen.</param>
    /// <returns>Zusammenfassung der Einführung.</returns>
    public WipeMergeResult Merge(IEnumerable<WipeRecord> records, char letter = WipeNumbers.DefaultLetter)
    {
        var result = new WipeMergeResult([], 0, []);
        Change(list =>
        {
            var known = list.Select(r => r.Id).ToHashSet();
            // Add returns false for IDs already in the log and for repeats within the batch, so
            // each ID enters once and the first copy wins.
            var incoming = records.Where(r => known.Add(r.Id)).ToList();

            // Grouping tolerates numbers already duplicated in the log, compared ignoring case,
            // where a plain ToDictionary would throw.
            var numbers = list.Where(r => r.Number.Length > 0)
                              .GroupBy(r => r.Number, StringComparer.OrdinalIgnoreCase)
                              .ToDictionary(g => g.Key, g => g.First().Id, StringComparer.OrdinalIgnoreCase);
            // Reused numbers are only reported; those records are still added with them.
            var reused = incoming.Where(r => r.Number.Length > 0 && numbers.ContainsKey(r.Number))
                                 .Select(r => r.Number).ToList();

            var withNumber = incoming.Where(r => r.Number.Length > 0).ToList();
            // These are added before numbering so WipeNumbers.Assign sees their numbers in the
            // list.
            list.AddRange(withNumber);
            var numbered = WipeNumbers.Assign(list, incoming.Where(r => r.Number.Length == 0), letter);
            list.AddRange(numbered);
            result = new WipeMergeResult([.. withNumber, .. numbered],
                records.Count() - incoming.Count, reused);
        });
        return result;
    }

    /// <summary>Ordnet bereits protokollierte Löschungen nachträglich einem Lauftitel zu und übernimmt dessen
    /// Auftraggeber und Arbeitsbezeichnung.</summary>
    /// <param name="ids">Kennungen der Eintragungen.</param>
    /// <param name="jobId">Lauftitel; <c>null</c> hebt die Zuordnung auf.</param>
    /// <param name="customer">Auftraggeber.</param>
    /// <param name="reference">Arbeitsbezeichnung.</param>
    public void Assign(IReadOnlyCollection<Guid> ids, Guid? jobId, string customer, string reference)
    {
        var set = ids.ToHashSet();
        // IDs not in the log are ignored. Customer and reference are overwritten even when the job
        // is cleared.
        Change(list => { for (var i = 0; i < list.Count; i++) if (set.Contains(list[i].Id)) list[i] = list[i] with { JobId = jobId, Customer = customer, Reference = reference }; });
    }

    private void Change(Action<List<WipeRecord>> change)
    {
        // Without the folder, OpenOrCreate throws DirectoryNotFoundException, an IOException, and
        // would use up the retries.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
        // Attempts 0 to 19 wait 100 ms after an IOException, about 2 seconds in all. The 21st
        // failure propagates.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                // Read-only sharing makes a second writer fail with an IOException, which the
                // retry absorbs.
                using var stream = new FileStream(Path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
                // A freshly created file is empty and would not parse as JSON.
                var list = stream.Length > 0
                    ? JsonSerializer.Deserialize<List<WipeRecord>>(stream, Json) ?? []
                    : [];
                change(list);
                // Grow first so a full disk fails before old content is overwritten; trim afterwards
                // so shorter output leaves no tail of the old content.
                var bytes = JsonSerializer.SerializeToUtf8Bytes(list, Json);
                if (bytes.Length > stream.Length) stream.SetLength(bytes.Length);
                stream.Position = 0;
                stream.Write(bytes);
                stream.SetLength(bytes.Length);
                stream.Flush(true);
                break;
            }
            catch (IOException) when (attempt < 20)
            {
                // Die Datei ist gerade belegt; kurz gewartet und erneut versucht.
                Thread.Sleep(100);
            }
        }
    }
}
