using DALSARIO.Explorer.Core.Hex;
using DALSARIO.Explorer.Core.Storage;
using DALSARIO.Explorer.Recovery;
using DALSARIO.Explorer.Storage;

using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;

namespace DALSARIO.Explorer.Hex;

/// <summary>Öffnet den Hex-Editor – als eigenes Fenster oder, für den Disk-Modus, in einem mit Administratorrechten neu gestarteten Prozess.</summary>
internal static class HexLauncher
{
    /// <summary>
    /// These switches are the command-line contract between StartElevated and TryHandle. The
    /// restarted process only recognizes the exact strings.
    /// </summary>
    public const string DiskArgument = "--hex-disk";
    public const string PartitionArgument = "--hex-partition";
    public const string RecoverDiskArgument = "--recover-disk";
    public const string RecoverPartitionArgument = "--recover-partition";

    /// <summary>Windows-Fehlercode: Der Benutzer hat die Rechteausweitung abgelehnt.</summary>
    private const int ErrorCancelled = 1223;

    /// <summary>Öffnet eine Datei im Hex-Editor.</summary>
    public static void OpenFile(string path, Window? owner)
    {
        var window = new HexWindow(new HexTarget(
            ByteSourceKind.File,
            Path.GetFileName(path),
            null,
            null,
            writable => new FileByteSource(path, writable)))
        {
            Owner = null
        };

        window.Show();
    }

    /// <summary>Startet den Explorer mit Administratorrechten neu und öffnet den gewünschten Datenträger oder die gewünschte <paramref name="partition"/>.</summary>
    public static bool StartElevated(int diskNumber, PartitionInfo? partition, bool recovery = false)
    {
        // The partition form carries disk number, partition number and byte offset, for example
        // "--hex-partition 1 2 1048576". It is formatted invariantly so OpenDeviceAsync can parse
        // it back with InvariantCulture.
        var arguments = partition is null
            ? $"{(recovery ? RecoverDiskArgument : DiskArgument)} {diskNumber}"
            : string.Create(CultureInfo.InvariantCulture, $"{(recovery ? RecoverPartitionArgument : PartitionArgument)} {diskNumber} {partition.Number} {partition.Offset}");

        try
        {
            // The "runas" verb only takes effect with UseShellExecute set to true, and it raises
            // the elevation prompt.
            var startInfo = new ProcessStartInfo(Environment.ProcessPath!, arguments)
            {
                UseShellExecute = true,
                Verb = "runas"
            };

            // The handle is released at once. This process does not wait for the elevated one.
            Process.Start(startInfo)?.Dispose();
            return true;
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == ErrorCancelled)
        {
            // A declined prompt returns false. Any other Win32 error reaches the caller.
            return false;
        }
    }

    /// <summary>Prüft ob der Prozess mit Administratorrechten und einem Hex-Auftrag gestartet wurde und öffnet in diesem Fall das Hex-Fenster bevor die Oberfläche erscheint.</summary>
    public static bool TryHandle(string[] args)
    {
        if (args.Length == 0 || args[0] is not (DiskArgument or PartitionArgument or RecoverDiskArgument or RecoverPartitionArgument))
        {
            return false;
        }

        // The task is discarded, so TryHandle returns true before the device list is read and
        // before any window exists.
        _ = OpenDeviceAsync(args);
        return true;
    }

    /// <summary>Öffnet den Datenträger oder die Partition aus den Startargumenten.</summary>
    private static async Task OpenDeviceAsync(string[] args)
    {
        // A missing or unparsable disk number ends the process without opening a window.
        if (args.Length < 2 || !int.TryParse(args[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var diskNumber))
        {
            Application.Current.Shutdown(1);
            return;
        }

        var disks = await DiskReader.ReadAsync(CancellationToken.None);
        var disk = disks.FirstOrDefault(d => d.Number == diskNumber);
        if (disk is null)
        {
            Application.Current.Shutdown(1);
            return;
        }

        var recovery = args[0] is RecoverDiskArgument or RecoverPartitionArgument;
        HexTarget target;

        // Partition auf dem Datenträger.
        if (args[0] is PartitionArgument or RecoverPartitionArgument)
        {
            if (args.Length != 4
                || !int.TryParse(args[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var number)
                || !long.TryParse(args[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out var offset))
            {
                Application.Current.Shutdown(1);
                return;
            }

            // Both number and offset must match, so a partition found at a different position is
            // not opened.
            var partition = disk.Partitions.FirstOrDefault(p => p.Number == number && p.Offset == offset);
            if (partition is null)
            {
                Application.Current.Shutdown(1);
                return;
            }

            // Partition number 0 is titled like the whole disk. Other partitions are titled by
            // drive letter.
            var title = partition.Number == 0
                ? $"Datenträger {disk.Number} ({DiskMapFormatting.Name(disk)})"
                : $"Laufwerk {partition.DriveLetter}: – Datenträger {disk.Number}";

            target = new HexTarget(
                ByteSourceKind.Partition,
                title,
                disk,
                partition,
                writable => new DiskByteSource(
                    disk.Number,
                    partition.Offset,
                    partition.Size,
                    disk.LogicalSectorSize,
                    writable,
                    title,
                    ByteSourceKind.Partition));
        }
        else
        {
            // The length passed below is rounded down to whole logical sectors. For example,
            // 1000000 bytes with 512-byte sectors gives 1953 * 512 = 999936.
            var title = $"Datenträger {disk.Number} ({DiskMapFormatting.Name(disk)})";

            // Der ganze Datenträger, auf volle Sektoren gekürzt.
            target = new HexTarget(
                ByteSourceKind.Disk,
                title,
                disk,
                null,
                writable => new DiskByteSource(
                    disk.Number,
                    0,
                    disk.Size / disk.LogicalSectorSize * disk.LogicalSectorSize,
                    disk.LogicalSectorSize,
                    writable,
                    title,
                    ByteSourceKind.Disk));
        }

        // The recovery switches open the recovery window over the same source, read-only.
        if (recovery)
        {
            new RecoveryWindow(new RecoveryTarget(target.Title, disk, target.Partition, () => target.Open(false))).Show();
            return;
        }
        new HexWindow(target).Show();
    }
}
