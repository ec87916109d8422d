namespace DALSARIO.Explorer.Core.Cloning;

/// <summary>Physische Herkunft des Datenträgers. Hilft, den richtigen Datenträger zu treffen.</summary>
public sealed record ForensicSource(
    int DiskNumber,
    string Model,
    string SerialNumber,
    string BusType,
    long Size,
    int SectorSize,
    string PartitionStyle,
    bool TakenOffline);

/// <summary>Angaben zum Fall/Beweismittel.</summary>
public sealed record ForensicCase(
    string CaseNumber,
    string EvidenceNumber,
    string Examiner,
    string Description);
