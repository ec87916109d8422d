using Dalsario.Design;
using DALSARIO.Explorer.Core.Wipe;
using DALSARIO.Explorer.Wipe;

namespace DALSARIO.Explorer.Tests.Wipe;

[Collection("Language")]
public class WipeReportTests
{
    /// <summary>A captured erasure: the protocol of a wipe run prints its duration through
    /// CloneWindow.Duration, a static of a WPF window that can't load here.</summary>
    [Fact]
    public void TheProtocolOfOneRecordNamesItsNumberAndResultAndFillsEveryPlaceholder()
    {
        DalsarioTexts.Instance.SetLanguage("de");
        var day = new DateTimeOffset(2026, 3, 2, 12, 0, 0, TimeSpan.Zero);
        var record = WipeTestData.Record(day) with
        {
            Number = "L26-B0007",
            Capture = new WipeCapture(day, 0.1, 7630, 0, WipeCheckVerdict.Zeros),
        };

        var html = WipeReport.Protocol([record]);

        Assert.Contains("L26-B0007", html);
        Assert.Contains(System.Net.WebUtility.HtmlEncode(DalsarioTexts.Instance["Loeschen.Ergebnis.Erased"]), html);
        Assert.DoesNotContain("{{", html);
    }
}
