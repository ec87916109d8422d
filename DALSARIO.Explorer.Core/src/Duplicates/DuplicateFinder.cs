/*
 * Finds files with identical content under a set of root folders. Files are walked depth-first and
 * bucketed by length. Each length bucket with more than one file is split by a SHA-256 of its
 * first 64 KiB, and head groups of larger files are split again by a full hash from FileHasher.
 * Only groups of two or more files go on to the next stage, so most files are read partially or
 * not at all. Progress is reported every thousand listed files and after each length bucket is
 * compared.
 */
using DALSARIO.Explorer.Core.Blocklist;
using DALSARIO.Explorer.Core.Cleanup;
using System.Security.Cryptography;

namespace DALSARIO.Explorer.Core.Duplicates;

/// <summary>
/// Total stays 0 during listing, since the number of files is not known until the walk ends.
/// </summary>
public sealed record DuplicateProgress(DuplicatePhase Phase, long Done, long Total, string Current);

public static class DuplicateFinder
{
	/// <summary>
	/// 65,536 bytes are read for the head hash.
	/// </summary>
	private const int HeadBytes = 0x10000;

	/// <summary>
	/// Cancellation yields a null result instead of a cancelled task. The Task.Run itself is
	/// started with CancellationToken.None so that the catch inside always runs.
	/// </summary>
	public static Task<IReadOnlyList<DuplicateGroup>> FindAsync(
		IReadOnlyList<string> roots, long minimumLength,
		IProgress<DuplicateProgress>? progress, CancellationToken ct)
		=> Task.Run(async () =>
		{
			try { return await FindCoreAsync(roots, minimumLength, progress, ct); }
			catch (OperationCanceledException) when (ct.IsCancellationRequested) { return null!; }
		}, CancellationToken.None);

	internal static async Task<IReadOnlyList<DuplicateGroup>> FindCoreAsync(
		IReadOnlyList<string> roots, long minimumLength,
		IProgress<DuplicateProgress>? progress, CancellationToken ct)
	{
		var bySize = new Dictionary<long, List<FileInfo>>();
		// Overlapping roots can reach the same file twice. This set keeps each path once, ignoring
		// case.
		var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		long listed = 0;

		foreach (var file in roots.SelectMany(root => Files(root, ct)))
		{
			if (!seen.Add(file.FullName)) { continue; }
			long length; try { length = file.Length; } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { continue; }
			// Math.Max floors the limit at 1, so empty files are never grouped, even with
			// minimumLength 0.
			if (length < Math.Max(1, minimumLength)) { continue; }

			if (!bySize.TryGetValue(length, out var list)) { bySize[length] = list = []; }
			list.Add(file);
			if (++listed % 1000 == 0)
			{
				progress?.Report(new DuplicateProgress(DuplicatePhase.Listing, listed, 0, file.DirectoryName ?? ""));
			}
		}

		var candidates = bySize.Where(g => g.Value.Count > 1).ToList();
		var total = candidates.Sum(g => g.Value.Count);
		long done = 0;
		var groups = new List<DuplicateGroup>();

		foreach (var (length, files) in candidates)
		{
			// Files whose head cannot be read drop out here instead of failing the whole scan.
			var byHead = await GroupByAsync(files, f => HashAsync(f.FullName, HeadBytes, ct));
			foreach (var (head, candidate) in byHead.Where(g => g.Item2.Count > 1))
			{
				// A file of at most 64 KiB is wholly covered by its head hash, so that group is
				// kept without a second read. For example, two 40,000-byte files with equal head
				// hashes already form a final group.
				var byHash = length <= HeadBytes
					? [(head, candidate)]
					: await GroupByAsync(candidate, f => FileHasher.ComputeAsync(f.FullName, ct));

				foreach (var (hash, duplicates) in byHash.Where(g => g.Item2.Count > 1))
				{
					// Files are ordered by last write time, so Files[0] is the oldest copy.
					groups.Add(new DuplicateGroup(hash, length,
						duplicates.Select(f => new DuplicateFile(f.FullName, new DateTimeOffset(f.LastWriteTimeUtc, TimeSpan.Zero))).OrderBy(f => f.ModifiedAt).ToList()));
				}
			}

			// done counts every file in the bucket, including ones that matched nothing, so it
			// reaches total at the end.
			done += files.Count;
			progress?.Report(new DuplicateProgress(DuplicatePhase.Comparing, done, total, files[0].DirectoryName ?? ""));
		}

		// Biggest waste comes first, and ties are ordered by the oldest file's path.
		return [.. groups.OrderByDescending(g => g.WastedBytes).ThenBy(g => g.Files[0].Path, StringComparer.OrdinalIgnoreCase)];
	}

	private static async Task<List<(string, List<FileInfo>)>> GroupByAsync(IEnumerable<FileInfo> files, Func<FileInfo, Task<string>> key)
	{
		var groups = new Dictionary<string, List<FileInfo>>(StringComparer.Ordinal);
		foreach (var file in files)
		{
			// Unreadable files are skipped and never form a group.
			string hash; try { hash = await key(file); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { continue; }
			if (!groups.TryGetValue(hash, out var list)) { groups[hash] = list = []; }
			list.Add(file);
		}
		return [.. groups.Select(g => (g.Key, g.Value))];
	}

	private static async Task<string> HashAsync(string path, int count, CancellationToken ct)
	{
		await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 4096, useAsync: true);
		var buffer = new byte[count];
		// With throwOnEndOfStream false, a shorter file returns fewer bytes, and only those bytes
		// are hashed.
		var read = await stream.ReadAtLeastAsync(buffer, count, throwOnEndOfStream: false, ct);
		return Convert.ToHexString(SHA256.HashData(buffer.AsSpan(0, read)));
	}

	private static IEnumerable<FileInfo> Files(string root, CancellationToken ct)
	{
		// AttributesToSkip None includes hidden and system entries, which are skipped by default.
		var options = new EnumerationOptions { IgnoreInaccessible = true, AttributesToSkip = FileAttributes.None, RecurseSubdirectories = false };
		var pending = new Stack<DirectoryInfo>();
		pending.Push(new DirectoryInfo(root));
		while (pending.Count > 0)
		{
			ct.ThrowIfCancellationRequested();
			var dir = pending.Pop();
			List<FileSystemInfo> entries; try { entries = [.. dir.EnumerateFileSystemInfos("*", options)]; } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { continue; }

			foreach (var entry in entries)
			{
				if (entry is FileInfo file) { yield return file; continue; }
				// Directories that CleanupRules.IsProtected flags are not descended, but files
				// directly inside a root are still listed.
				if (entry is DirectoryInfo sub && !CleanupRules.IsProtected(sub)) { pending.Push(sub); }
			}
		}
	}
}
