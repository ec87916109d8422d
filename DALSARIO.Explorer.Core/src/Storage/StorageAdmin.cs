/*
 * Carries out disk and partition changes through the Windows Storage WMI namespace and reports
 * each outcome as a StorageTaskResult instead of throwing. Execute, SetOffline and ReadOnlyState
 * each connect a new ManagementScope and re-read the disk. They check the PartitionRules guards,
 * then look up the live MSFT_Disk, MSFT_Partition or MSFT_Volume object and call a method on it
 * through Invoke. Invoke and Code turn a WMI ReturnValue into Ok for zero and into WindowsError
 * carrying the code otherwise. Nothing is cached between calls, so every lookup sees the current
 * layout.
 */
using System.IO;
using System.Management;
using System.Runtime.InteropServices;

namespace DALSARIO.Explorer.Core.Storage;

/// <summary>Admin-операции над MSFT_*-классами пространства Storage.</summary>
/// <remarks>
/// Каждая операция заново подключается и перечитывает устройство: между предыдущей проверкой и
/// действием состояние могло смениться.
/// </remarks>
public static class StorageAdmin
{
    /// <summary>
    /// Storage namespace on the local machine; each public entry point connects its own scope to
    /// it.
    /// </summary>
    private const string StorageScope = @"\\.\root\Microsoft\Windows\Storage";

    // basic data partition
    private const string GptBasicData = "{ebd0a0a2-b9e5-4433-87c0-68b6b72699c7}";

    /// <summary>
    /// These go into the MbrType parameter of CreatePartition and the PartitionStyle parameter of
    /// Initialize, so Initialize always asks for GPT.
    /// </summary>
    private const int MbrInstallableFileSystem = 7;
    private const int GptStyle = 2;

    /// <summary>Выполнить одну задачу и отдать строгий результат.</summary>
    public static StorageTaskResult Execute(StorageTask task)
    {
        try
        {
            var scope = new ManagementScope(StorageScope);
            scope.Connect();

            // The DiskReader snapshot drives the checks; the WMI objects that receive the actual
            // call are looked up separately through the scope.
            var disk = DiskReader.Read(CancellationToken.None).FirstOrDefault(d => d.Number == task.DiskNumber);
            if (disk is null) return StorageTaskResult.Fail(StorageError.NotFound);

            // Every partition-level kind goes through ChangePartition, which re-checks that the
            // partition is still the one the task was built for; any other kind gives
            // InvalidInput.
            return task.Kind switch
            {
                StorageTaskKind.InitializeDisk => Initialize(scope, disk),
                StorageTaskKind.CreatePartition => Create(scope, disk, task),
                StorageTaskKind.DeletePartition or StorageTaskKind.ResizePartition
                    or StorageTaskKind.FormatVolume or StorageTaskKind.SetDriveLetter
                    or StorageTaskKind.SetLabel => ChangePartition(scope, disk, task),
                _ => StorageTaskResult.Fail(StorageError.InvalidInput),
            };
        }
        catch (ManagementException ex) when (unchecked((uint)ex.ErrorCode) == 0x80041003)
        {
            // This filtered catch comes before the general ManagementException catch, so only this
            // error code becomes AccessDenied and any other WMI failure falls through to
            // WindowsError with its message.
            return StorageTaskResult.Fail(StorageError.AccessDenied);
        }
        catch (UnauthorizedAccessException)
        {
            return StorageTaskResult.Fail(StorageError.AccessDenied);
        }
        catch (Exception ex) when (ex is ManagementException or COMException)
        {
            return StorageTaskResult.Fail(StorageError.WindowsError, 0, ex.Message);
        }
    }

    /// <summary>Поддерживаемый диапазон размера раздела.</summary>
    public static (long MinBytes, long MaxBytes)? TryGetSupportedSize(int diskNumber, int partitionNumber)
    {
        try
        {
            var scope = new ManagementScope(StorageScope);
            scope.Connect();
            using var partition = FindPartition(scope, diskNumber, partitionNumber);
            if (partition is null) return null;
            // GetSupportedSize is called with no input parameters; SizeMin and SizeMax come back
            // as unsigned 64-bit values and are narrowed to long.
            var output = partition.InvokeMethod("GetSupportedSize", null, null);
            if (Code(output) != 0) return null;
            return ((long)Convert.ToUInt64(output!["SizeMin"]), (long)Convert.ToUInt64(output["SizeMax"]));
        }
        catch (Exception ex) when (ex is ManagementException or COMException or UnauthorizedAccessException)
        {
            // A WMI failure yields null, the same as a missing partition or a nonzero return code,
            // so callers cannot tell these cases apart.
            return null;
        }
    }

    /// <summary>Перевести диск в Offline или Online.</summary>
    public static StorageTaskResult SetOffline(int diskNumber, bool offline)
    {
        try
        {
            var scope = new ManagementScope(StorageScope);
            scope.Connect();
            var disk = DiskReader.Read(CancellationToken.None).FirstOrDefault(d => d.Number == diskNumber);
            if (disk is null) return StorageTaskResult.Fail(StorageError.NotFound);
            // Only going offline is refused for a system or boot disk; bringing such a disk online
            // is allowed.
            if (offline && (disk.IsSystem || disk.IsBoot)) return StorageTaskResult.Fail(StorageError.Protected);
            // If the disk is already in the requested state, Ok is returned without any WMI call.
            if (disk.IsOffline == offline) return StorageTaskResult.Ok;

            using var target = FindDisk(scope, diskNumber);
            if (target is null) return StorageTaskResult.Fail(StorageError.NotFound);

            return Invoke(target, offline ? "Offline" : "Online");
        }
        catch (ManagementException ex) when (unchecked((uint)ex.ErrorCode) == 0x80041003)
        {
            return StorageTaskResult.Fail(StorageError.AccessDenied);
        }
        catch (Exception ex) when (ex is ManagementException or COMException or UnauthorizedAccessException)
        {
            return StorageTaskResult.Fail(StorageError.WindowsError, 0, ex.Message);
        }
    }

    /// <summary>Прочитать атрибут ReadOnly диска и при clear снять его.</summary>
    public static (bool Readable, bool Offline, bool ReadOnly, StorageTaskResult Error) ReadOnlyState(int diskNumber, bool clear)
    {
        try
        {
            var scope = new ManagementScope(StorageScope);
            scope.Connect();

            using var disk = FindDisk(scope, diskNumber);
            if (disk is null) return (false, false, false, StorageTaskResult.Fail(StorageError.NotFound));

            // The 'is true' pattern treats a missing or null property as false.
            var offline = disk["IsOffline"] is true;
            var readOnly = disk["IsReadOnly"] is true;
            // When clear is false, or there is nothing to clear, the state is only reported.
            if (!clear || !readOnly) return (true, offline, readOnly, StorageTaskResult.Ok);

            if (disk["IsSystem"] is true || disk["IsBoot"] is true)
                return (true, offline, readOnly, StorageTaskResult.Fail(StorageError.Protected));

            var result = Invoke(disk, "SetAttributes", ("IsReadOnly", false));
            // The disk is queried again after SetAttributes so that the returned ReadOnly shows
            // the real state, while Offline still comes from the first read.
            using var fresh = FindDisk(scope, diskNumber);
            return (true, offline, fresh?["IsReadOnly"] is true, result);
        }
        catch (Exception ex) when (ex is ManagementException or COMException or UnauthorizedAccessException)
        {
            // Readable is false both when the disk is missing and when WMI throws.
            return (false, false, false, StorageTaskResult.Fail(StorageError.WindowsError, 0, ex.Message));
        }
    }

    private static StorageTaskResult Initialize(ManagementScope scope, DiskInfo disk)
    {
        // The guard runs on the snapshot before any WMI object is fetched, so a refused disk is
        // never touched.
        if (!PartitionRules.CanInitialize(disk)) return StorageTaskResult.Fail(StorageError.Protected);
        using var target = FindDisk(scope, disk.Number);
        if (target is null) return StorageTaskResult.Fail(StorageError.NotFound);

        return Invoke(target, "Initialize", ("PartitionStyle", (ushort)GptStyle));
    }

    private static StorageTaskResult Create(ManagementScope scope, DiskInfo disk, StorageTask task)
    {
        // Creation needs both Offset and Size; if either is missing the task is rejected before
        // any lookup.
        if (task.Offset is not { } offset || task.Size is not { } size) return StorageTaskResult.Fail(StorageError.InvalidInput);

        // The requested range must fit entirely inside one current free region. For a region at 1
        // MiB of 100 MiB, offset 1 MiB with size 50 MiB ends at 51 MiB ≤ 101 MiB and fits, but
        // size 120 MiB does not; no fit means the layout changed after the task was built.
        var region = DiskLayout.FreeRegions(disk).FirstOrDefault(r => offset >= r.Offset && offset + size <= r.Offset + r.Size);
        if (region is null) return StorageTaskResult.Fail(StorageError.Changed);
        if (!PartitionRules.CanCreate(disk, region)) return StorageTaskResult.Fail(StorageError.Protected);
        if (PartitionRules.CheckFormat(task.FileSystem, task.Label, size) is { } bad) return StorageTaskResult.Fail(bad);
        if (task.DriveLetter is { } letter && !IsFreeLetter(letter)) return StorageTaskResult.Fail(StorageError.InvalidInput);

        using var target = FindDisk(scope, disk.Number);
        if (target is null) return StorageTaskResult.Fail(StorageError.NotFound);

        var parameters = new List<(string, object)>
        {
            ("Size", (ulong)size),
            ("Offset", (ulong)offset),
        };
        // A GPT disk gets the basic-data type GUID; any other style, including Raw or Unknown,
        // gets the MBR type code.
        if (disk.Style == PartitionStyle.Gpt) parameters.Add(("GptType", GptBasicData));
        else parameters.Add(("MbrType", (ushort)MbrInstallableFileSystem));
        if (task.DriveLetter is { } newLetter) parameters.Add(("DriveLetter", newLetter));

        var created = Invoke(target, "CreatePartition", parameters.ToArray());
        // A failed creation is returned as is, and without a file system the task ends once the
        // partition exists.
        if (!created.Succeeded || task.FileSystem is null) return created;

        // The new partition's number is not known here, so it is found again by disk number and
        // offset.
        using var partition = FindPartitionByOffset(scope, disk.Number, offset);
        if (partition is null) return StorageTaskResult.Fail(StorageError.NotFound);

        return Format(scope, partition, task);
    }

    private static StorageTaskResult ChangePartition(ManagementScope scope, DiskInfo disk, StorageTask task)
    {
        // The lookup uses the DiskReader snapshot, so the offset check below compares against the
        // layout as it was just re-read.
        var partition = disk.Partitions.FirstOrDefault(p => p.Number == task.PartitionNumber);
        if (partition is null) return StorageTaskResult.Fail(StorageError.NotFound);

        // номер раздела переиспользуется — добавление и удаление раздела меняют его
        if (partition.Offset != task.Offset) return StorageTaskResult.Fail(StorageError.Changed);

        // The root of the Windows folder, for example C:\, lets PartitionRules.Allowed protect the
        // partition that holds the running system.
        var systemRoot = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
        if (!PartitionRules.Allowed(disk, partition, systemRoot).Contains(task.Kind))
            return StorageTaskResult.Fail(StorageError.Protected);

        using var target = FindPartition(scope, disk.Number, partition.Number);
        if (target is null) return StorageTaskResult.Fail(StorageError.NotFound);

        switch (task.Kind)
        {
            case StorageTaskKind.DeletePartition:
                return Invoke(target, "DeleteObject");
            case StorageTaskKind.ResizePartition:
                // A missing size or anything under 16 MiB (16,777,216 bytes) is rejected before
                // Resize is called.
                if (task.Size is not { } size || size < 16L * 1024 * 1024) return StorageTaskResult.Fail(StorageError.InvalidInput);
                return Invoke(target, "Resize", ("Size", (ulong)size));
            case StorageTaskKind.FormatVolume:
                // The format checks use the partition's size from the snapshot, not a size from
                // the task.
                if (PartitionRules.CheckFormat(task.FileSystem, task.Label, partition.Size) is { } bad)
                    return StorageTaskResult.Fail(bad);
                return Format(scope, target, task);
            case StorageTaskKind.SetDriveLetter:
                if (task.DriveLetter is { } next && !IsFreeLetter(next)) return StorageTaskResult.Fail(StorageError.InvalidInput);
                // The old letter is removed before the new one is added, and a failed removal
                // stops the method there. A task without a letter therefore only clears the
                // current one.
                if (partition.DriveLetter is { } previous)
                {
                    var removed = Invoke(target, "RemoveAccessPath", ("AccessPath", $"{previous}:\\"));
                    if (!removed.Succeeded) return removed;
                }
                return task.DriveLetter is { } added
                    ? Invoke(target, "AddAccessPath", ("AccessPath", $"{added}:\\"))
                    : StorageTaskResult.Ok;
            case StorageTaskKind.SetLabel:
                if (PartitionRules.CheckLabel(partition.FileSystem, task.Label) is { } labelBad)
                    return StorageTaskResult.Fail(labelBad);
                // The label is set on the MSFT_Volume behind the partition, and a null label is
                // sent as an empty string; the volume is disposed after Invoke returns.
                using (var volume = FindVolume(scope, target))
                {
                    return volume is null
                        ? StorageTaskResult.Fail(StorageError.NotFound)
                        : Invoke(volume, "SetFileSystemLabel", ("FileSystemLabel", task.Label ?? ""));
                }
            default:
                return StorageTaskResult.Fail(StorageError.InvalidInput);
        }
    }

    private static StorageTaskResult Format(ManagementScope scope, ManagementObject partition, StorageTask task)
    {
        using var volume = FindVolume(scope, partition);
        if (volume is null) return StorageTaskResult.Fail(StorageError.NotFound);

        // A missing FileSystem defaults to NTFS, QuickFormat false means a full format, and Force
        // is always set.
        return Invoke(volume, "Format",
            ("FileSystem", task.FileSystem ?? "NTFS"),
            ("FileSystemLabel", task.Label ?? ""),
            ("Full", !task.QuickFormat),
            ("Force", true));
    }

    /// <summary>
    /// The letter is upper-cased first, so 'e' and 'E' are treated the same, and anything outside
    /// A–Z fails. A letter is free only if no drive name from DriveInfo starts with it.
    /// </summary>
    public static bool IsFreeLetter(char letter) =>
        char.IsAsciiLetterUpper(char.ToUpperInvariant(letter)) &&
        DriveInfo.GetDrives().All(d => char.ToUpperInvariant(d.Name[0]) != char.ToUpperInvariant(letter));

    private static ManagementObject? FindDisk(ManagementScope scope, int number) =>
        First(scope, $"SELECT * FROM MSFT_Disk WHERE Number = {number}");

    private static ManagementObject? FindPartition(ManagementScope scope, int disk, int number) =>
        First(scope, $"SELECT * FROM MSFT_Partition WHERE DiskNumber = {disk} AND PartitionNumber = {number}");

    private static ManagementObject? FindPartitionByOffset(ManagementScope scope, int disk, long offset) =>
        First(scope, $"SELECT * FROM MSFT_Partition WHERE DiskNumber = {disk} AND Offset = {offset}");

    // AccessPath раздела, MSDN Partition::AccessPaths — \\?\Volume{GUID}; тот же путь у MSFT_Volume::Path
    private static ManagementObject? FindVolume(ManagementScope scope, ManagementObject partition)
    {
        // A partition without AccessPaths gives an empty array, so no volume matches and null is
        // returned after the scan.
        var paths = partition["AccessPaths"] as string[] ?? [];
        using var searcher = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT * FROM MSFT_Volume"));
        foreach (ManagementObject volume in searcher.Get())
        {
            if (paths.Contains(volume["Path"] as string, StringComparer.OrdinalIgnoreCase)) return volume;
            // Volumes that do not match are disposed at once; the matching one is returned and the
            // caller must dispose it.
            volume.Dispose();
        }
        return null;
    }

    private static ManagementObject? First(ManagementScope scope, string query)
    {
        using var searcher = new ManagementObjectSearcher(scope, new ObjectQuery(query));
        // Only the first match is returned, and null when the query finds nothing.
        return searcher.Get().Cast<ManagementObject>().FirstOrDefault();
    }

    private static StorageTaskResult Invoke(ManagementObject target, string method, params (string Name, object Value)[] parameters)
    {
        ManagementBaseObject? invocation = null;
        // The input parameter object is built only when there are parameters; otherwise the method
        // is invoked with null input.
        if (parameters.Length > 0)
        {
            invocation = target.GetMethodParameters(method);
            foreach (var (name, value) in parameters) invocation[name] = value;
        }
        var code = Code(target.InvokeMethod(method, invocation, null));
        return code == 0 ? StorageTaskResult.Ok : StorageTaskResult.Fail(StorageError.WindowsError, code);
    }

    /// <summary>
    /// A null output, or one without ReturnValue, counts as 0, which means success.
    /// </summary>
    private static uint Code(ManagementBaseObject? output) => output?["ReturnValue"] is { } value ? Convert.ToUInt32(value) : 0;
}
