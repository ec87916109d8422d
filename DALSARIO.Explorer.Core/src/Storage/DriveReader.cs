using System.IO;

namespace DALSARIO.Explorer.Core.Storage;

/// <summary>
/// A snapshot of one explorable volume. Record value semantics: the same
/// sample compares equal and logs cleanly, and the derived space figures are
/// computed from exactly one sampling of the drive rather than re-queried per
/// property - a removable drive answers differently moment to moment.
/// </summary>
public sealed record DriveSummary(string RootPath, string Label, DriveKind Kind,
    string FileSystem, bool IsReady, long TotalSize, long FreeSpace)
{
    /// <summary>
    /// A not-ready row has both sizes at 0, so this is 0 too.
    /// </summary>
    public long UsedSpace => TotalSize - FreeSpace;

    /// <summary>0-100; 0 for a not-ready or zero-size drive (never NaN).</summary>
    public double UsedPercent => TotalSize <= 0 ? 0 : 100.0 * UsedSpace / TotalSize;

    /// <summary>The drive letter without its path separator, for display.</summary>
    public string Letter => RootPath.TrimEnd('\\');
}

/// <summary>
/// What is mounted: DriveInfo labels and the DriveType->DriveKind mapping.
/// Read-only; returns a fresh snapshot per call.
/// </summary>
public static class DriveReader
{
    public static IReadOnlyList<DriveSummary> Read() =>
        DriveInfo.GetDrives().Select(ToSummary).ToList();

    private static DriveSummary ToSummary(DriveInfo drive)
    {
        // NoRootDirectory and any unlisted type map to Unknown.
        DriveKind kind = drive.DriveType switch
        {
            DriveType.Fixed => DriveKind.Fixed,
            DriveType.Removable => DriveKind.Removable,
            DriveType.Network => DriveKind.Network,
            DriveType.CDRom => DriveKind.Optical,
            DriveType.Ram => DriveKind.RamDisk,
            _ => DriveKind.Unknown,
        };
        // Only IO and access exceptions are caught; any other exception still propagates out of
        // Read.
        try
        {
            if (drive.IsReady)
            {
                // TotalFreeSpace counts all free space on the volume and ignores any per-user
                // quota that AvailableFreeSpace would apply.
                return new DriveSummary(drive.RootDirectory.FullName, drive.VolumeLabel,
                    kind, drive.DriveFormat, true, drive.TotalSize, drive.TotalFreeSpace);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A racing hot-unplug can throw where IsReady was just true - fall
            // through to the not-ready row rather than losing the whole drive
            // list to one vanished volume.
        }
        // The not-ready row keeps the root path and kind so the drive still appears in the list.
        return new DriveSummary(drive.RootDirectory.FullName, "", kind, "", false, 0, 0);
    }
}
