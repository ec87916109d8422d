using System.Text.Json.Serialization;

namespace DALSARIO.Explorer.Core.Inventory;

public sealed record DeviceEntry(string Kind, string Name);

/// <summary>A graphics adapter (discrete or integrated).</summary>
/// <param name="Name">Name reported by the driver.</param>
/// <param name="MemoryBytes">Dedicated memory in bytes (null if unknown).</param>
/// <param name="Shared">True when the memory is shared with system RAM.</param>
/// <param name="Driver">Driver version.</param>
public sealed record GraphicsAdapter(string Name, long? MemoryBytes, bool? Shared, string Driver, string? DriverDate = null, string? Resolution = null, int? RefreshHz = null);

/// <summary>A single network adapter.</summary>
public sealed record NetworkAdapter(string Name, string Mac, IReadOnlyList<string> Addresses, string? Kind = null, long? SpeedMbps = null);

/// <summary>Monitor details read out of the panel's EDID report.</summary>
/// <param name="Manufacturer">Monitor manufacturer from EDID.</param>
/// <param name="Model">Monitor model from EDID.</param>
/// <param name="SerialNumber">Monitor serial number from EDID.</param>
/// <param name="DiagonalInches">Diagonal in inches computed from physical size.</param>
/// <param name="Year">Year of manufacture.</param>
/// <param name="Resolution">Preferred resolution in WxH format.</param>
public sealed record MonitorInfo(string Manufacturer, string Model, string SerialNumber, double? DiagonalInches = null, int? Year = null, string? Resolution = null);

/// <summary>Physical battery data, when the system has one (laptops and convertibles).</summary>
/// <param name="DesignCapacityMwh">Capacity when new, in milliwatt-hours.</param>
/// <param name="FullChargeCapacityMwh">Current full-charge capacity in milliwatt-hours.</param>
public sealed record BatteryInfo(
    int? DesignCapacityMwh,
    int? FullChargeCapacityMwh,
    string? Name = null,
    string? Manufacturer = null,
    string? Chemistry = null,
    int? CycleCount = null)
{
    /// <summary>
    /// Health is left out of JSON and recomputed from the two capacities. It is null when either
    /// capacity is unknown or the design capacity is zero or negative, which also avoids dividing
    /// by zero. For example, 42500 of 50000 gives 85. Math.Round rounds halves to even, so 84.5
    /// becomes 84. The value can exceed 100 when the full-charge capacity is above the design
    /// capacity.
    /// </summary>
    [JsonIgnore]
    public int? HealthPercent =>
        DesignCapacityMwh is > 0 and var d && FullChargeCapacityMwh is { } f ? (int)Math.Round(100.0 * f / d) : null;
}

public sealed record TpmInfo(string Version, bool? Enabled, string? Manufacturer = null);
