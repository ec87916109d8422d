/*
 * Checks InventoryStore numbering and how it recovers from an unreadable file, and how
 * InventoryStatus rates disk health. Also checks the JSON round trip of InventoryReport, how
 * InventoryCollector combines a USB disk with its ATA identity, and the PDF layout ImagePdf
 * writes. Disk and Report build fixed sample records that differ only in health and removability.
 */
using System.Text;
using DALSARIO.Explorer.Core.Inventory;
using DALSARIO.Explorer.Core.Smart;
using DALSARIO.Explorer.Core.Storage;

namespace DALSARIO.Explorer.Tests.Inventory;

public class InventoryTests
{
    private static DiskEntry Disk(DiskState health, bool removable = false) => new(
        "Platte 0", "Samsung SSD 860", "S4EW", "SSD", "SATA", 250_059_350_016, health,
        31, 3, 12_000, 0, 0, 0, false, "explorer", Removable: removable);

    private static InventoryReport Report(params DiskEntry[] disks) => new(
        InventoryReport.ExpectedKind, 1, "WS01", new DateTimeOffset(2026, 2, 3, 9, 0, 0, TimeSpan.Zero),
        null, [], disks, SystemUuid: "4C4C4544-0042");

    [Fact]
    public void AddNumbersTheEntryAndNormalisesTheArticle()
    {
        using var temp = new TempFolder();
        var store = new InventoryStore(Path.Combine(temp.Path, "inventuren.json"));

        // The number is expected to carry the year 26, the series letter A and the count 0001. The
        // article loses its dash and is upper-cased, and the operator name is trimmed.
        var record = store.Add(Report(Disk(DiskState.Ok)), "ab23-cd45", " Max ", 'A', new DateTimeOffset(2026, 6, 1, 10, 0, 0, TimeSpan.Zero));

        Assert.Equal(("I26-A0001", "AB23CD45", InventoryStatus.Ok, "Max"), (record.Number, record.Article, record.Status, record.Operator));
        Assert.Equal("I26-A0001", Assert.Single(store.Load()).Number);
    }

    [Fact]
    public void ABrokenStoreFileIsSetAsideAndANewOneBegun()
    {
        using var temp = new TempFolder();
        var path = temp.File("inventuren.json", "[{ kaputt");
        var store = new InventoryStore(path);

        var record = store.Add(Report(), null, null, 'A', new DateTimeOffset(2026, 6, 1, 10, 0, 0, TimeSpan.Zero));

        Assert.Equal("I26-A0001", record.Number);
        // The unreadable content must survive unchanged in exactly one .defekt file, while the new
        // store holds only the new record.
        Assert.Equal("[{ kaputt", File.ReadAllText(Assert.Single(Directory.GetFiles(temp.Path, "*.defekt"))));
        Assert.Single(store.Load());
    }

    [Fact]
    public void ACriticalFixedDiskGivesTheWarningStatusARemovableOneDoesNot()
    {
        Assert.Equal(InventoryStatus.Warning, InventoryStatus.Of(Report(Disk(DiskState.Ok), Disk(DiskState.Critical))));
        // Only the critical disk yields a finding; a disk in Warning state adds none.
        Assert.Equal([InventoryFinding.DiskCritical], InventoryStatus.Findings(Report(Disk(DiskState.Warning), Disk(DiskState.Critical))));
        Assert.Equal(InventoryStatus.Ok, InventoryStatus.Of(Report(Disk(DiskState.Critical, removable: true))));
    }

    [Fact]
    public void TheReportSurvivesItsJson()
    {
        var report = Report(Disk(DiskState.Warning));

        var back = InventoryReport.Parse(report.ToJson());

        Assert.Equal(report.SystemUuid, back.SystemUuid);
        Assert.Equal(report.Disks[0], Assert.Single(back.Disks));
        // Replacing the kind marker in the JSON must make Parse reject it.
        Assert.Throws<System.Text.Json.JsonException>(() => InventoryReport.Parse(report.ToJson().Replace(InventoryReport.ExpectedKind, "fremd")));
    }

    [Fact]
    public void AUsbDiskWithRotationRateOneIsARemovableSsd()
    {
        var disk = new DiskInfo(3, "JMicron Generic", "USB", MediaKind.Unknown, PartitionStyle.Gpt, 500_107_862_016,
            false, false, false, DiskHealth.Healthy, [], 512, "152D");

        // An ATA rotation rate of 1 marks a non-rotating drive, so the media type is SSD with no
        // rpm. Model and serial come from the ATA identity rather than the USB bridge name.
        var entry = InventoryCollector.Disk(disk, new AtaIdentity("Samsung SSD 870", "S6PT", "SVT02B6Q", null, 1), null);

        Assert.True(entry.Removable);
        Assert.Equal("SSD", entry.MediaType);
        Assert.Null(entry.Rpm);
        Assert.Equal(("Samsung SSD 870", "S6PT"), (entry.Model, entry.SerialNumber));
    }

    [Fact]
    public void SinglePageIsAOnePageA4PdfWhoseStartxrefPointsAtItsXref()
    {
        var jpeg = new byte[] { 0xFF, 0xD8, 0xFF, 0xD9 };

        var pdf = ImagePdf.SinglePage(jpeg, 10, 14, 595.276, 841.89, "Inventur I26-A0001");
        // Latin-1 maps each byte to one char, so string positions equal byte offsets in the PDF.
        var text = Encoding.Latin1.GetString(pdf);

        Assert.StartsWith("%PDF-1.4", text);
        Assert.Contains("/Count 1", text);
        // 595.276 × 841.89 points is A4, written rounded to two decimals.
        Assert.Contains("/MediaBox [0 0 595.28 841.89]", text);
        // Skips the 10 characters of "startxref\n" and reads the offset on the next line. The xref
        // table must begin exactly there and list 7 objects from 0.
        var startxref = int.Parse(text[(text.LastIndexOf("startxref\n", StringComparison.Ordinal) + 10)..].Split('\n')[0]);
        Assert.StartsWith("xref\n0 7\n", text[startxref..]);
        Assert.EndsWith("%%EOF\n", text);
    }
}
