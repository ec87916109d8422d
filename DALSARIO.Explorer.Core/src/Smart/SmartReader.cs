using System.Management;

namespace DALSARIO.Explorer.Core.Smart;

/// <summary>
/// Liest den Gesundheitszustand aller Laufwerke: die ATA-SMART-Attribute mit ihren Schwellwerten
/// und die Ausfallvorhersage aus root\wmi, Temperatur, Betriebsstunden und Verschleiß aus den
/// Zuverlässigkeitszählern der Speicherverwaltung (die auch NVMe-Laufwerke melden).
/// Verlangt Administratorrechte.
/// </summary>
public static class SmartReader
{
    private const string WmiScope = @"\\.\root\wmi";
    private const string StorageScope = @"\\.\root\Microsoft\Windows\Storage";
    private const string CimScope = @"\\.\root\cimv2";

    /// <summary>One report per disk that either source knows, ordered by disk number.</summary>
    public static IReadOnlyList<SmartReport> Read()
    {
        // root\wmi names a disk by its PnP instance, so the disk numbers come from Win32_DiskDrive.
        var numbers = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var o in Query(CimScope, "SELECT Index, PNPDeviceID FROM Win32_DiskDrive"))
        {
            if (o["PNPDeviceID"] is string pnp && o["Index"] is { } index)
            {
                numbers[pnp] = Convert.ToInt32(index);
            }
        }
        int? NumberOf(ManagementBaseObject o) =>
            o["InstanceName"] is string name && numbers.TryGetValue(PnpOf(name), out var n) ? n : null;

        var thresholds = new Dictionary<int, IReadOnlyDictionary<int, int>>();
        foreach (var o in QueryOptional(WmiScope, "SELECT InstanceName, VendorSpecific FROM MSStorageDriver_FailurePredictThresholds"))
        {
            if (NumberOf(o) is int n && o["VendorSpecific"] is byte[] data)
            {
                thresholds[n] = ParseThresholds(data);
            }
        }
        var attributes = new Dictionary<int, IReadOnlyList<SmartAttribute>>();
        foreach (var o in QueryOptional(WmiScope, "SELECT InstanceName, VendorSpecific FROM MSStorageDriver_FailurePredictData"))
        {
            if (NumberOf(o) is int n && o["VendorSpecific"] is byte[] data)
            {
                var limits = thresholds.GetValueOrDefault(n);
                attributes[n] = SmartRules.ParseAttributes(data)
                    .Select(a => limits is not null && limits.TryGetValue(a.Id, out var t) ? a with { Threshold = t } : a)
                    .ToList();
            }
        }
        var predict = new Dictionary<int, bool>();
        foreach (var o in QueryOptional(WmiScope, "SELECT InstanceName, PredictFailure FROM MSStorageDriver_FailurePredictStatus"))
        {
            if (NumberOf(o) is int n && o["PredictFailure"] is bool p)
            {
                predict[n] = p;
            }
        }

        // The reliability counter hangs off the physical disk, whose DeviceId is the disk number.
        var counters = new Dictionary<int, ManagementBaseObject>();
        foreach (var disk in QueryOptional(StorageScope, "SELECT * FROM MSFT_PhysicalDisk").OfType<ManagementObject>())
        {
            if (!int.TryParse(disk["DeviceId"]?.ToString(), out var n))
            {
                continue;
            }
            try
            {
                using var related = disk.GetRelated("MSFT_StorageReliabilityCounter");
                if (related.Cast<ManagementBaseObject>().FirstOrDefault() is { } counter)
                {
                    counters[n] = counter;
                }
            }
            catch (ManagementException)
            {
                // A disk whose driver offers no counters simply has none.
            }
        }

        return attributes.Keys.Concat(predict.Keys).Concat(counters.Keys).Distinct().Order()
            .Select(n =>
            {
                var attrs = attributes.GetValueOrDefault(n) ?? [];
                var c = counters.GetValueOrDefault(n);
                return new SmartReport(
                    n,
                    Number(c, "Temperature") is long t and > 0 ? (int)t : SmartRules.TemperatureOf(attrs),
                    Number(c, "TemperatureMax") is long tm and > 0 ? (int)tm : null,
                    Number(c, "PowerOnHours") ?? SmartRules.CounterOf(attrs, SmartRules.AttributePowerOnHours),
                    Number(c, "StartStopCycleCount") ?? SmartRules.CounterOf(attrs, SmartRules.AttributePowerCycles),
                    Number(c, "Wear") is long w ? (int)w : null,
                    Number(c, "ReadErrorsUncorrected"),
                    Number(c, "WriteErrorsUncorrected"),
                    predict.TryGetValue(n, out var p) ? p : null,
                    attrs);
            })
            .ToList();
    }

    /// <summary>
    /// ATA SMART threshold data: after the 2-byte revision, 12-byte entries of attribute id and
    /// threshold. An id of 0 marks an unused slot.
    /// </summary>
    internal static IReadOnlyDictionary<int, int> ParseThresholds(ReadOnlySpan<byte> data)
    {
        var result = new Dictionary<int, int>();
        for (var offset = 2; offset + 12 <= data.Length && result.Count < 30; offset += 12)
        {
            if (data[offset] != 0)
            {
                result.TryAdd(data[offset], data[offset + 1]);
            }
        }
        return result;
    }

    /// <summary>root\wmi appends "_0" (the instance index) to the PnP device id.</summary>
    private static string PnpOf(string instanceName)
    {
        var cut = instanceName.LastIndexOf('_');
        return cut > 0 ? instanceName[..cut] : instanceName;
    }

    private static long? Number(ManagementBaseObject? o, string name) =>
        o?[name] is { } v ? (long)Math.Min(Convert.ToUInt64(v), long.MaxValue) : null;

    private static List<ManagementBaseObject> Query(string scope, string query)
    {
        using var searcher = new ManagementObjectSearcher(scope, query);
        return searcher.Get().Cast<ManagementBaseObject>().ToList();
    }

    /// <summary>
    /// root\wmi answers "not supported" when no drive offers SMART, and a system without the
    /// storage namespace has no counters: either source then gives nothing. Access denied still
    /// reaches the caller.
    /// </summary>
    private static List<ManagementBaseObject> QueryOptional(string scope, string query)
    {
        try
        {
            return Query(scope, query);
        }
        catch (ManagementException ex) when (ex.ErrorCode is ManagementStatus.NotSupported
                                                 or ManagementStatus.InvalidClass or ManagementStatus.InvalidNamespace)
        {
            return [];
        }
    }
}
