namespace DALSARIO.Explorer.Core.Inventory;

/// <summary>
/// Computer hardware and identity. Most properties are nullable because the
/// underlying data is frequently absent, particularly on laptops.
/// </summary>
public sealed record HardwareInfo(
    string? Manufacturer,
    string? Model,
    string? SerialNumber,
    string? BiosVersion,
    string? BiosDate,
    string? Board,
    string? Processor,
    int? Cores,
    int? LogicalProcessors,
    long? MemoryBytes,
    long? MemoryFreeBytes,
    IReadOnlyList<MemoryModule> MemoryModules,
    IReadOnlyList<string> Graphics,
    IReadOnlyList<NetworkAdapter> Network,
    IReadOnlyList<MonitorInfo> Monitors,
    BatteryInfo Battery,
    TpmInfo Tpm,
    IReadOnlyList<object> BitLocker,
    string? Chassis = null,
    string? OperatingSystem = null,
    bool? SecureBoot = null,
    int? ProcessorMaxMhz = null,
    string? ProcessorSocket = null,
    int? MemorySlots = null,
    string? MemoryType = null,
    IReadOnlyList<GraphicsAdapter>? GraphicsAdapters = null,
    int? ManufactureYear = null,
    string? ManufactureBasis = null,
    ProcessorDetails? ProcessorDetails = null,
    BoardInfo? BoardDetails = null,
    FirmwareInfo? Firmware = null,
    WindowsInfo? Windows = null,
    long? MemoryMaxBytes = null,
    IReadOnlyList<DeviceEntry>? Devices = null)
{
    /// <summary>
    /// Combined "Make Model" label, without doubling up when vendors repeat
    /// the make; falls back to whichever part is reported.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string? Product =>
        Manufacturer is { } make && Model is { } model
            ? model.StartsWith(make, StringComparison.OrdinalIgnoreCase) ? model : $"{make} {model}"
            : Manufacturer ?? Model;
}
