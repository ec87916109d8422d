using DALSARIO.Explorer.Core.Smart;

namespace DALSARIO.Explorer.Core.Wipe;

/// <summary>Die Festplatte, wie sie der Löschvorgang meldet.</summary>
public sealed record WipeDisk(
    string Model,
    string SerialNumber,
    string Firmware,
    string Bus,
    string Media,
    long Size,
    int SectorSize,
    string WindowsSerialNumber = "",
    DiskFormFactor FormFactor = DiskFormFactor.Unknown,
    string DiskInterface = "")
{
    /// <summary>
    /// Host-Adapter: der von Windows gemeldete Bus, sonst der Adapter
    /// aus der Adapterliste – beim USB‑Speicher der dahinter steckende
    /// Platten-Bus, nicht USB.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string OwnInterface => DiskInterface.Length > 0
        ? DiskInterface
        : (Bus.Equals("USB", StringComparison.OrdinalIgnoreCase) ? "" : Bus);

    /// <summary>Ob die Platte über USB angeschlossen war.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool ViaUsb => Bus.Equals("USB", StringComparison.OrdinalIgnoreCase);
}

/// <summary>Der Zustand der Festplatte zum Zeitpunkt der Löschung.</summary>
public sealed record WipeSmart(
    SmartAssessment Assessment,
    long? PowerOnHours,
    long? PowerCycles,
    int? Temperature,
    int? Wear,
    long? Reallocated,
    long? Pending,
    long? Uncorrectable,
    IReadOnlyList<SmartIssue> Issues)
{
    /// <summary>
    /// Freezes the report's values at wiping time; PowerCycles is taken from StartStopCycles.
    /// </summary>
    public static WipeSmart From(SmartReport report)
    {
        // Raw value of the first attribute with that id, or null when the report lacks it, so an
        // absent count is not recorded as zero.
        long? Raw(int id) => report.Attributes.FirstOrDefault(a => a.Id == id)?.Raw;

        return new WipeSmart(
            report.Assessment,
            report.PowerOnHours,
            report.StartStopCycles,
            report.Temperature,
            report.WearPercent,
            Raw(SmartRules.AttributeReallocated),
            Raw(SmartRules.AttributePending),
            Raw(SmartRules.AttributeUncorrectable),
            report.Issues);
    }
}
