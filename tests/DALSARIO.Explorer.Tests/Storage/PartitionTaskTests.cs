/*
 * Tests the storage code. It checks that StorageTaskCodec carries tasks and results as a single
 * command-line argument and refuses tasks it cannot use. It checks which actions PartitionRules
 * allows for boot, system and data partitions. It checks how DiskLayout finds free regions between
 * partitions. Every disk is a 100 GiB GPT disk built from the helpers and varied with "with".
 */
using DALSARIO.Explorer.Core.Storage;

namespace DALSARIO.Explorer.Tests.Storage;

public class PartitionTaskTests
{
    private const long GiB = 1024L * 1024 * 1024;
    private const long MiB = 1024L * 1024;

    private static DiskInfo Disk(params PartitionInfo[] partitions) => new(
        1, "Testplatte", "SATA", MediaKind.Ssd, PartitionStyle.Gpt, 100 * GiB,
        false, false, false, DiskHealth.Healthy, partitions);

    private static PartitionInfo Partition(int number, long offset, long size, PartitionRole role,
        bool isBoot = false, char? letter = null, string fileSystem = "NTFS") =>
        new(number, letter, offset, size, role, isBoot, false, "", fileSystem, null);

    [Fact]
    public void TaskAndResultSurviveTheHelperModesDataPath()
    {
        // The label holds '+', '/', a space and "ü", which plain Base64 or an unquoted argument
        // could not carry.
        var task = new StorageTask(StorageTaskKind.FormatVolume, 2, 3, 1 * MiB, 10 * GiB, 'E', "exFAT", "Daten +/ü", false);
        var result = StorageTaskResult.Fail(StorageError.WindowsError, 5, "Zugriff verweigert");

        var argument = StorageTaskCodec.Encode(task);

        // The argument avoids Base64's '+', '/' and padding as well as spaces and quotes, so it
        // passes through the command line as one token.
        Assert.DoesNotContain(argument, c => c is '+' or '/' or '=' or ' ' or '"');
        Assert.Equal(task, StorageTaskCodec.Decode(argument));
        Assert.Equal(result, StorageTaskCodec.DecodeResult(StorageTaskCodec.EncodeResult(result)));
    }

    [Fact]
    public void DecodeRefusesUnknownAndUnreadableTasks()
    {
        // Even a task that Encode wrote is refused when its kind is Unknown.
        Assert.Throws<FormatException>(() => StorageTaskCodec.Decode(StorageTaskCodec.Encode(new StorageTask(StorageTaskKind.Unknown, 1))));
        Assert.Throws<FormatException>(() => StorageTaskCodec.Decode("bnVsbA")); // "null"
        Assert.Throws<FormatException>(() => StorageTaskCodec.Decode("e30")); // "{}": kind defaults to Unknown
    }

    [Fact]
    public void BootAndSystemPartitionsOfferNoFormatOrDelete()
    {
        var efi = Partition(1, MiB, 100 * MiB, PartitionRole.EfiSystem, fileSystem: "FAT32");
        var windows = Partition(2, 101 * MiB, 50 * GiB, PartitionRole.Data, isBoot: true, letter: 'C');
        var data = Partition(3, 51 * GiB, 40 * GiB, PartitionRole.Data, letter: 'D');
        var disk = Disk(efi, windows, data);

        foreach (var p in new[] { efi, windows })
        {
            // The third argument is the Windows root; a partition whose letter matches it is
            // treated as the Windows volume.
            var actions = PartitionRules.Allowed(disk, p, @"C:\");
            Assert.DoesNotContain(StorageTaskKind.FormatVolume, actions);
            Assert.DoesNotContain(StorageTaskKind.DeletePartition, actions);
            Assert.DoesNotContain(StorageTaskKind.SetDriveLetter, actions);
        }
        // Resizing stays allowed on the partition marked as boot.
        Assert.Contains(StorageTaskKind.ResizePartition, PartitionRules.Allowed(disk, windows, @"C:\"));
        // For a plain data partition all five actions are offered, in this order.
        Assert.Equal(
            [StorageTaskKind.SetDriveLetter, StorageTaskKind.SetLabel, StorageTaskKind.ResizePartition, StorageTaskKind.FormatVolume, StorageTaskKind.DeletePartition],
            PartitionRules.Allowed(disk, data, @"C:\"));
        // The Windows volume is recognised by its root even without the boot flag.
        Assert.DoesNotContain(StorageTaskKind.DeletePartition,
            PartitionRules.Allowed(disk, data with { IsBoot = false }, @"d:\"));
        // An offline disk allows no action at all.
        Assert.Empty(PartitionRules.Allowed(disk with { IsOffline = true }, data, @"C:\"));
    }

    [Fact]
    public void GapOfOneGibIsAFreeRegionThatCanBeCreated()
    {
        // Partition 1 ends at 1 MiB + 10 GiB and partition 2 starts at 1 MiB + 11 GiB, leaving
        // exactly 1 GiB between them; partition 2 ends at 100 GiB - 1 MiB.
        var disk = Disk(
            Partition(1, MiB, 10 * GiB, PartitionRole.Data),
            Partition(2, MiB + 11 * GiB, 100 * GiB - 11 * GiB - 2 * MiB, PartitionRole.Data));

        var regions = DiskLayout.FreeRegions(disk);

        // The 1 MiB gaps before the first partition and after the last are not reported, so
        // FreeRegions skips gaps that small.
        var region = Assert.Single(regions);
        Assert.Equal(new FreeRegion(MiB + 10 * GiB, GiB), region);
        Assert.True(PartitionRules.CanCreate(disk, region));
        // MBR with four entries has no slot left; an offline disk offers nothing.
        var full = disk with { Style = PartitionStyle.Mbr, Partitions = [.. disk.Partitions, .. disk.Partitions] };
        Assert.False(PartitionRules.CanCreate(full, region));
        Assert.False(PartitionRules.CanCreate(disk with { IsOffline = true }, region));
    }
}
