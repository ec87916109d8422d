/*
 * Builds a DiskInfo list from the local Windows Storage WMI namespace by joining query results on
 * their keys: media types by DeviceId text, volumes by access path, and partitions grouped by disk
 * number, all feeding the final disk query. Cancellation is checked only between queries, so a
 * query already running finishes before the token is seen.
 */
using System.Management;

namespace DALSARIO.Explorer.Core.Storage;

/// <summary>
/// Enumerates disks through the Storage management WMI namespace. Four
/// queries joined in memory: physical disks (media type), volumes (label,
/// file system and free space), partitions (extents and roles for the
/// layout map), and disks (model, bus, style, health). Async only in shape.
/// </summary>
public static class DiskReader
{
    private const string StorageScope = @"\\.\root\Microsoft\Windows\Storage";

    public static Task<IReadOnlyList<DiskInfo>> ReadAsync(CancellationToken ct = default) =>
        Task.Run(() => Read(ct), ct);

    internal static IReadOnlyList<DiskInfo> Read(CancellationToken ct)
    {
        var scope = new ManagementScope(StorageScope);
        scope.Connect();
        // Keyed by DeviceId text, so the disk number is later turned into invariant-culture text
        // to match it; a repeated DeviceId makes ToDictionary throw.
        var media = Query(scope, "SELECT DeviceId, MediaType FROM MSFT_PhysicalDisk")
            .ToDictionary(o => Text(o, "DeviceId"), o => StorageCodes.Media(Int(o, "MediaType")));
        ct.ThrowIfCancellationRequested();
        // Volumes without a path are dropped, and paths are compared ignoring case so a
        // partition's access paths still match when their casing differs.
        var volumes = Query(scope,
                "SELECT Path, FileSystemLabel, FileSystem, SizeRemaining FROM MSFT_Volume")
            .Select(o => (Path: Text(o, "Path"), Label: Text(o, "FileSystemLabel"),
                FileSystem: Text(o, "FileSystem"), Remaining: Long(o, "SizeRemaining")))
            .Where(v => v.Path.Length > 0)
            .ToDictionary(v => v.Path, StringComparer.OrdinalIgnoreCase);
        ct.ThrowIfCancellationRequested();
        var partitions = Query(scope,
            "SELECT DiskNumber, PartitionNumber, DriveLetter, Offset, Size, GptType, MbrType, "
          + "IsActive, IsBoot, IsHidden, AccessPaths FROM MSFT_Partition")
            .Select(o =>
            {
                var paths = o["AccessPaths"] as string[] ?? [];
                // A missing path yields the default tuple, whose Path is null, so this takes the
                // first access path that names a known volume; with no match, label and file
                // system become empty and free space null.
                var volume = paths.Select(p => volumes.GetValueOrDefault(p))
                    .FirstOrDefault(v => v.Path is not null);
                // Any non-letter value, or a value that is not a char, leaves the partition
                // without a letter.
                char? letter = o["DriveLetter"] is char c && char.IsLetter(c)
                    ? char.ToUpperInvariant(c) : null;
                var info = new PartitionInfo(
                    Int(o, "PartitionNumber"), letter,
                    Long(o, "Offset"), Long(o, "Size"),
                    StorageCodes.Role(o["GptType"] as string, Int(o, "MbrType"),
                        Bool(o, "IsActive")),
                    Bool(o, "IsBoot"), Bool(o, "IsHidden"),
                    volume.Label ?? "", volume.FileSystem ?? "",
                    volume.Path is null ? null : volume.Remaining,
                    paths.FirstOrDefault(a =>
                        a.StartsWith(@"\\?\Volume", StringComparison.OrdinalIgnoreCase)));
                return (Disk: Int(o, "DiskNumber"), Info: info);
            })
            .ToLookup(p => p.Disk, p => p.Info);
        ct.ThrowIfCancellationRequested();
        return Query(scope,
                "SELECT Number, FriendlyName, BusType, PartitionStyle, Size, IsSystem, IsBoot, "
              + "IsOffline, HealthStatus, LogicalSectorSize, SerialNumber FROM MSFT_Disk")
            .Select(o =>
            {
                int number = Int(o, "Number");
                // The lookup gives an empty sequence for a disk with no partitions, and partitions
                // are sorted by offset for the layout; a missing or zero sector size (-1 or 0)
                // falls back to 512.
                var disk = new DiskInfo(
                    number, Text(o, "FriendlyName"),
                    StorageCodes.BusType(Int(o, "BusType")),
                    media.GetValueOrDefault(number.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                    StorageCodes.Style(Int(o, "PartitionStyle")),
                    Long(o, "Size"), Bool(o, "IsSystem"), Bool(o, "IsBoot"), Bool(o, "IsOffline"),
                    StorageCodes.Health(Int(o, "HealthStatus")),
                    partitions[number].OrderBy(p => p.Offset).ToList(),
                    Int(o, "LogicalSectorSize") is var s && s > 0 ? s : 512,
                    Text(o, "SerialNumber").Trim());
                return disk;
            })
            .OrderBy(d => d.Number).ToList();
    }

    private static List<ManagementBaseObject> Query(ManagementScope scope, string query)
    {
        using var searcher = new ManagementObjectSearcher(scope, new ObjectQuery(query));
        // Results are materialized here, before the searcher is disposed.
        return searcher.Get().Cast<ManagementBaseObject>().ToList();
    }

    private static string Text(ManagementBaseObject o, string name) => o[name]?.ToString() ?? "";
    /// <summary>
    /// A missing property gives -1 rather than 0.
    /// </summary>
    private static int Int(ManagementBaseObject o, string name) =>
        o[name] is { } v ? Convert.ToInt32(v) : -1;
    /// <summary>
    /// A missing value gives 0, and unsigned values are clamped at long.MaxValue instead of
    /// wrapping negative.
    /// </summary>
    private static long Long(ManagementBaseObject o, string name) =>
        o[name] is { } v ? (long)Math.Min(Convert.ToUInt64(v), long.MaxValue) : 0;
    /// <summary>
    /// Only a boxed true counts, so null or a missing value reads as false.
    /// </summary>
    private static bool Bool(ManagementBaseObject o, string name) => o[name] is true;
}
