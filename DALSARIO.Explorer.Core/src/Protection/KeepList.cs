using System.IO;
using System.Text;
using System.Text.Json;

namespace DALSARIO.Explorer.Core.Protection;

/// <summary>
/// Die Liste der Pfade, die der Bereinigungsmodus nie berührt. Die Liste liegt im
/// Benutzerprofil.
/// </summary>
public sealed class KeepList
{
    private readonly string _file;
    private readonly Lock _lock = new();
    private List<KeepEntry> _entries;

    public KeepList(string file)
    {
        _file = file;
        _entries = Load(file);
    }

    /// <summary>Wo die Datei liegt.</summary>
    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "DALSARIO", "Explorer", "immer-belassen.json");

    public event EventHandler? Changed;

    public IReadOnlyList<KeepEntry> Entries
    {
        // Returns a sorted copy, so callers can enumerate it while entries are added or removed.
        get { lock (_lock) return _entries.OrderBy(e => e.Path, StringComparer.OrdinalIgnoreCase).ToList(); }
    }

    /// <summary>True, wenn der Pfad selbst unter einem gesicherten Pfad liegt.</summary>
    public bool IsKept(string path)
    {
        var normalized = Normalize(path);
        lock (_lock) return _entries.Any(e => IsSameOrBelow(normalized, e.Path));
    }

    /// <summary>
    /// True, wenn der Pfad einen gesicherten Pfad berühren würde – er liegt darunter oder
    /// ist selbst ein Ordner darüber. Ein angekreuzter Ordner, in dem ein Pfad gesichert
    /// ist, gilt damit ebenfalls als gesichert.
    /// </summary>
    public bool WouldTouchKept(string path)
    {
        var normalized = Normalize(path);
        // The second test catches ancestors: with C:\A\B kept, C:\A and C:\ count as kept too.
        lock (_lock) return _entries.Any(e =>
            IsSameOrBelow(normalized, e.Path) || IsSameOrBelow(e.Path, normalized));
    }

    /// <summary>Trennt eine Menge von Pfaden in frei bereinigbare und gesicherte.</summary>
    public (IReadOnlyList<string> Free, IReadOnlyList<string> Kept) Split(IEnumerable<string> paths)
    {
        var free = new List<string>();
        var kept = new List<string>();
        foreach (var path in paths) (WouldTouchKept(path) ? kept : free).Add(path);
        return (free, kept);
    }

    public void Add(string path, DateTimeOffset now)
    {
        var normalized = Normalize(path);
        lock (_lock)
        {
            // A path already present, compared without case, changes neither the file nor raises
            // the event.
            if (_entries.Any(e => string.Equals(e.Path, normalized, StringComparison.OrdinalIgnoreCase))) return;
            _entries.Add(new KeepEntry(normalized, now));
            Save();
        }
        // Raised after the lock is released, so handlers never run while holding it.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Remove(string path)
    {
        var normalized = Normalize(path);
        lock (_lock)
        {
            if (_entries.RemoveAll(e =>
                    string.Equals(e.Path, normalized, StringComparison.OrdinalIgnoreCase)) == 0) return;
            Save();
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The added separator stops C:\Data from matching C:\Database; a drive root such as C:\
    /// already ends with one.
    /// </summary>
    private static bool IsSameOrBelow(string path, string root) =>
        string.Equals(path, root, StringComparison.OrdinalIgnoreCase) ||
        path.StartsWith(root.EndsWith(Path.DirectorySeparatorChar)
            ? root : root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    internal static string Normalize(string path)
    {
        var full = Path.GetFullPath(path);
        // Short 8.3 names contain a tilde, so the slower lookup only runs then.
        if (full.Contains('~')) full = LongName(full);
        // C:\A\ and C:\A become the same entry; a drive root keeps its separator.
        return Path.TrimEndingDirectorySeparator(full);
    }

    [System.Runtime.InteropServices.DllImport("kernel32.dll",
        EntryPoint = "GetLongPathName", CharSet = System.Runtime.InteropServices.CharSet.Unicode,
        SetLastError = true)]
    private static extern int GetLongPathName(string shortPath, StringBuilder longPath, int bufferLength);

    /// <summary>
    /// Löst Kurznamen im Pfad in lange Namen auf, damit dieselbe Datei immer in derselben
    /// Form in der Liste steht. Aufgelöst wird der längste vorhandene Teil des Pfads; der
    /// nicht vorhandene Rest wird unverändert angehängt. Gelingt das Auflösen nicht, bleibt
    /// der Pfad, wie er ist.
    /// </summary>
    private static string LongName(string full)
    {
        var missingTail = "";
        var probe = full;
        // GetLongPathName needs an existing path, so walk up to the deepest part that exists and
        // keep the rest aside.
        while (!Directory.Exists(probe) && !File.Exists(probe))
        {
            var parent = Path.GetDirectoryName(probe);
            if (parent is null) break;
            missingTail = Path.Combine(Path.GetFileName(probe), missingTail);
            probe = parent;
        }

        var longProbe = new StringBuilder(32767);
        var length = GetLongPathName(probe, longProbe, longProbe.Capacity);
        // Zero means failure and a length at or above the capacity means the buffer was too small;
        // both keep the input.
        return length > 0 && length < longProbe.Capacity
            ? Path.Combine(longProbe.ToString(), missingTail) : full;
    }

    private void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
        var temp = _file + ".neu";
        // Writing a temporary file and moving it over keeps the old list intact if writing stops
        // midway.
        File.WriteAllText(temp, JsonSerializer.Serialize(_entries, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(temp, _file, overwrite: true);
    }

    private static List<KeepEntry> Load(string file)
    {
        try
        {
            var loaded = !File.Exists(file) ? [] :
                JsonSerializer.Deserialize<List<KeepEntry>>(File.ReadAllText(file)) ?? [];
            // Stored paths are normalized again, so hand-edited entries compare like new ones.
            return loaded.Select(e => e with { Path = Normalize(e.Path) }).ToList();
        }
        catch (JsonException)
        {
            // The unreadable file is set aside, not overwritten by the next save, and the list
            // starts empty. Only JSON errors are caught; I/O errors leave the constructor.
            File.Move(file, file + ".defekt", overwrite: true);
            return [];
        }
    }
}
