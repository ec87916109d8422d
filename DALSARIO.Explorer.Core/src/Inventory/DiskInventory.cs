using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace DALSARIO.Explorer.Core.Inventory;

/// <summary>
/// One physical disk (or removable device), its identity, health readings and
/// degradation signs.
///
/// <c>MediaErrors</c> and <c>UncorrectableSectors</c> are two different counters
/// kept apart.
/// </summary>
public sealed record DiskEntry(
    string Name,
    string Model,
    string SerialNumber,
    string? MediaType,
    string BusType,
    long? SizeBytes,
    [property: JsonPropertyName("health")] DiskState Health,
    int? TemperatureCelsius,
    int? WearPercent,
    long? PowerOnHours,
    long? ReallocatedSectors,
    long? PendingSectors,
    long? MediaErrors,
    bool? PredictFailure,
    string Source,
    long? UncorrectableSectors = null,
    long? ReportedUncorrectable = null,
    long? CrcErrors = null,
    bool Removable = false,
    string? Firmware = null,
    IReadOnlyList<DiskFinding>? Findings = null,
    int? Rpm = null,
    IReadOnlyList<VolumeEntry>? Volumes = null);

/// <summary>One mounted volume of a disk — drive letter, label, file system, size,
/// free space and BitLocker state.</summary>
public sealed record VolumeEntry(
    string Letter,
    string Label,
    string FileSystem,
    long SizeBytes,
    long? FreeBytes,
    bool? BitLocker);

/// <summary>One degradation finding with its raw value.</summary>
public sealed record DiskFinding(string Kind, long Value);
