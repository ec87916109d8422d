/*
 * Translates raw numeric codes and partition-type identifiers read from WMI into the project's
 * enums and bus-type names. Every unmapped value falls to an Unknown member or, for bus types, to
 * an empty string.
 */
namespace DALSARIO.Explorer.Core.Storage;

// Отображение кодовых значений WMI в доменные enum.
// Таблицы по MS-SPSTOR: BUSTYPE / PARTITION_STYLE / MEDIA_TYPE.
// DiskHealth — НЕ MS-SPSTOR: значения совпадают, но это свойство HealthStatus в MSFT_Disk.
// PartitionRole по GPT-type GUID / MBR-type — стандартные идентификаторы.
internal static class StorageCodes
{
    private static readonly Guid GptEfiSystem = new("c12a7328-f81f-11d2-ba4b-00a0c93ec93b");
    private static readonly Guid GptMicrosoftReserved = new("e3c9e316-0b5c-4db8-817d-f92df00215ae");
    private static readonly Guid GptBasicData = new("ebd0a0a2-b9e5-4433-87c0-68b6b72699c7");
    private static readonly Guid GptRecovery = new("de94bba4-06d1-4d40-a16a-bfd50179d6ac");
    private const int MbrRecovery = 0x27;

    /// <summary>
    /// A GPT type GUID that parses decides the role alone, so an unrecognized GUID is Unknown
    /// without checking the MBR fields. Otherwise the recovery MBR type comes before the active
    /// flag: 0x27 active is Recovery, 7 active is SystemActive, 7 inactive is Data and 0 inactive
    /// is Unknown.
    /// </summary>
    public static PartitionRole Role(string? gptType, int mbrType, bool isActive)
    {
        // Guid.TryParse returns false for null, so a partition with no GPT type goes on to the MBR
        // checks.
        if (Guid.TryParse(gptType, out var guid))
        {
            if (guid == GptEfiSystem) return PartitionRole.EfiSystem;
            if (guid == GptMicrosoftReserved) return PartitionRole.Reserved;
            if (guid == GptRecovery) return PartitionRole.Recovery;
            if (guid == GptBasicData) return PartitionRole.Data;
            return PartitionRole.Unknown;
        }

        if (mbrType == MbrRecovery) return PartitionRole.Recovery;
        if (isActive) return PartitionRole.SystemActive;
        return mbrType == 0 ? PartitionRole.Unknown : PartitionRole.Data;
    }

    /// <summary>
    /// Codes missing from the table, such as 0, 14 or anything above 17, give an empty string.
    /// </summary>
    public static string BusType(int code) => code switch
    {
        1 => "SCSI",
        2 => "ATAPI",
        3 => "ATA",
        4 => "IEEE 1394",
        5 => "SSA",
        6 => "Fibre Channel",
        7 => "USB",
        8 => "RAID",
        9 => "iSCSI",
        10 => "SAS",
        11 => "SATA",
        12 => "SD",
        13 => "MMC",
        15 => "VHD",
        16 => "Storage Spaces",
        17 => "NVMe",
        _ => "",
    };

    /// <summary>
    /// Code 2 here is the same value StorageAdmin passes to Initialize as GptStyle.
    /// </summary>
    public static PartitionStyle Style(int code) => code switch
    {
        1 => PartitionStyle.Mbr,
        2 => PartitionStyle.Gpt,
        0 => PartitionStyle.Raw,
        _ => PartitionStyle.Unknown,
    };

    /// <summary>
    /// Only codes 3 and 4 are told apart; every other code maps to Unknown.
    /// </summary>
    public static MediaKind Media(int code) => code switch
    {
        3 => MediaKind.Hdd,
        4 => MediaKind.Ssd,
        _ => MediaKind.Unknown,
    };

    public static DiskHealth Health(int code) => code switch
    {
        0 => DiskHealth.Healthy,
        1 => DiskHealth.Warning,
        2 => DiskHealth.Unhealthy,
        _ => DiskHealth.Unknown,
    };
}
