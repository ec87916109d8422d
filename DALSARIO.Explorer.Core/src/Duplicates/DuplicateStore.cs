/*
 * Keeps the last duplicate results as camel-cased JSON, by default under the user's application
 * data. Replace folds a new scan into the stored data: old entries under the scanned roots are
 * dropped and replaced by the new groups, while entries elsewhere are kept. The merged list is
 * written to a side file and then moved over the target, so the target is only ever replaced by a
 * fully written file.
 */
using System.Text.Json;

namespace DALSARIO.Explorer.Core.Duplicates;

public sealed class DuplicateStore(string path)
{
	private static readonly JsonSerializerOptions Options = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

	public static string DefaultPath => Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DALSARIO", "Explorer", "dubletten.json");

	/// <summary>
	/// A missing file, invalid JSON, a read error or a JSON null all yield an empty list.
	/// </summary>
	public IReadOnlyList<DuplicateGroup> Load()
	{
		try
		{
			return File.Exists(path)
				? JsonSerializer.Deserialize<List<DuplicateGroup>>(File.ReadAllText(path), Options) ?? []
				: [];
		}
		catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException) { return []; }
	}

	public IReadOnlyList<DuplicateGroup> Replace(IReadOnlyList<string> roots, IReadOnlyList<DuplicateGroup> found)
	{
		var merged = Merge(Load(), roots, found);

		Directory.CreateDirectory(Path.GetDirectoryName(path)!);
		var writing = path + ".tmp";
		File.WriteAllText(writing, JsonSerializer.Serialize(merged, Options));
		File.Move(writing, path, overwrite: true);
		return merged;
	}

	public void Clear() => File.Delete(path);

	internal static List<DuplicateGroup> Merge(
		IReadOnlyList<DuplicateGroup> old, IReadOnlyList<string> roots, IReadOnlyList<DuplicateGroup> found)
	{
		// The separator keeps root C:\Data from matching C:\Database\x.txt; a drive root already ends in one.
		var prefixes = roots.Select(r => Path.EndsInDirectorySeparator(r) ? r : r + Path.DirectorySeparatorChar).ToList();
		// This is a prefix test, so files in subfolders of a root count as inside it.
		bool inRoot(string file) => prefixes.Any(p => file.StartsWith(p, StringComparison.OrdinalIgnoreCase));

		var byContent = new Dictionary<(string Hash, long Length), Dictionary<string, DuplicateFile>>();

		void Add(DuplicateGroup group, IEnumerable<DuplicateFile> files)
		{
			// Groups are keyed by hash plus length, and paths are case-insensitive, so a path
			// appears once per key and a later add overwrites an earlier one.
			if (!byContent.TryGetValue((group.Hash, group.Length), out var set)) { byContent[(group.Hash, group.Length)] = set = new(StringComparer.OrdinalIgnoreCase); }
			foreach (var file in files) { set[file.Path] = file; }
		}

		// Old data is added first so that found entries win for the same path.
		foreach (var group in old) { Add(group, group.Files.Where(f => !inRoot(f.Path))); }
		foreach (var group in found) { Add(group, group.Files); }

		// Groups left with one file are dropped. For example, an old group {C:\A\x, D:\y}
		// rescanned at C:\A with nothing found keeps only D:\y and disappears.
		return [.. byContent.Where(g => g.Value.Count > 1)
			.Select(g => new DuplicateGroup(g.Key.Hash, g.Key.Length, [.. g.Value.Values.OrderBy(f => f.Path, StringComparer.OrdinalIgnoreCase)]))
			.OrderByDescending(g => g.WastedBytes)];
	}
}
