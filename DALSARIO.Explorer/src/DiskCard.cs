using System.Globalization;
using DALSARIO.Explorer.Core.FileSystem;
using DALSARIO.Explorer.Core.Smart;
using DALSARIO.Explorer.Core.Storage;
using Dalsario.Design;
using WpfApp = System.Windows.Application;

namespace DALSARIO.Explorer;

/// <summary>Ein physischer Datenträger mit SMART-Gesundheit. Die Oberfläche bindet nur an
/// festen Texten; alles Datenträger-Abgeleitete ist hier schon vorgekaut.</summary>
public sealed record DiskCard(DiskInfo Disk, SmartReport? Smart = null)
{
    /// <summary>Das Stammverzeichnis des Windows-Laufwerks.</summary>
    public static string? WindowsRoot { get; } =
        Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows));

    public bool HasSmart => Smart is not null;

    /// <summary>Wertung der Platte (Informieren bis Fehler), für Farbe und Symbol.</summary>
    public SmartAssessment SmartAssessment => Smart?.Assessment ?? SmartAssessment.Unknown;

    /// <summary>
    /// Without a SMART report this falls back to Unknown, which has its own key like every
    /// assessment value.
    /// </summary>
    public string SmartText => DalsarioTexts.Instance["Smart.Bewertung." + SmartAssessment];

    /// <summary>Symbol vor der Wertung.</summary>
    public string SmartSymbol => (string)WpfApp.Current.FindResource(SmartAssessment switch
    {
        SmartAssessment.Good => "Dalsario.Symbol.Erfolg",
        SmartAssessment.Warning => "Dalsario.Symbol.Warnung",
        SmartAssessment.Bad => "Dalsario.Symbol.Fehler",
        _ => "Dalsario.Symbol.Hinweis",
    });

    /// <summary>Eine Zeile mit den wichtigsten Zahlen: Temperatur, Betriebsstunden, Nutzung.</summary>
    public string SmartSummary
    {
        get
        {
            // With no report the summary line is empty, while a report with no readings gets an
            // explicit notice.
            if (Smart is null)
            {
                return "";
            }
            if (Smart.IsEmpty)
            {
                return DalsarioTexts.Instance["Smart.Leer"];
            }
            var t = DalsarioTexts.Instance;
            var teile = new List<string>();
            if (Smart.Temperature is { } temperatur)
            {
                // The maximum is shown only when it is above the current temperature. An equal or
                // lower maximum adds nothing.
                teile.Add(Smart.TemperatureMax is { } max && max > temperatur
                    ? t.Format("Smart.TemperaturMax", temperatur, max)
                    : t.Format("Smart.Temperatur", temperatur));
            }
            if (Smart.PowerOnHours is { } stunden)
            {
                // Hours are also given as years of 365.25 days, so 8766 hours shows as 1.0 year.
                teile.Add(t.Format("Smart.Stunden", stunden, stunden / 24.0 / 365.25));
            }
            if (Smart.StartStopCycles is { } zyklen)
            {
                teile.Add(t.Format("Smart.Einschaltungen", zyklen));
            }
            if (Smart.WearPercent is { } verschleiss)
            {
                teile.Add(t.Format("Smart.Verschleiss", verschleiss));
            }
            // Only readings that are present are joined, so the result can be empty even for a
            // report that is not empty.
            return string.Join(" · ", teile);
        }
    }

    /// <summary>Die Auffälligkeiten als ausgeschriebene Sätze.</summary>
    public IReadOnlyList<string> SmartIssues =>
        Smart?.Issues.Select(i => DalsarioTexts.Instance.Format("Smart.Befund." + i.Finding, i.Value)).ToList() ?? [];

    /// <summary>Alle berichteten SMART-Merkmale, zeilenweise.</summary>
    public IReadOnlyList<SmartAttributeRow> SmartAttributes =>
        Smart?.Attributes.Select(a => new SmartAttributeRow(a)).ToList() ?? [];

    /// <summary>
    /// This is false both when there is no report and when the report lists no attributes.
    /// </summary>
    public bool HasSmartAttributes => Smart?.Attributes is { Count: > 0 };
    public string Title => DalsarioTexts.Instance.Format("Datentraeger.Titel", Disk.Number, Disk.FriendlyName);
    public string SizeText => ByteSize.Format(Disk.Size, CultureInfo.CurrentCulture);

    /// <summary>Bus, Medium, Partitionsart — leere werden übergangen.</summary>
    public IReadOnlyList<string> Tags { get; } = new[] { Disk.BusType, Disk.Media == MediaKind.Hdd ? "HDD" : Disk.Media == MediaKind.Ssd ? "SSD" : "", Disk.Style == PartitionStyle.Gpt ? "GPT" : Disk.Style == PartitionStyle.Mbr ? "MBR" : Disk.Style == PartitionStyle.Raw ? "RAW" : "" }
        .Where(t => t.Length > 0).ToList();

    /// <summary>Kennzeichnung als System- oder Offline-Platte (nur wenn zutreffend).</summary>
    public string RoleText => Disk.IsSystem || Disk.IsBoot
        ? " · " + DalsarioTexts.Instance["Datentraeger.System"]
        : Disk.IsOffline ? " · " + DalsarioTexts.Instance["Datentraeger.Offline"] : "";

    public DiskHealth Health => Disk.Health;
    /// <summary>
    /// The key is built from the enum name, so every DiskHealth value needs a matching Zustand
    /// entry.
    /// </summary>
    public string HealthText => DalsarioTexts.Instance["Zustand." + Disk.Health];

    /// <summary>Symbol neben dem Gesundheitsvermerk.</summary>
    public string HealthSymbol => (string)WpfApp.Current.FindResource(Disk.Health switch
    {
        DiskHealth.Healthy => "Dalsario.Symbol.Erfolg",
        DiskHealth.Warning => "Dalsario.Symbol.Warnung",
        DiskHealth.Unhealthy => "Dalsario.Symbol.Fehler",
        _ => "Dalsario.Symbol.Hinweis",
    });

    public bool CanInitialize => PartitionRules.CanInitialize(Disk);

    /// <summary>Partitionen und freie Bereiche in Reihenfolge — die Aufteilung der Platte.</summary>
    public IReadOnlyList<PartitionRow> Partitions => rows;
    /// <summary>
    /// This is built once when the record is constructed. A with-copy that replaces Disk keeps
    /// these rows.
    /// </summary>
    private readonly IReadOnlyList<PartitionRow> rows = BuildRows(Disk);

    private static List<PartitionRow> BuildRows(DiskInfo disk)
    {
        // Partitions and free regions are merged and sorted by offset, so the rows follow the disk
        // from start to end. At equal offsets, partitions stay first.
        var rows = disk.Partitions.Select(p => new PartitionRow(disk, p, null)).ToList();
        rows.AddRange(DiskLayout.FreeRegions(disk).Select(r => new PartitionRow(disk, null, r)));
        return [.. rows.OrderBy(r => r.Offset)];
    }
}
