/*
 * Keeps SHA-256 file hash entries in memory, keyed by hash without regard to case, and mirrors
 * them in a file with one JSON entry per line. The constructor loads the file once, Add appends
 * only entries that are new, and Forget rewrites the whole file. Every read and write takes the
 * same lock, so the dictionary and the file change together.
 */
using System.Text;
using System.Text.Json;

namespace DALSARIO.Explorer.Core.Blocklist;

/// <summary>
/// Die Löschsperre als Datei. Ein Eintrag je Zeile, zeilenweises JSON — man soll sie bei Bedarf
/// auch in einem Editor ansehen können. Sie liegt im Benutzerprofil.
/// </summary>
public sealed class BlocklistStore
{
    public const string ExplorerLabel = "DALSARIO.Explorer: gelöscht und gemerkt";

    public static string DefaultPath
    {
        get
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "DALSARIO", "Explorer", "gemerkt.jsonl");
        }
    }

    readonly string _path;
    readonly Lock _lock = new();
    Dictionary<string, HashEntry> _entries = new(StringComparer.OrdinalIgnoreCase);

    public BlocklistStore(string path)
    {
        _path = path;
        Load();
    }

    public IReadOnlyList<HashEntry> Entries
    {
        get
        {
            using (_lock.EnterScope())
            {
                return _entries.Values.OrderByDescending(e => e.RecordedAtUtc).ToList();
            }
        }
    }

    /// <summary>Die in der Liste vorkommenden Längen.</summary>
    public IReadOnlySet<long> Lengths
    {
        get
        {
            using (_lock.EnterScope())
            {
                return _entries.Values.Select(e => e.Length).ToHashSet();
            }
        }
    }

    public HashEntry? Find(string hash, long length)
    {
        using (_lock.EnterScope())
        {
            // A matching hash is not enough, because the stored length must also equal the given
            // one, else the result is null.
            return _entries.TryGetValue(hash, out var e) && e.Length == length ? e : null;
        }
    }

    public void Add(IEnumerable<HashEntry> entries)
    {
        using (_lock.EnterScope())
        {
            // TryAdd runs inside Where while ToList enumerates, so hashes already stored or
            // repeated within the batch are dropped and only first-seen entries are written.
            var neu = entries.Where(e => _entries.TryAdd(e.Hash, e)).ToList();
            if (neu.Count == 0) return;

            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.AppendAllLines(_path, neu.Select(e => JsonSerializer.Serialize(e)), Encoding.UTF8);
        }
    }

    public void Forget(IEnumerable<string> hashes)
    {
        using (_lock.EnterScope())
        {
            // Count walks every hash and removes each one; if none was present, the file is left
            // untouched.
            if (hashes.Count(_entries.Remove) == 0) return;

            // The full list goes to a side file first, then replaces the original in one move
            // instead of being overwritten in place.
            var neu = _path + ".neu";
            File.WriteAllLines(neu, _entries.Values.Select(e => JsonSerializer.Serialize(e)), Encoding.UTF8);
            File.Move(neu, _path, overwrite: true);
        }
    }

    void Load()
    {
        if (!File.Exists(_path))
            return;

        var geladen = new Dictionary<string, HashEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (var zeile in File.ReadLines(_path))
        {
            if (string.IsNullOrWhiteSpace(zeile)) continue;
            HashEntry? e;
            try { e = JsonSerializer.Deserialize<HashEntry>(zeile); }
            catch (JsonException) { continue; }  // eine Zeile kaputt → die anderen bleiben
            // Only SHA256 entries with a 64-character hash are kept; on a repeated hash the first
            // line wins.
            if (e is { Algorithm: HashEntry.Sha256, Hash.Length: 64 })
                geladen.TryAdd(e.Hash, e);
        }
        _entries = geladen;
    }
}
