/*
 * Gathers a read-only hardware and disk inventory of a Windows machine from WMI queries, registry
 * values and per-disk SMART and ATA identify data, and packs it into one InventoryReport.
 * CollectAsync reads the disks first and then runs the hardware pass on a worker thread. Both
 * passes append their failures to the same problems list, and that list ends up in the report.
 * Each sub-reader gets its data through the All/First/Str/Int/Long helpers at the end of the file,
 * which turn a failing query or missing property into an empty list or null instead of an
 * exception. Clean, Serial and the code tables then normalise vendor placeholders and numeric
 * codes into readable text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace DALSARIO.Explorer.Core.Inventory;

/// <summary>Ermittelt das Inventar: WMI und Registry für das Gerät, SMART für die Platten.</summary>
/// <remarks>
/// Alles hier liest nur. Die Abfragen scheitern einzeln – eine Geräteklasse, die es auf diesem
/// System nicht gibt, lässt die anderen weiter lesen. Was nicht gelesen werden konnte, steht in
/// <see cref="InventoryReport.Problems"/>.
/// </remarks>
[SupportedOSPlatform("windows")]
public static class InventoryCollector
{
    /// <summary>
    /// Builds the whole report: disks are awaited first, then the hardware runs inside Task.Run.
    /// Because the second step starts only after the first has finished, the shared problems list
    /// is never written by two threads at once.
    /// </summary>
    public static async Task<InventoryReport> CollectAsync(TimeProvider clock, CancellationToken ct)
    {
        // Collects every readable failure message; it becomes the report's problem list only if it
        // is non-empty, otherwise the report gets null.
        var problems = new List<string>();

        // Erst die Platten, danach die Hardware.
        var disks = await ReadDisksAsync(problems, ct);

        // The WMI and registry reads below are synchronous, so they run on the thread pool; ct
        // only keeps the task from starting and does not stop a read already in progress.
        return await Task.Run(() =>
        {
            // uuid comes out of the hardware pass as an out parameter because the report stores it
            // separately from HardwareInfo.
            var hardware = ReadHardware(problems, out var uuid);

            // The empty collection is passed positionally; argument order must match the
            // InventoryReport constructor.
            return new InventoryReport(InventoryReport.ExpectedKind, 1, Environment.MachineName, clock.GetLocalNow(),
                hardware, [], disks, problems.Count == 0 ? null : problems, uuid);
        }, ct);
    }

    /// <summary>
    /// Reads each WMI class once and derives all HardwareInfo fields from those objects; the uuid
    /// is handed back separately. Every query that fails adds its own problem entry and yields null
    /// or an empty list, so later fields simply stay null.
    /// </summary>
    private static HardwareInfo ReadHardware(List<string> problems, out string? uuid)
    {
        // --- Gehäuse ---
        var system = First("Win32_ComputerSystem", problems);
        // Only the first instance of each singleton class is used; a null object makes every
        // Str/Int call on it return null.
        var product = First("Win32_ComputerSystemProduct", problems);
        var bios = First("Win32_BIOS", problems);
        var board = First("Win32_BaseBoard", problems);
        var enclosure = First("Win32_SystemEnclosure", problems);
        var operatingSystem = First("Win32_OperatingSystem", problems);

        // Uuid returns null both for a missing value and for an unparsable GUID, the all-zero GUID
        // or the all-ones GUID, so all of these produce the problem entry below.
        uuid = Uuid(Str(product, "UUID"));
        if (uuid is null)
        {
            problems.Add("Keine SMBIOS-UUID – das Gerät hat keine eindeutige Kennung.");
        }

        // --- Prozessor und Speicher ---
        var processors = All("Win32_Processor", problems);
        var cpu = processors.Count == 0 ? null : Clean(Str(processors[0], "Name"));

        // Memory modules give the per-slot list and the total; the arrays give slot count and
        // maximum capacity further down.
        var memory = All("Win32_PhysicalMemory", problems);
        var arrays = All("Win32_PhysicalMemoryArray", problems);

        var biosVersion = Str(bios, "SMBIOSBIOSVersion");
        var releaseDate = Str(bios, "ReleaseDate");
        // Turns a release date that starts with eight digits in yyyyMMdd order into yyyy-MM-dd;
        // anything shorter gives null, and the digits are not checked.
        string? released = releaseDate is { Length: >= 8 }
            ? $"{releaseDate[..4]}-{releaseDate[4..6]}-{releaseDate[6..8]}"
            : null;

        var manufacturer = Clean(Str(system, "Manufacturer"));
        var model = Clean(Str(system, "Model"));

        // Lenovo trägt in `Model` die Produktlinie als Code („90ST") und den Marketingnamen in
        // `Version` – den Bezeichner, unter dem man nach Treibern und Zubehör sucht.
        if (manufacturer?.StartsWith("LENOVO", StringComparison.OrdinalIgnoreCase) == true)
        {
            // Version is used only when it carries more than the bare brand, so a Version of
            // "Lenovo" leaves model and manufacturer untouched.
            var name = Clean(Str(product, "Version"));
            if (name is { Length: > 0 } && !name.Equals("Lenovo", StringComparison.OrdinalIgnoreCase))
            {
                // For example, a Version "Name" and a Model "Code" become "Name (Code)". The
                // manufacturer is normalised only in this case.
                model = $"{name} ({model})";
                manufacturer = "Lenovo";
            }
        }

        // The estimate takes the processor name and the formatted BIOS date; its Year and Basis
        // fill two fields near the end of the constructor call.
        var born = ManufactureEstimate.From(cpu, released);

        // --- Grafikkarten ---
        var graphics = Graphics(problems);

        // All arguments are positional and several nulls fill slots this collector does not set,
        // so any change to the HardwareInfo parameter order must be mirrored here. The serial
        // prefers the BIOS value over the product's IdentifyingNumber, and total memory prefers
        // the module sum over TotalPhysicalMemory. Core and thread counts add up the values of all
        // processors, counting a missing value as 0.
        return new HardwareInfo(
            manufacturer,
            model,
            Serial(Str(bios, "SerialNumber")) ?? Serial(Str(product, "IdentifyingNumber")),
            Clean(biosVersion),
            released,
            Join(Clean(Str(board, "Manufacturer")), Clean(Str(board, "Product"))),
            cpu is null ? null : (processors.Count > 1 ? $"{processors.Count} × " : "") + cpu,
            processors.Count == 0 ? null : processors.Sum(c => Int(c, "NumberOfCores") ?? 0),
            processors.Count == 0 ? null : processors.Sum(c => Int(c, "NumberOfLogicalProcessors") ?? 0),
            memory.Count > 0
                ? memory.Sum(m => Long(m, "Capacity") ?? 0)
                : Long(system, "TotalPhysicalMemory"),
            null,
            memory.Select(m =>
            {
                // Each module is mapped on its own; a missing capacity counts as 0 bytes, not
                // null.
                string? location = Clean(Str(m, "DeviceLocator"));
                long size = Long(m, "Capacity") ?? 0;
                string? make = Vendor(Clean(Str(m, "Manufacturer")));
                string? partNumber = Clean(Str(m, "PartNumber"));
                // The configured clock is preferred; Speed is the fallback here and is also stored
                // separately below as maxSpeed.
                int? speed = Int(m, "ConfiguredClockSpeed") ?? Int(m, "Speed");
                string? kind = MemoryFormFactor(Int(m, "FormFactor"));
                string? serial = Serial(Str(m, "SerialNumber"));
                int? maxSpeed = Int(m, "Speed");
                return new MemoryModule(location, size, make, partNumber, speed, kind, serial, maxSpeed);
            }).ToList(),
            graphics.Select(g => g.Name).ToList(),
            Network(problems),
            Monitors(graphics),
            Battery(),
            Tpm(),
            null,
            Chassis(enclosure, system),
            OperatingSystem(operatingSystem),
            SecureBoot(),
            processors.Count > 0 ? Int(processors[0], "MaxClockSpeed") : null,
            processors.Count == 0 ? null : Socket(Clean(Str(processors[0], "SocketDesignation"))),
            arrays.Sum(a => Int(a, "MemoryDevices") ?? 0) is > 0 and var slots ? slots : null,
            memory.Select(m => MemoryType(Int(m, "SMBIOSMemoryType"))).FirstOrDefault(t => t is not null),
            graphics,
            born?.Year,
            born is null ? null : born.Basis == "cpu" ? $"Prozessor {born.Generation}" : "BIOS-Datum",
            processors.Count > 0 ? new ProcessorDetails(
                Clean(Str(processors[0], "Manufacturer")),
                Architecture(Int(processors[0], "Architecture")),
                Int(processors[0], "L2CacheSize") is > 0 ? Int(processors[0], "L2CacheSize") : null,
                Int(processors[0], "L3CacheSize") is > 0 ? Int(processors[0], "L3CacheSize") : null,
                Bool(processors[0], "VirtualizationFirmwareEnabled"),
                Clean(Str(processors[0], "ProcessorId"))) : null,
            board is null ? null : new BoardInfo(
                Clean(Str(board, "Manufacturer")),
                Clean(Str(board, "Product")),
                Clean(Str(board, "Version")),
                Serial(Str(board, "SerialNumber"))),
            new FirmwareInfo(
                Clean(Str(bios, "Manufacturer")),
                Clean(Str(bios, "SMBIOSBIOSVersion")),
                released,
                FirmwareMode()),
            Windows(operatingSystem, problems),
            arrays.Sum(a => Long(a, "MaxCapacityEx") ?? Long(a, "MaxCapacity") ?? 0) is > 0 and var max ? max * 1024 : null,
            Devices(problems));
    }

    /// <summary>Der Prozessor als Prozessorarchitektur.</summary>
    private static string? Architecture(int? code) => code switch
    {
        0 => "x86",
        5 => "ARM",
        9 => "x64",
        12 => "ARM64",
        _ => null,
    };

    /// <summary>Die Bauform des Speichermoduls.</summary>
    internal static string? MemoryFormFactor(int? code) => code switch
    {
        8 => "DIMM",
        12 => "SODIMM",
        13 => "SRIMM",
        _ => null,
    };

    /// <summary>Ob die Firmware als UEFI oder noch als BIOS läuft.</summary>
    private static string? FirmwareMode()
    {
        // Reads PEFirmwareType: 1 becomes BIOS, 2 becomes UEFI. Any other number, a non-int value,
        // a missing key or an access error gives null.
        try
        {
            using RegistryKey? key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control");
            return key?.GetValue("PEFirmwareType") is int code
                ? code switch { 1 => "BIOS", 2 => "UEFI", _ => null }
                : null;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            return null;
        }
    }

    /// <summary>Edition, Version, Build und Aktivierung von Windows.</summary>
    private static WindowsInfo? Windows(ManagementBaseObject? os, List<string> problems)
    {
        // Without the Win32_OperatingSystem object there is no WindowsInfo at all, even if the
        // registry could still be read.
        if (os is null) return null;

        // Die Registry öffnen, falls vorhanden
        string? release = null, build = null;
        try
        {
            // Release and build come from the registry; access errors are swallowed so that both
            // stay null.
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            release = key?.GetValue("DisplayVersion") as string;
            // The build is CurrentBuild plus "." plus UBR when UBR is an int, otherwise
            // CurrentBuild alone.
            if (key?.GetValue("CurrentBuild") is string b)
                build = key.GetValue("UBR") is int r ? $"{b}.{r}" : b;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
        }

        // Aktivierung: das Windows-Produkt mit hinterlegtem Schlüssel
        bool? activated = null;
        // The filter keeps products with that ApplicationID and a partial product key; a failing
        // query adds a problem entry and yields an empty list.
        var protection = All(@"root\cimv2", "SoftwareLicensingProduct", "ApplicationID = '55c92734-d682-4d71-983e-d6ec3f16059f' AND PartialProductKey IS NOT NULL", problems);
        // activated stays null when no matching product exists. With matches it becomes true if
        // any of them has LicenseStatus 1, otherwise false.
        if (protection.Count > 0) activated = protection.Any(w => Int(w, "LicenseStatus") == 1);

        // Der OEM-Key, falls einer hinterlegt
        var product = All(@"root\cimv2", "SoftwareLicensingService", null, problems).FirstOrDefault();
        // With a non-empty OA3x key the description is reported, or "ja" when the description is
        // empty or a placeholder; without a key the field is null.
        var oem = Str(product, "OA3xOriginalProductKey") is { Length: > 0 }
            ? Clean(Str(product, "OA3xOriginalProductKeyDescription")) ?? "ja"
            : null;

        // The caption loses its "Microsoft " prefix, just as in OperatingSystem, so both fields
        // show the same edition text.
        return new WindowsInfo(
            Clean(Str(os, "Caption"))?.Replace("Microsoft ", "", StringComparison.Ordinal),
            release,
            build,
            Clean(Str(os, "OSArchitecture")),
            Language(Str(os, "OSLanguage")),
            WmiDate(Str(os, "InstallDate")),
            WmiDate(Str(os, "LastBootUpTime")),
            activated,
            oem);
    }

    /// <summary>Die Sprache aus der LCID, die Windows mitliefert. 1031 wird `de-DE`.</summary>
    private static string? Language(string? lcid)
    {
        int n;
        // The LCID arrives as decimal text; a non-numeric value gives null before any culture
        // lookup.
        if (!int.TryParse(lcid, NumberStyles.Integer, CultureInfo.InvariantCulture, out n)) return null;
        try
        {
            // GetCultureInfo throws for unknown identifiers; that case is caught below and turned
            // into null.
            return CultureInfo.GetCultureInfo(n).Name;
        }
        catch (CultureNotFoundException)
        {
            return null;
        }
    }

    /// <summary>Datum aus WMI: `20250805103230.500000+120`.</summary>
    internal static DateTimeOffset? WmiDate(string? value)
    {
        // Anything shorter than the 14 date-time digits cannot be parsed.
        if (value is not { Length: >= 14 })
            return null;

        // Only the first 14 characters are parsed, as yyyyMMddHHmmss; the fractional seconds are
        // ignored.
        if (!DateTime.TryParseExact(value[..14], "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime local))
            return null;

        // Characters 21 to 24 hold the signed offset in minutes, e.g. "+120" becomes 120 minutes.
        // Strings shorter than 25 characters or with an unparsable offset fall back to a zero
        // offset.
        var offset = value.Length >= 25 && int.TryParse(value.AsSpan(21, 4), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int minutes)
            ? TimeSpan.FromMinutes(minutes)
            : TimeSpan.Zero;

        return new DateTimeOffset(local, offset);
    }

    /// <summary>Ton, Laufwerke, Kamera, Fingerabdruck, Kartenleser, Smartcard und Bluetooth.</summary>
    private static List<DeviceEntry> Devices(List<string> problems)
    {
        // Three WMI sources feed one list; the deduplication at the end removes repeats by kind
        // and name.
        var devices = new List<DeviceEntry>();

        // Ton
        foreach (var d in All("Win32_SoundDevice", problems))
        {
            // Unnamed entries and any name containing "Virtual" are skipped, and the same rule
            // applies to drives and peripherals.
            if (Clean(Str(d, "Name")) is { } name
                && !name.Contains("Virtual", StringComparison.OrdinalIgnoreCase))
                devices.Add(new("Audio", name));
        }

        // Optische Laufwerke (CD/DVD)
        foreach (var d in All("Win32_CDROMDrive", problems))
        {
            if (Clean(Str(d, "Name")) is { } name
                && !name.Contains("Virtual", StringComparison.OrdinalIgnoreCase))
                devices.Add(new("Laufwerk", name));
        }

        // Peripherie: Kameras, Fingerabdruckleser, Kartenleser, Smartcard-Leser und Bluetooth
        foreach (var d in All(@"root\cimv2", "Win32_PnPEntity",
            "PNPClass = 'Camera' OR PNPClass = 'Image' OR PNPClass = 'Biometric' OR PNPClass = 'SDHost' OR PNPClass = 'SmartCardReader' OR PNPClass = 'Bluetooth'",
            problems))
        {
            // Entries without a usable name are skipped before their class is looked at.
            if (Clean(Str(d, "Name")) is not { } name)
                continue;

            // The WHERE clause already limits the classes to the six listed; a Bluetooth entry
            // whose PNPDeviceID lacks a USB or PCI prefix falls to null and is dropped.
            var kind = Str(d, "PNPClass") switch
            {
                "Camera" or "Image" => "Kamera",
                "Biometric" => "Fingerabdruck",
                "SDHost" => "Kartenleser",
                "SmartCardReader" => "Smartcard",
                // Nur der Controller selbst, erkennbar an der USB- oder PCI-Adresse
                "Bluetooth" when Str(d, "PNPDeviceID") is { } id && (id.StartsWith("USB", StringComparison.OrdinalIgnoreCase) || id.StartsWith("PCI", StringComparison.OrdinalIgnoreCase)) 
                    => "Bluetooth",
                _ => null,
            };

            if (kind is not null && !name.Contains("Virtual", StringComparison.OrdinalIgnoreCase))
                devices.Add(new(kind, name));
        }

        // DistinctBy keeps the first entry of each (Kind, Name) pair in the order audio, drives,
        // peripherals.
        return devices.DistinctBy(d => (d.Kind, d.Name)).ToList();
    }

    /// <summary>Die Grafikkarten. Der Grafikspeicher kommt bevorzugt aus der Registry, sonst aus WMI.</summary>
    private static List<GraphicsAdapter> Graphics(List<string> problems)
    {
        // Grafikspeicher und Treiberversion aus der Registry, je Treiberbezeichnung
        var fromRegistry = new Dictionary<string,(long? memory, string? driver)>(StringComparer.OrdinalIgnoreCase);
        // Registry access errors add one problem entry and leave the dictionary empty, so every
        // adapter then falls back to WMI values.
        try
        {
            using RegistryKey? adapters = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}");

            // A missing class key yields an empty list of subkey names, so the loop simply does
            // not run.
            foreach (var sub in adapters?.GetSubKeyNames() ?? [])
            {
                // Nur die nummerierten Unterschlüssel sind Geräte.
                if (!sub.All(char.IsDigit)) 
                    continue;

                using RegistryKey? device = adapters!.OpenSubKey(sub);
                // Subkeys without a DriverDesc string cannot be matched to a WMI adapter and are
                // skipped.
                if (device?.GetValue("DriverDesc") is not string name)
                    continue;

                // Die Größe steht als qwMemorySize (64 Bit) oder als MemorySize (32 Bit) da,
                // je nach Treiber als Zahl oder als Bytes.
                long? memory = device.GetValue("HardwareInformation.qwMemorySize") switch
                {
                    long l                                       => l,
                    byte[] b when   b.Length >= 8                => BitConverter.ToInt64(b),
                    _ => device.GetValue("HardwareInformation.MemorySize") switch
                    {
                        int i                                    => (uint)i,
                        byte[] b when   b.Length >= 4            => BitConverter.ToUInt32(b),
                        _                                        => null,
                    },
                };

                // TryAdd keeps the first subkey per driver name, compared case-insensitively; zero
                // or negative sizes become null so that WMI can take over.
                fromRegistry.TryAdd(name, (memory is > 0 ? memory : null, device.GetValue("DriverVersion") as string));
            }
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            // The message is recorded, but adapters are still listed from WMI.
            problems.Add($"Grafikspeicher nicht lesbar: {ex.Message}");
        }

        // The first projection reads the raw WMI values into a tuple, the filter drops
        // non-hardware names, and the second projection merges in the registry values.
        return All("Win32_VideoController", problems)
            .Select(v =>
            {
                // A missing name becomes "?", which then matches no registry entry.
                var name = Clean(Str(v, "Name")) ?? "?";
                long? wmiMemory = Long(v, "AdapterRAM");
                string? wmiDriver = Clean(Str(v, "DriverVersion"));
                // The driver date is reduced to yyyy-MM-dd; an unparsable date gives null.
                string? driverDate = WmiDate(Str(v, "DriverDate"))?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                // Both dimensions must be positive; the text uses invariant formatting, e.g. "1920
                // × 1080".
                string? resolution = Int(v, "CurrentHorizontalResolution") is > 0 and var w
                                     && Int(v, "CurrentVerticalResolution") is > 0 and var h
                    ? string.Create(CultureInfo.InvariantCulture, $"{w} × {h}")
                    : null;
                // Refresh rates of 0 and 1 are dropped and only values from 2 upward are kept.
                int? refresh = Int(v, "CurrentRefreshRate") is > 1 and var r ? r : null;

                return (name, wmiMemory, wmiDriver, driverDate, resolution, refresh);
            })
            // Remote-Desktop-Anzeigen und Spiegeltreiber sind keine Hardware.
            .Where(v => !v.name.Contains("Remote", StringComparison.OrdinalIgnoreCase)
                     && !v.name.Contains("Mirage", StringComparison.OrdinalIgnoreCase))
            .Select(v =>
            {
                // Bei geteiltem Speicher sagt die Angabe von Win32_VideoController nichts aus.
                bool? shared = SharedGraphics(v.name);
                // A name missing from the registry gives a default tuple, so both memory and
                // driver are null.
                var (memory, driver) = fromRegistry.GetValueOrDefault(v.name);
                
                // Die Registry zählt vor WMI.
                long? total = shared == true 
                    ? null 
                    : memory ?? (v.wmiMemory is > 0 ? v.wmiMemory : null);

                // For shared graphics the memory is always null; otherwise the registry size wins,
                // and AdapterRAM is used only when it is positive.
                return new GraphicsAdapter(
                    v.name,
                    total,
                    shared,
                    driver ?? v.wmiDriver,
                    v.driverDate,
                    v.resolution,
                    v.refresh);
            })
            .ToList();
    }

    /// <summary>Ob die Grafikeinheit ihren Arbeitsspeicher beim Prozessor ausborgt.</summary>
    internal static bool? SharedGraphics(string name)
    {
        // The checks run in order and the first match wins: any Intel name except Arc is treated
        // as shared, even when it also contains another keyword.
        if (name.Contains("Intel", StringComparison.OrdinalIgnoreCase)
            && !name.Contains("Arc", StringComparison.OrdinalIgnoreCase))
            return true;

        // Der Microsoft-Basistreiber gibt keine Auskunft.
        if (name.Contains("Microsoft Basic", StringComparison.OrdinalIgnoreCase))
            return null;

        // Bei AMD heißen die integrierten Einheiten „Vega" oder enden auf „Graphics".
        if (name.Contains("Radeon", StringComparison.OrdinalIgnoreCase)
            && (name.Contains("Vega", StringComparison.OrdinalIgnoreCase)
                || name.TrimEnd().EndsWith("Graphics", StringComparison.OrdinalIgnoreCase)))
            return true;

        // Everything not matched above, including unnamed vendors, is reported as dedicated rather
        // than unknown.
        return false;
    }

    /// <summary>Netzkarten mit MAC. Mobilfunk, Bluetooth und WLAN-Direct sitzen auch als „PHYSICAL" drin und sind keine Netzkarten.</summary>
    private static List<NetworkAdapter> Network(List<string> problems)
        => All("Win32_NetworkAdapter", problems, "PhysicalAdapter = TRUE")
            .Where(n => Str(n, "MACAddress") is { Length: > 0 } &&
                        Str(n, "PNPDeviceID") is { } pnp &&
                        (pnp.StartsWith("PCI", StringComparison.OrdinalIgnoreCase) ||
                         pnp.StartsWith("USB", StringComparison.OrdinalIgnoreCase)))
            .Select(n =>
            {
                // Adapters reaching this point have a MAC and a PCI or USB device ID; the WHERE
                // clause already required PhysicalAdapter.
                var name = Clean(Str(n, "Name")) ?? "?";
                var mac = Str(n, "MACAddress");
                // IP addresses are not read here, so this field is always null.
                IReadOnlyList<string>? ip = null;
                // The name is cleaned again and an empty string is passed when it is missing, so
                // NetworkKind then reports "LAN".
                string? kind = NetworkKind(Clean(Str(n, "Name")) ?? "");
                // Windows liefert bit/s, hier zählt Mbit/s. Unsinnig große Werte fallen weg.
                long? speed = Long(n, "Speed") is > 0 and var s and < 1_000_000_000_000
                    ? s / 1_000_000
                    : null;
                // Bluetooth names are filtered out after the projection, and DistinctBy keeps the
                // first adapter for each MAC.
                return new NetworkAdapter(name, mac, ip, kind, speed);
            })
            .Where(n => !n.Name.Contains("Bluetooth", StringComparison.OrdinalIgnoreCase))
            .DistinctBy(n => n.Mac)
            .ToList();

    /// <summary>
    /// Any of the wireless keywords, matched case-insensitively, gives "WLAN"; every other name
    /// gives "LAN".
    /// </summary>
    internal static string NetworkKind(string name)
        => name.Contains("Wireless", StringComparison.OrdinalIgnoreCase)
            || name.Contains("Wi-Fi", StringComparison.OrdinalIgnoreCase)
            || name.Contains("WLAN", StringComparison.OrdinalIgnoreCase)
            || name.Contains("802.11", StringComparison.OrdinalIgnoreCase)
            || name.Contains("WiFi", StringComparison.OrdinalIgnoreCase)
                ? "WLAN"
                : "LAN";

    /// <summary>
    /// Die Bildschirme aus der EDID: Hersteller, Name, Seriennummer, Diagonale und Baujahr.
    /// </summary>
    private static List<MonitorInfo> Monitors(List<GraphicsAdapter> graphics)
    {
        // Die Diagonale aus der Bildgröße in Zentimetern.
        var sizes = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        // Passes null for problems, so a failing EDID query leaves no problem entry and just gives
        // no sizes.
        foreach (var p in All(@"root\wmi", "WmiMonitorBasicDisplayParams", null, null))
        {
            // The sizes are in centimetres; the diagonal is converted to inches with one decimal.
            // For example, 60 and 34 give sqrt(4756) ≈ 68.96 cm, which becomes 27.2.
            if (Int(p, "MaxHorizontalImageSize") is > 0 and var horizontal && Int(p, "MaxVerticalImageSize") is > 0 and var vertical
                && Str(p, "InstanceName") is { } instance)
                sizes[instance] = Math.Round(Math.Sqrt(horizontal * (double)horizontal + vertical * (double)vertical) / 2.54, 1);
        }

        // Sizes are joined to monitor IDs through InstanceName; a monitor without a matching size
        // gets null.
        var monitors = All(@"root\wmi", "WmiMonitorID", null, null)
            .Select(m => new MonitorInfo(
                Chars(m, "ManufacturerName"),
                Chars(m, "UserFriendlyName"),
                Serial(Chars(m, "SerialNumberID")),
                Str(m, "InstanceName") is { } n && sizes.TryGetValue(n, out double size) ? size : null,
                Int(m, "YearOfManufacture") is > 1990 and < 2100 ? Int(m, "YearOfManufacture") : null,
                null))
            .ToList();

        // Ein Monitor – dann gehört die aktuelle Auflösung der Grafikkarte zu ihm.
        if (monitors.Count == 1 && graphics.FirstOrDefault(g => g.Resolution is not null) is { } adapter)
        {
            // With two or more monitors the resolution cannot be assigned to one of them, so it
            // stays null.
            monitors[0] = monitors[0] with { Resolution = adapter.Resolution };
        }

        return monitors;
    }
    
    /// <summary>
    /// Returns null when no battery reports a positive design capacity, so machines without a
    /// battery get no battery entry.
    /// </summary>
    private static BatteryInfo? Battery()
    {
        // Nennkapazität gegen volle Ladung für den Verschleiß, dazu der Zyklenzähler, falls vorhanden.
        var battery = All(@"root\wmi", "BatteryStaticData", null, null)
            .FirstOrDefault(b => Int(b, "DesignedCapacity") is > 0);
        // No usable static data means no battery, even if other battery classes would answer.
        if (battery is null)
            return null;

        // The full-charge capacity and cycle count are the first positive values across all
        // instances and are not tied to the selected battery.
        var full   = All(@"root\wmi", "BatteryFullChargedCapacity", null, null).Select(b => Int(b, "FullChargedCapacity")).FirstOrDefault(c => c is > 0);
        var cycles = All(@"root\wmi", "BatteryCycleCount", null, null).Select(b => Int(b, "CycleCount")).FirstOrDefault(c => c is > 0);

        return new BatteryInfo(
            Int(battery, "DesignedCapacity"),
            full,
            Clean(Str(battery, "DeviceName")),
            Clean(Str(battery, "ManufactureName")),
            Chemistry(Long(battery, "Chemistry")),
            cycles);
    }

    /// <summary>
    /// The chemistry code is a number whose four bytes carry ASCII letters.
    /// </summary>
    private static string? Chemistry(long? code)
    {
        // Null, zero and negative codes give no text.
        if (code is null or <= 0)
            return null;

        // Keeps only printable ASCII bytes in memory order, so bytes reading L, I, O, N produce
        // "LION", which the switch maps to Li-Ionen.
        var chemistry = new string([.. BitConverter.GetBytes((uint)code.Value).Where(b => b is >= 32 and < 127).Select(b => (char)b)]).Trim();
        // Known spellings are normalised, an empty result becomes null, and any other text is
        // passed through as read.
        return chemistry.ToUpperInvariant() switch
        {
            "LION" or "LI-I" => "Li-Ionen",
            "LIP" or "LIPO" => "Li-Polymer",
            "NIMH" => "NiMH",
            "" => null,
            _ => chemistry,
        };
    }

    /// <summary>Das TPM: Version, Aktivierung und Hersteller.</summary>
    private static TpmInfo? Tpm()
    {
        // Only the first TPM instance is used; a failing query, for example without sufficient
        // rights, adds no problem entry here.
        var tpm = All(@"root\cimv2\Security\MicrosoftTpm", "Win32_Tpm", null, null).FirstOrDefault();
        // SpecVersion is a comma-separated list and only its first element is kept.
        return tpm is null ? null : new TpmInfo(
            Str(tpm, "SpecVersion")?.Split(',')[0].Trim(),
            tpm["IsEnabled_InitialValue"] as bool?,
            Clean(Str(tpm, "ManufacturerIdTxt")));
    }

    /// <summary>
    /// An int of 1 gives true, any other int gives false; a missing value or an access error gives
    /// null.
    /// </summary>
    private static bool? SecureBoot()
    {
        try
        {
            using var state = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\SecureBoot\State");
            return state?.GetValue("UEFISecureBootEnabled") is int v ? v == 1 : null;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            return null;
        }
    }

    /// <summary>Die Windows-Ausgabe mit ihrer Version, etwa „Windows 11 Pro 24H2".</summary>
    private static string? OperatingSystem(ManagementBaseObject? os)
    {
        // The caption is needed: without it there is no result, even when the registry has a
        // version.
        var caption = Clean(Str(os, "Caption"))?.Replace("Microsoft ", "", StringComparison.Ordinal);
        if (caption is null)
            return null;

        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            // When DisplayVersion is missing or unreadable the bare caption is returned.
            if (key?.GetValue("DisplayVersion") is string version)
                return $"{caption} {version}";
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
        }

        return caption;
    }

    /// <summary>Die Gehäuseform aus SMBIOS, ersatzweise aus dem PC-Systemtyp.</summary>
    internal static string? Chassis(ManagementBaseObject? enclosure, ManagementBaseObject? system)
    {
        // A missing or non-ushort[] ChassisTypes value yields an empty loop, which leads to the
        // fallback below.
        foreach (ushort type in enclosure?["ChassisTypes"] as ushort[] ?? [])
        {
            // The first type that maps to a label wins; unmapped codes are skipped so that a later
            // entry can still match.
            if (type switch
            {
                3 or 4 or 5 or 6 or 7 or 15 or 16 => "Desktop",
                13 => "All-in-One",
                8 or 9 or 10 or 14 or 31 or 32 => "Notebook",
                11 => "Handheld",
                30 => "Tablet",
                17 or 23 or 28 => "Server",
                24 or 34 or 35 or 36 => "Mini-PC",
                _ => null,
            } is { } label)
                return label;
        }

        // Sonst der PC-Systemtyp: 2 steht für ein Mobilgerät.
        return Int(system, "PCSystemType") == 2 ? "Notebook" : null;
    }

    /// <summary>
    /// Maps the SMBIOS memory type code to a name; unknown codes give null, so the caller moves on
    /// to the next module.
    /// </summary>
    internal static string? MemoryType(int? smbios) => smbios switch
    {
        20 => "DDR",
        21 => "DDR2",
        24 => "DDR3",
        26 => "DDR4",
        27 => "LPDDR",
        28 => "LPDDR2",
        29 => "LPDDR3",
        30 => "LPDDR4",
        34 => "DDR5",
        35 => "LPDDR5",
        _  => null
    };

    /// <summary>Der Prozessorsockel; Platzhalter wie „CPU 1" oder „SOCKET 0" fallen weg.</summary>
    internal static string? Socket(string? designation)
        => designation is not null
            && !designation.StartsWith("CPU", StringComparison.OrdinalIgnoreCase)
            && !designation.StartsWith("U3", StringComparison.OrdinalIgnoreCase)
            && !designation.Equals("SOCKET 0", StringComparison.OrdinalIgnoreCase)
        ? designation.Replace("SOCKET ", "", StringComparison.OrdinalIgnoreCase)
        : null;

    /// <summary>
    /// Der Speicherhersteller, auch wenn er nur als JEDEC-Kennung dasteht.
    /// </summary>
    internal static string? Vendor(string? value) =>
        JedecInBrackets(value) is { } vendor
        ? vendor.ToUpperInvariant() switch
        {
            "80CE" or "CE00" => "Samsung",
            "80AD" or "AD00" => "SK hynix",
            "802C" or "2C00" => "Micron",
            "859B" or "9B00" or "9B85" => "Crucial",
            "8551" or "5100" => "Qimonda",
            "0198" or "9801" => "Kingston",
            "04CD" or "CD04" => "G.Skill",
            "UNKNOWN" or "0000" => null,
            _ => value,
        }
        : value;

    /// <summary>Der JEDEC-Anbieter steht bei manchen BIOSen als `Samsung [0x80CE]`.</summary>
    private static string? JedecInBrackets(string? value)
    {
        // Null stays null; without a "[0x" marker the input comes back unchanged for the vendor
        // lookup.
        if (value is null) return null;
        var start = value.IndexOf("[0x", StringComparison.OrdinalIgnoreCase);
        var end = start < 0 ? -1 : value.IndexOf(']', start);
        // The slice is the text between "0x" and the closing bracket, e.g. "Samsung [0x80CE]"
        // gives "80CE". If no hex digit follows, or there is no bracket, the whole value is
        // returned.
        return end > start + 3 ? value[(start + 3)..end] : value;
    }

    /// <summary>
    /// Die Datenträger mit SMART-Werten, Partitionen und BitLocker-Zustand.
    /// </summary>
    private static async Task<List<DiskEntry>> ReadDisksAsync(List<string> problems, CancellationToken ct)
    {
        // If the disk list cannot be read, the method returns at once, so SMART, identify and
        // BitLocker are not tried.
        IReadOnlyList<DALSARIO.Explorer.Core.Storage.DiskInfo> disks;
        try
        {
            disks = await DALSARIO.Explorer.Core.Storage.DiskReader.ReadAsync(ct);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ManagementException)
        {
            problems.Add($"Datenträger nicht lesbar: {ex.Message}");
            return [];
        }

        // SMART verlangt Administratorrechte.
        IReadOnlyList<DALSARIO.Explorer.Core.Smart.SmartReport> smart;
        try
        {
            // A SMART failure is recorded but does not stop the disk list; entries then rely on
            // Windows health only.
            smart = DALSARIO.Explorer.Core.Smart.SmartReader.Read();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ManagementException)
        {
            problems.Add($"SMART nicht lesbar (Administratorrechte?): {ex.Message}");
            smart = [];
        }

        // BitLocker je Laufwerksbuchstabe
        var bitLocker = BitLockerStates();

        var diskEntries = new List<DiskEntry>();

        // Disks are emitted in ascending disk-number order, whatever order the reader returned.
        foreach (var disk in disks.OrderBy(d => d.Number))
        {
            // Modell, Seriennummer und Firmware direkt vom Laufwerk, sofern es antwortet.
            DALSARIO.Explorer.Core.Smart.AtaIdentity? identity = null;
            try
            {
                // The identify call may fail per disk; the exception is swallowed and Disk then
                // falls back to Windows data.
                identity = DALSARIO.Explorer.Core.Smart.AtaPassThrough.Identify(disk.Number);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) 
            { 
            }

            // Disk builds the base entry; with only replaces Volumes, using the SMART report that
            // carries the same disk number.
            diskEntries.Add(Disk(disk, identity, smart.FirstOrDefault(r => r.DiskNumber == disk.Number)) with
            {
                // Alles mit Laufwerksbuchstaben, sonst Datenpartitionen über 1 GB außer der Wiederherstellung.
                Volumes = disk.Partitions
                    .Where(p => p.DriveLetter is not null || p.FileSystem.Length > 0 && p.Role != DALSARIO.Explorer.Core.Storage.PartitionRole.Recovery && p.Size > 1 << 30)
                    .Select(p => new VolumeEntry(
                        p.DriveLetter is char c ? $"{c}:" : null,
                        p.Label.Length > 0 ? p.Label : null,
                        p.FileSystem.Length > 0 ? p.FileSystem : null,
                        p.Size,
                        p.FreeSpace,
                        p.DriveLetter is char drive && bitLocker.TryGetValue(drive, out var e) ? e : null))
                    .ToList(),
            });
        }

        return diskEntries;
    }

    /// <summary>
    /// Merges three sources for one disk: ATA identity data is preferred for model, serial,
    /// firmware and media, SMART supplies state and counters, and Windows data fills the gaps.
    /// </summary>
    public static DiskEntry Disk(DALSARIO.Explorer.Core.Storage.DiskInfo disk, DALSARIO.Explorer.Core.Smart.AtaIdentity? identity, DALSARIO.Explorer.Core.Smart.SmartReport? smart)
    {
        // Die Drehzahl vom Laufwerk zählt vor der Angabe von Windows.
        string? media = identity?.RotationRate == 1 ? "SSD"
                      : identity?.RotationRate is > 1 ? "HDD"
                      : disk.Media switch
                      {
                          DALSARIO.Explorer.Core.Storage.MediaKind.Hdd => "HDD",
                          DALSARIO.Explorer.Core.Storage.MediaKind.Ssd => "SSD",
                          _ => null,
                      };
        
        // Wechseldatenträger am Bus erkennen.
        // Only these exact, case-sensitive bus names count as removable.
        var removable = disk.BusType is "USB" or "SD" or "MMC";

        // Ohne SMART bleibt nur die Einschätzung von Windows.
        DiskState state;
        // An empty SMART report counts as missing. In that case Windows health decides, and a
        // healthy Windows result still maps to Unknown.
        if (smart is null || smart.IsEmpty)
        {
            state = disk.Health switch
            {
                DALSARIO.Explorer.Core.Storage.DiskHealth.Warning => DiskState.Warning,
                DALSARIO.Explorer.Core.Storage.DiskHealth.Unhealthy => DiskState.Critical,
                _ => DiskState.Unknown,
            };
        }
        else
        {
            // With SMART data, the assessment alone sets the state; Windows health is ignored.
            state = smart.Assessment switch
            {
                DALSARIO.Explorer.Core.Smart.SmartAssessment.Good => DiskState.Ok,
                DALSARIO.Explorer.Core.Smart.SmartAssessment.Warning => DiskState.Warning,
                DALSARIO.Explorer.Core.Smart.SmartAssessment.Bad => DiskState.Critical,
                _ => DiskState.Unknown,
            };
        }

        // Nicht korrigierte Lese- und Schreibfehler zusammen.
        long? uncorrectedErrors = smart?.ReadErrorsUncorrected is not null || smart?.WriteErrorsUncorrected is not null
            ? (smart.ReadErrorsUncorrected ?? 0) + (smart.WriteErrorsUncorrected ?? 0)
            : null;

        // Positional arguments again; the name is "Platte" plus the disk number. Identity model
        // and serial are preferred when non-empty, and the "explorer" string and the trailing null
        // fill fixed slots.
        return new DiskEntry(
            $"Platte {disk.Number}",
            identity?.Model is { Length: > 0 } ? identity.Model : disk.FriendlyName,
            identity?.SerialNumber is { Length: > 0 } ? identity.SerialNumber : disk.SerialNumber.Length > 0 ? disk.SerialNumber : null,
            media,
            disk.BusType.Length > 0 ? disk.BusType : null,
            disk.Size,
            state,
            smart?.Temperature,
            smart?.WearPercent,
            smart?.PowerOnHours,
            Rohwert(5),
            Rohwert(197),
            uncorrectedErrors,
            smart?.PredictFailure,
            "explorer",
            Rohwert(198), // offline nicht korrigierbar
            Rohwert(187), // gemeldete nicht korrigierbare Fehler
            Rohwert(199), // UDMA-Fehler
            removable,
            identity?.Firmware is { Length: > 0 } ? identity.Firmware : null,

            smart is null || smart.IsEmpty || smart.Issues.Count == 0
                ? null
                : [.. smart.Issues.Select(i => new DiskFinding(i.Finding.ToString(), i.Value))],

            // 1 steht für SSD, nur echte Drehzahlen zählen
            identity?.RotationRate is > 1 ? identity.RotationRate : null,
            null);

        // Returns the raw value of the first attribute with that ID, or null when there is no
        // SMART report or no such attribute.
        long? Rohwert(int id) => smart?.Attributes.FirstOrDefault(b => b.Id == id)?.Raw;
    }

    /// <summary>Welche Laufwerke BitLocker schützt.</summary>
    private static Dictionary<char, bool> BitLockerStates()
    {
        // Keys are upper-case drive letters; a later volume with the same letter overwrites an
        // earlier one.
        var states = new Dictionary<char, bool>();

        foreach (var v in All(@"root\cimv2\Security\MicrosoftVolumeEncryption", "Win32_EncryptableVolume", null, null))
        {
            // Volumes without a letter or without a numeric ProtectionStatus are skipped, so they
            // are absent from the map rather than false.
            if (Str(v, "DriveLetter") is { Length: >= 1 } letter && Int(v, "ProtectionStatus") is int status)
            {
                // Only status 1 counts as protected; every other number becomes false.
                states[char.ToUpperInvariant(letter[0])] = status == 1;
            }
        }
        return states;
    }

    // WMI-Hilfen. Eine Abfrage, die fehlschlägt, liefert eine leere Liste.
    private static ManagementBaseObject? First(string cls, List<string> problems)
        => All(cls, problems).FirstOrDefault();

    /// <summary>
    /// Shorthand for the root\cimv2 namespace that records failures in problems.
    /// </summary>
    private static List<ManagementBaseObject> All(string cls, List<string> problems, string? where = null)
        => All(@"root\cimv2", cls, where, problems);

    /// <summary>
    /// Builds the query as "SELECT * FROM cls" plus an optional WHERE clause and materialises the
    /// results into a list. A null problems list means failures are silently dropped.
    /// </summary>
    private static List<ManagementBaseObject> All(string scope, string cls, string? where, List<string>? problems)
    {
        try
        {
            // The class and filter are inserted as text, so callers pass fixed strings only.
            using var searcher = new ManagementObjectSearcher(scope, $"SELECT * FROM {cls}" + (where is null ? "" : $" WHERE {where}"));
            return searcher.Get().Cast<ManagementBaseObject>().ToList();
        }
        catch (Exception ex) when (ex is ManagementException or UnauthorizedAccessException or COMException)
        {
            // The message is prefixed with the class name, so every failing class produces its own
            // entry.
            problems?.Add($"{cls} nicht lesbar: {ex.Message}");
            return [];
        }
    }

    /// <summary>
    /// Returns the property as text; a null object, a missing value or a ManagementException all
    /// give null.
    /// </summary>
    private static string? Str(ManagementBaseObject? o, string name)
    {
        try { return o?[name]?.ToString(); }
        catch (ManagementException)  { return null; }
    }

    /// <summary>
    /// Numbers are parsed from the invariant text of the property, so booleans or fractional values
    /// give null.
    /// </summary>
    private static long? Long(ManagementBaseObject? o, string name)
        => long.TryParse(Str(o, name), NumberStyles.Integer, CultureInfo.InvariantCulture, out long v) ? v : null;

    private static bool? Bool(ManagementBaseObject? o, string name)
    {
        // Only a real boolean value is returned; other types give null.
        try { return o?[name] as bool?; }
        catch (ManagementException)  { return null; }
    }

    /// <summary>
    /// Values outside the int range give null instead of overflowing.
    /// </summary>
    private static int? Int(ManagementBaseObject? o, string name)
        => Long(o, name) is >= int.MinValue and <= int.MaxValue and var v ? (int)v : null;

    /// <summary>Text aus einem UInt16-Feld der EDID, etwa dem Monitornamen.</summary>
    private static string? Chars(ManagementBaseObject o, string name)
    {
        try
        {
            // Reads the UInt16 array up to the first zero, treats each element as a character and
            // then cleans the result.
            return o[name] is ushort[] chars
                ? Clean(new string([.. chars.TakeWhile(c => c != 0).Select(c => (char)c)]))
                : null;
        }
        catch (ManagementException)
        {
            return null;
        }
    }

    /// <summary>Leere Angaben und Platzhalter der Hersteller werden null, doppelte Leerzeichen einfach.</summary>
    internal static string? Clean(string? s)
    {
        // Null and whitespace-only inputs both end up as null here.
        var value = s?.Trim();

        // Any text containing "O.E.M" and the listed vendor placeholders are treated as absent.
        if (string.IsNullOrEmpty(value) 
                || value.Contains("O.E.M", StringComparison.OrdinalIgnoreCase) 
                || value is "Default string" or "Not Applicable" or "Not Specified" or "None" 
                         or "System Product Name" or "System manufacturer" 
                         or "To Be Filled By O.E.M.")
            return null;

        // The replace loop repeats until no double space is left, so a run of four spaces
        // collapses to one.
        while (value.Contains("  ", StringComparison.Ordinal))
            value = value.Replace("  ", " ", StringComparison.Ordinal);

        return value;
    }

    /// <summary>Seriennummern ohne Platzhalter.</summary>
    internal static string? Serial(string? s)
    {
        // Clean runs first, so vendor placeholders are already null.
        var value = Clean(s);
        // Values made only of zeros, spaces and dots, such as "0000" or "...", and the listed
        // placeholder texts are rejected.
        if (value is null || value.Trim('0', ' ', '.').Length == 0 || value is "System Serial Number" or "SerialNumber" or "123456789") 
            return null;

        // Vierergruppen aus Hex-Ziffern mit Unterstrichen sind eine Geräte-ID, keine Seriennummer.
        if (value.Length >= 19)
        {
            // Trailing dots are removed before splitting on underscores.
            string[]? parts = value.TrimEnd('.').Split('_');
            // For example "ABCD_1234_EF56_7890" has four hex quartets and is rejected as a device
            // ID.
            if (parts is { Length: >= 4 } && parts.All(p => p.Length == 4 && p.All(char.IsAsciiHexDigit)))
            {
                return null;
            }
        }

        // Trailing dots are stripped from every accepted serial.
        return value.TrimEnd('.');
    }

    /// <summary>Die SMBIOS-UUID; leere und nur aus Einsen bestehende fallen weg.</summary>
    internal static string? Uuid(string? s)
        => Guid.TryParse(s, out var uuid) && uuid != Guid.Empty && uuid != Guid.AllBitsSet ? uuid.ToString("D").ToUpperInvariant() : null;

    /// <summary>
    /// Combines manufacturer and product; if either is missing the other is returned alone.
    /// </summary>
    private static string? Join(string? a, string? b)
    {
        // If b already starts with a, b is returned alone, e.g. "X" and "X Y" give "X Y" instead
        // of "X X Y".
        return (a, b) switch
        {
            (null, null) => null,
            (null, _) => b,
            (_, null) => a,
            _ when b.StartsWith(a, StringComparison.OrdinalIgnoreCase) => b, // der Hersteller steht schon im Produktnamen
            _ => $"{a} {b}",
        };
    }
}
