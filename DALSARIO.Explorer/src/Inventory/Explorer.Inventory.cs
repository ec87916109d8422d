/*
 * Turns one inventory report into the ordered list of titled sections shown in the hardware
 * inventory view. A single Build call fills a shared row buffer through the local Row helper and
 * flushes it into a titled section at each Close. Rows added between two Close calls therefore
 * form one section, and a section left without rows is dropped. Join stitches value parts together
 * and skips blank ones, and a row whose final value is blank is never added. Tone, strong and copy
 * flags mark warnings, headline rows and copyable values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DALSARIO.Explorer.Core.Inventory;
using Dalsario.Design;

namespace DALSARIO.Explorer.Inventory;

/// <summary>
/// Baut aus einem Inventurbericht die Abschnitte der Hardware-Inventur-Ansicht:
/// System, Mainboard, Windows, Prozessor, Speicher, Laufwerke, Grafik,
/// Bildschirme, Akku, Netzwerk, übrige Geräte und Hinweise.
/// </summary>
internal static class InventorySections
{
    /// <summary>
    /// Sections come out in the fixed order of the blocks below. Hardware may be null; the
    /// report-level rows (UUID, host, disks, problems) still appear, and so does the TPM row, which
    /// then shows the "none" text in warning tone.
    /// </summary>
    public static IReadOnlyList<DetailSection> Build(InventoryReport report)
    {
        var t = DalsarioTexts.Instance;
        var hardware = report.Hardware;
        var sections = new List<DetailSection>();
        var rows = new List<DetailRow>();
        // Null or whitespace values add nothing, so a missing field leaves no empty line. An empty
        // name marks a continuation row that belongs to the row above it.
        void Row(string name, string? value, DetailTone tone = DetailTone.Normal, bool strong = false,
            bool copy = false)
        { if (!string.IsNullOrWhiteSpace(value)) rows.Add(new(name, value!, tone, strong, copy)); }
        void Close(string key)
        {
            // The section title is looked up from the key, so each key passed to Close needs a
            // matching text entry.
            if (rows.Count > 0) sections.Add(new(t["Inventur.Abschnitt." + key], rows));
            // A fresh list is assigned instead of clearing, so later rows never reach the list
            // just handed to the finished section.
            rows = [];
        }
        // Null stays null, so Row drops the line for an unknown flag instead of showing "no". On
        // works the same way.
        string? Yes(bool? value) => value is null ? null : value.Value ? t["Inventur.Wert.Ja"] : t["Inventur.Wert.Nein"];
        string? On(bool? value) => value is null ? null : value.Value ? t["Inventur.Wert.An"] : t["Inventur.Wert.Aus"];

        // --- Gerät -----------------------------------------------------
        Row(t["Inventur.Feld.Produkt"], hardware?.Product, strong: true);
        Row(t["Inventur.Feld.Seriennummer"], hardware?.SerialNumber, copy: true);
        Row(t["Inventur.Feld.Uuid"], report.SystemUuid, copy: true);
        Row(t["Inventur.Feld.Bauform"], hardware?.Chassis);
        // The year text comes first and the basis is appended after a " · " separator; without a
        // year the row is skipped even if a basis exists.
        Row(t["Inventur.Feld.Hergestellt"], hardware?.ManufactureYear is { } year
            ? Join(t.Format("Inventur.Wert.Hergestellt", year), hardware.ManufactureBasis) : null);
        Row(t["Inventur.Feld.Rechnername"], report.Host);
        Close("System");

        // --- Mainboard, BIOS, Sicherheit -------------------------------
        var board = hardware?.BoardDetails;
        // Structured board details win; only when they are absent is the plain Board string shown.
        // A known version is prefixed with "Rev. ".
        Row(t["Inventur.Feld.Mainboard"],
            board is null ? hardware?.Board
                : Join(board.Manufacturer, board.Product, board.Version is null ? null : "Rev. " + board.Version));
        Row(t["Inventur.Feld.MainboardSerie"], board?.SerialNumber, copy: true);

        var bios = hardware?.Firmware;
        // Firmware fields are preferred, and the older BiosVersion and BiosDate values fill any
        // gaps. The date goes through Date for local formatting.
        Row(t["Inventur.Feld.Bios"],
            Join(bios?.Vendor, bios?.Version ?? hardware?.BiosVersion, Date(bios?.Date ?? hardware?.BiosDate)));
        Row(t["Inventur.Feld.Modus"], bios?.Mode);
        // Only an explicit false gives warning tone; an unknown state yields no row, because On
        // returns null.
        Row(t["Inventur.Feld.SecureBoot"], On(hardware?.SecureBoot),
            hardware?.SecureBoot == false ? DetailTone.Warning : DetailTone.Normal);
        // A missing TPM is shown rather than hidden. The pattern treats a present TPM with Enabled
        // true or null as normal; only Enabled false, or no TPM at all, turns the row to warning.
        Row(t["Inventur.Feld.Tpm"],
            hardware?.Tpm is null ? t["Inventur.Wert.Keins"]
                : Join(hardware.Tpm.Version, hardware.Tpm.Manufacturer,
                    hardware.Tpm.Enabled == false ? t["Inventur.Wert.Aus"] : null),
            hardware?.Tpm is { Enabled: not false } ? DetailTone.Normal : DetailTone.Warning);
        Close("Mainboard");

        // --- Windows ---------------------------------------------------
        var windows = hardware?.Windows;
        Row(t["Inventur.Feld.Ausgabe"],
            Join(windows?.Edition ?? hardware?.OperatingSystem, windows?.DisplayVersion), strong: true);
        Row(t["Inventur.Feld.Build"],
            Join(windows?.Build, windows?.Architecture, windows?.Language));
        Row(t["Inventur.Feld.Aktiviert"], Yes(windows?.Activated),
            windows?.Activated == false ? DetailTone.Warning : DetailTone.Normal);
        // When Windows details exist but carry no firmware key, the "none" text makes the absence
        // visible. Without Windows details there is no row.
        Row(t["Inventur.Feld.LizenzBios"], windows is null ? null : windows.FirmwareKey ?? t["Inventur.Wert.Keine"]);
        Row(t["Inventur.Feld.Installiert"],
            windows?.Installed is { } installed ? installed.ToLocalTime().ToString("d") : null);
        Close("Windows");

        // --- Prozessor -------------------------------------------------
        if (hardware?.Processor is { } cpu)
        {
            var details = hardware.ProcessorDetails;
            Row(t["Inventur.Feld.Cpu"], InventoryLabels.CleanCpu(cpu), strong: true);
            // An unknown logical count falls back to the core count: 8 cores with no logical value
            // are formatted as 8 and 8.
            Row(t["Inventur.Feld.Kerne"],
                hardware.Cores is { } cores
                    ? t.Format("Inventur.Wert.Kerne", cores, hardware.LogicalProcessors ?? cores) : null);
            Row(t["Inventur.Feld.Takt"],
                hardware.ProcessorMaxMhz is { } mhz
                    ? (mhz / 1000.0).ToString("0.00", System.Globalization.CultureInfo.CurrentCulture) + " GHz" : null);
            Row(t["Inventur.Feld.Sockel"], Join(hardware.ProcessorSocket, details?.Architecture));
            Row(t["Inventur.Feld.Cache"],
                Join(details?.L2CacheKb is { } l2 ? "L2 " + Kb(l2) : null,
                    details?.L3CacheKb is { } l3 ? "L3 " + Kb(l3) : null));
            Row(t["Inventur.Feld.Virtualisierung"], On(details?.Virtualization));
            Row(t["Inventur.Feld.CpuId"], details?.ProcessorId, copy: true);
        }
        // Close sits outside the if, so without a processor it adds no section but still resets
        // the buffer.
        Close("Prozessor");

        // --- Speicher --------------------------------------------------
        var modules = hardware?.MemoryModules ?? [];
        Row(t["Inventur.Feld.Gesamt"], Join(InventoryLabels.Ram(hardware?.MemoryBytes), hardware?.MemoryType), strong: true);
        // Installed modules are counted against the slot total: two modules in four slots give 2
        // and 4. The empty default for modules makes the count 0 when no module list exists.
        Row(t["Inventur.Feld.Steckplaetze"],
            hardware?.MemorySlots is { } slots ? t.Format("Inventur.Wert.Steckplaetze", modules.Count, slots) : null);
        Row(t["Inventur.Feld.Maximal"], InventoryLabels.Ram(hardware?.MemoryMaxBytes));
        foreach (var stick in modules)
        {
            // Each module gives a headline row under its slot label and an unnamed second row with
            // part and serial number.
            Row(InventoryLabels.Slot(stick.Slot),
                Join(InventoryLabels.Ram(stick.Bytes), stick.FormFactor,
                    stick.SpeedMhz is { } mhz ? $"{mhz} MT/s" : null, stick.Manufacturer));
            Row("", Join(stick.PartNumber, stick.SerialNumber is { } s
                ? t.Format("Inventur.Wert.SerieKurz", s) : null));
        }
        Close("Speicher");

        // --- Laufwerke + SMART ----------------------------------------
        foreach (var disk in report.Disks)
        {
            // Any state other than the three known ones maps to the unknown text in normal tone.
            // The tone is reused for the health row and each finding row.
            var (health, healthTone) = disk.Health switch
            {
                DiskState.Ok => (t["Inventur.Smart.Gut"], DetailTone.Good),
                DiskState.Warning => (t["Inventur.Smart.Warnung"], DetailTone.Warning),
                DiskState.Critical => (t["Inventur.Smart.Schlecht"], DetailTone.Bad),
                _ => (t["Inventur.Smart.Unbekannt"], DetailTone.Normal),
            };
            // When media type, bus and removable flag are all blank, Join returns null and the
            // disk name becomes the label.
            Row(Join(disk.MediaType, disk.BusType, disk.Removable ? t["Inventur.Wert.Wechsel"] : null)
                    ?? disk.Name,
                Join(InventoryLabels.Size(disk.SizeBytes), disk.Model,
                    disk.Rpm is { } rpm ? $"{rpm} U/min" : null),
                strong: true);
            Row("", Join(disk.SerialNumber is { } s ? t.Format("Inventur.Wert.SerieKurz", s) : null,
                    disk.Firmware is { } fw ? "FW " + fw : null), copy: true);
            // Reallocated sectors are shown even at zero. The pending, uncorrectable, media-error
            // and CRC counters appear only above zero; the pattern "is > 0" also excludes null.
            Row("", Join(health,
                    disk.WearPercent is { } wear ? t.Format("Inventur.Wert.Abnutzung", wear) : null,
                    disk.ReallocatedSectors is { } rs ? t.Format("Inventur.Wert.Ersetzt", rs) : null,
                    disk.PendingSectors is > 0 ? t.Format("Inventur.Wert.Schwebend", disk.PendingSectors) : null,
                    disk.UncorrectableSectors is > 0 ? t.Format("Inventur.Wert.Unkorrigierbar", disk.UncorrectableSectors) : null,
                    disk.MediaErrors is > 0 ? t.Format("Inventur.Wert.Medienfehler", disk.MediaErrors) : null,
                    disk.CrcErrors is > 0 ? t.Format("Inventur.Wert.Crc", disk.CrcErrors) : null,
                    disk.PowerOnHours is { } hours ? t.Format("Inventur.Wert.Stunden", hours) : null,
                    disk.TemperatureCelsius is { } temp ? $"{temp} °C" : null),
                healthTone);
            // Die SMART-Befunde in ihrer Vokabel.
            foreach (var finding in disk.Findings ?? [])
                Row("", t.Format("Smart.Befund." + finding.Kind, finding.Value), healthTone);

            // Belegung je Datenträger.
            foreach (var volume in disk.Volumes ?? [])
                Row("",
                    Join((volume.Label is null ? volume.Letter : volume.Letter + " " + volume.Label), volume.FileSystem,
                        InventoryLabels.Size(volume.SizeBytes),
                        volume.FreeBytes is { } free ? t.Format("Inventur.Wert.Frei", InventoryLabels.Size(free) ?? "0") : null,
                        volume.BitLocker is true ? "BitLocker" : null));
        }
        // Volumes and findings are added inside the disk loop, so all disks and their volumes
        // share one section.
        Close("Laufwerke");

        // --- Grafik, Bildschirme, Akku, Netzwerk ----------------------
        foreach (var gpu in hardware?.GraphicsAdapters ?? [])
        {
            Row(t["Inventur.Feld.Gpu"], Join(gpu.Name, gpu.Shared is true
                ? t["Inventur.Wert.Geteilt"] : InventoryLabels.Size(gpu.MemoryBytes)), strong: true);
            // The refresh rate is added only to a known resolution, e.g. "1920x1080 @ 60 Hz".
            Row("", Join(gpu.Resolution is { } res ? res +
                (gpu.RefreshHz is { } hz ? $" @ {hz} Hz" : "") : null,
                gpu.Driver is { } drv ? t.Format("Inventur.Wert.Treiber", drv) : null, Date(gpu.DriverDate)));
        }
        Close("Grafik");
        foreach (var monitor in hardware?.Monitors ?? [])
        {
            Row(t["Inventur.Feld.Bildschirm"], Join(monitor.DiagonalInches is { } d
                ? d.ToString("0.#", System.Globalization.CultureInfo.CurrentCulture) + "″" : null,
                monitor.Manufacturer, monitor.Model, monitor.Resolution), strong: true);
            Row("", Join(monitor.SerialNumber is { } s ? t.Format("Inventur.Wert.SerieKurz", s) : null,
                monitor.Year is { } y ? t.Format("Inventur.Wert.Baujahr", y) : null));
        }
        Close("Bildschirme");
        // An unknown health percentage does not count as weak, because "is < 50" fails on null.
        if (hardware?.Battery is { } battery)
        {
            // Ein kranker Akku wiegt — und belegt sein Urteil in Zahlen.
            var weak = battery.HealthPercent is < 50;
            Row(t["Inventur.Feld.Zustand"],
                battery.HealthPercent is { } health
                    ? t.Format("Inventur.Wert.Akku", health, Wh(battery.FullChargeCapacityMwh), Wh(battery.DesignCapacityMwh))
                        + (weak ? " · " + t["Inventur.Wert.AkkuSchwach"] : "")
                    : t["Inventur.Wert.AkkuUnbekannt"],
                weak ? DetailTone.Warning : DetailTone.Normal, strong: true);
            Row(t["Inventur.Feld.Ladezyklen"],
                battery.CycleCount is { } cycles ? cycles.ToString("N0",
                    System.Globalization.CultureInfo.CurrentCulture) : null);
            Row(t["Inventur.Feld.Akku"],
                Join(battery.Manufacturer, battery.Name, battery.Chemistry));
        }
        Close("Akku");
        foreach (var net in hardware?.Network ?? [])
        {
            // The adapter kind serves as the label, with the generic network text as fallback. The
            // MAC address follows in an unnamed copyable row.
            Row(net.Kind ?? t["Inventur.Feld.Netzwerk"], Join(net.Name, net.SpeedMbps is { } speed
                ? Speed(speed) : null));
            Row("", net.Mac, copy: true);
        }
        Close("Netzwerk");

        // Alle übrigen Geräte, nach Art gruppiert.
        foreach (var group in (hardware?.Devices ?? []).GroupBy(d => d.Kind))
            Row(t["Inventur.Geraet." + group.Key],
                string.Join(" · ", group.Select(d => d.Name)));
        Close("Geraete");

        // Auffälligkeiten als Hinweise.
        var problems = report.Problems;
        // The notes section is built only when problems exist; otherwise the buffer is already
        // empty and nothing is added.
        if (problems is { Count: > 0 })
        {
            foreach (var problem in problems) Row("", problem, DetailTone.Warning);
            Close("Hinweise");
        }

        return sections;
    }

    /// <summary>
    /// Joins the non-blank parts with " · ", so ("A", null, " ", "B") gives "A · B". When nothing
    /// is left it returns null rather than an empty string, which lets Row skip the line and lets
    /// "??" fallbacks take over.
    /// </summary>
    internal static string? Join(params string?[] parts) =>
        string.Join(" · ", parts.Where(p => !string.IsNullOrWhiteSpace(p))) is { Length: > 0 } joined ? joined : null;

    /// <summary>
    /// Only an exact yyyy-MM-dd string is reformatted to the local short date. Any other text is
    /// returned unchanged, and null stays null.
    /// </summary>
    private static string? Date(string? iso) =>
        DateTime.TryParseExact(iso, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var d) ? d.ToString("d") : iso;

    /// <summary>
    /// 512 gives "512 KB", 1536 gives "1.5 MB" and 2048 gives "2 MB".
    /// </summary>
    private static string Kb(int kb) => kb < 1024 ? kb + " KB" : (kb / 1024.0).ToString("0.#", System.Globalization.CultureInfo.CurrentCulture) + " MB";
    /// <summary>
    /// 100 gives "100 Mbit/s" and 2500 gives "2.5 Gbit/s".
    /// </summary>
    private static string Speed(long mbps) => mbps < 1000 ? mbps + " Mbit/s" : (mbps / 1000.0).ToString("0.#", System.Globalization.CultureInfo.CurrentCulture) + " Gbit/s";
    /// <summary>
    /// 45600 mWh gives "45.6"; a missing value gives "?", so the battery text can still be
    /// formatted.
    /// </summary>
    private static string Wh(int? mwh) => mwh is { } v ? (v / 1000.0).ToString("0.0", System.Globalization.CultureInfo.CurrentCulture) : "?";
}
