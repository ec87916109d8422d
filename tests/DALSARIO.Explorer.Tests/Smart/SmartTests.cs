/*
 * Tests the SMART code. It parses the vendor attribute block and judges a SmartReport by its
 * rules. It round-trips reports through the JSON file that ElevatedSmart writes and reads. It also
 * decodes the ATA IDENTIFY block. Reports are built by hand from fields or parsed attributes, and
 * their Issues and Assessment come from those values.
 */
using System.Text;
using DALSARIO.Explorer.Core.Smart;

namespace DALSARIO.Explorer.Tests.Smart;

public class SmartTests
{
    /// <summary>The 362-byte vendor block: 2-byte revision, then 30 entries of 12 bytes.</summary>
    private static byte[] VendorBlock(params (int Id, int Current, long Raw)[] attributes)
    {
        // Byte 0 gets a revision value; each entry gets the id at +0, Current at both +3 and +4,
        // and Raw at +5.
        var block = new byte[362];
        block[0] = 0x10;
        for (var i = 0; i < attributes.Length; i++)
        {
            var offset = 2 + 12 * i;
            block[offset] = (byte)attributes[i].Id;
            block[offset + 3] = (byte)attributes[i].Current;
            block[offset + 4] = (byte)attributes[i].Current;
            // Only Raw's six low bytes, little-endian, fit in the entry's raw field.
            BitConverter.GetBytes(attributes[i].Raw).AsSpan(0, 6).CopyTo(block.AsSpan(offset + 5));
        }
        return block;
    }

    [Fact]
    public void ReallocatedSectorsAndTemperatureFromTheAttributeBlock()
    {
        // Three entries are filled, so ParseAttributes has to stop at the first zero id rather
        // than return all 30 slots.
        var attributes = SmartRules.ParseAttributes(VendorBlock((SmartRules.AttributeReallocated, 100, 3), (SmartRules.AttributePowerOnHours, 90, 1234), (SmartRules.AttributeTemperature, 45, 45)));

        // Temperature and power-on hours are taken from the parsed attributes; the remaining
        // fields stay null.
        var report = new SmartReport(0, SmartRules.TemperatureOf(attributes), null,
            SmartRules.CounterOf(attributes, SmartRules.AttributePowerOnHours), null, null, null, null, false, attributes);

        Assert.Equal(3, attributes.Count);
        Assert.Equal(45, report.Temperature);
        Assert.Equal(1234, report.PowerOnHours);
        // Raw 3 reallocated sectors yields the only issue, a Warning, which then sets the overall
        // assessment.
        var issue = Assert.Single(report.Issues);
        Assert.Equal(new SmartIssue(SmartFinding.ReallocatedSectors, 3, SmartAssessment.Warning), issue);
        Assert.Equal(SmartAssessment.Warning, report.Assessment);
    }

    [Fact]
    public void VerdictRulesTakeTheWorstFinding()
    {
        SmartReport Report(int? temperature = null, int? wear = null, bool? predict = null, params SmartAttribute[] attributes) =>
            new(0, temperature, null, null, null, wear, null, null, predict, attributes);

        // With no data at all the verdict is Unknown rather than Good.
        Assert.Equal(SmartAssessment.Unknown, Report().Assessment);
        Assert.Equal(SmartAssessment.Good, Report(temperature: 59).Assessment);
        // 60 is the first temperature that warns; 59 is still Good.
        Assert.Equal(SmartAssessment.Warning, Report(temperature: 60).Assessment);
        Assert.Equal(SmartAssessment.Bad, Report(predict: true).Assessment);
        // Wear 95 gives WearCritical alone, not also WearHigh, so only the highest band is
        // reported.
        Assert.Equal([SmartFinding.WearCritical], Report(wear: 95).Issues.Select(i => i.Finding));
        Assert.Equal([SmartFinding.WearHigh], Report(wear: 80).Issues.Select(i => i.Finding));
        // A current value at the threshold fails; a threshold of 0 means the drive sets none.
        Assert.Equal(SmartAssessment.Bad, Report(attributes: new SmartAttribute(1, 6, 6, 0, 6)).Assessment);
        Assert.Equal(SmartAssessment.Good, Report(attributes: new SmartAttribute(1, 6, 6, 0, 0)).Assessment);
    }

    [Fact]
    public void ReportSurvivesTheJsonTheHelperModeWrites()
    {
        using var temp = new TempFolder();
        var file = Path.Combine(temp.Path, "smart.json");
        // Every nullable field has a value, so the JSON round trip covers all of them.
        var report = new SmartReport(2, 41, 55, 12_000, 300, 12, 1, 2, true,
            [new SmartAttribute(5, 100, 99, 3, 36), new SmartAttribute(194, 41, 30, 0x0037_0000_0029)]);

        ElevatedSmart.WriteResult(file, [report]);
        var back = Assert.Single(ElevatedSmart.ReadResult(file)!);

        // The attributes are compared apart from the rest, because a record's Equals compares list
        // references, not contents.
        Assert.Equal(report with { Attributes = back.Attributes }, back);
        Assert.Equal(report.Attributes, back.Attributes);
        // Issues are derived from the fields, so equal issues show that the values read back drive
        // the same rules.
        Assert.Equal(report.Issues, back.Issues);
    }

    [Fact]
    public void IdentifyBlockGivesModelSerialFirmwareAndSize()
    {
        var block = new byte[512];
        // ATA strings hold two characters per 16-bit word with the first in the high byte, so each
        // pair is written swapped.
        void AtaString(int word, int words, string text)
        {
            var bytes = Encoding.ASCII.GetBytes(text.PadRight(words * 2));
            for (var i = 0; i < bytes.Length; i += 2)
            {
                block[word * 2 + i] = bytes[i + 1];
                block[word * 2 + i + 1] = bytes[i];
            }
        }
        void Word(int word, int value) => BitConverter.GetBytes((ushort)value).CopyTo(block, word * 2);
        // The leading and trailing spaces are padding, which Parse trims.
        AtaString(10, 10, "  S3Z1NB0K123456");
        AtaString(23, 4, "RVT04B6Q");
        AtaString(27, 20, "Samsung SSD 860 EVO 500GB");
        Word(60, 0xFFFF);
        Word(61, 0x0FFF);
        Word(83, 0x0400);
        // Bytes 200-207 are words 100-103, the 48-bit sector count that Parse uses while bit 10 of
        // word 83 is set.
        BitConverter.GetBytes(976_773_168L).CopyTo(block, 200);
        Word(168, 3);
        Word(217, 1);
        Word(222, 0x10FF);

        // Word 217 gives the 1, word 168 gives the 3, and word 222 gives "SATA" in the identity.
        var identity = AtaPassThrough.Parse(block);

        Assert.Equal(new AtaIdentity("Samsung SSD 860 EVO 500GB", "S3Z1NB0K123456", "RVT04B6Q", 976_773_168, 1, 3, "SATA"), identity);
        // Without 48-bit addressing the 28-bit count of words 60-61 is the size.
        Word(83, 0);
        // Word 61 is the high half and word 60 the low half: 0x0FFF and 0xFFFF give 0x0FFF_FFFF
        // sectors.
        Assert.Equal(0x0FFF_FFFF, AtaPassThrough.Parse(block).Sectors);
    }
}
