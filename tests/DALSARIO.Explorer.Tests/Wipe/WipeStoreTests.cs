/*
 * Checks that WipeStore.Add saves records and numbers them per workstation letter and year,
 * continuing an existing series.
 */
using DALSARIO.Explorer.Core.Wipe;

namespace DALSARIO.Explorer.Tests.Wipe;

public class WipeStoreTests
{
    [Fact]
    public void AddNumbersTheRecordsPerWorkstationAndYear()
    {
        using var temp = new TempFolder();
        var store = new WipeStore(Path.Combine(temp.Path, "loeschungen.json"));
        var day = new DateTimeOffset(2026, 5, 4, 10, 0, 0, TimeSpan.Zero);

        // Records are passed newest first, yet they are expected to be numbered in start order, so
        // the earlier one gets 0001.
        var added = store.Add([WipeTestData.Record(day.AddHours(1)), WipeTestData.Record(day)], 'B');

        Assert.Equal(["L26-B0001", "L26-B0002"], added.Select(r => r.Number));
        Assert.Equal(day, added[0].Started);
        Assert.Equal(["L26-B0001", "L26-B0002"], store.Load().Select(r => r.Number));
    }

    [Fact]
    public void AFurtherAddContinuesTheSeriesAndAnotherLetterStartsItsOwn()
    {
        using var temp = new TempFolder();
        var store = new WipeStore(Path.Combine(temp.Path, "loeschungen.json"));
        var day = new DateTimeOffset(2026, 5, 4, 10, 0, 0, TimeSpan.Zero);
        store.Add([WipeTestData.Record(day)], 'A');

        Assert.Equal("L26-A0002", store.Add([WipeTestData.Record(day)], 'A')[0].Number);
        // Another letter starts its own series at 0001, while A continues at 0002.
        Assert.Equal("L26-C0001", store.Add([WipeTestData.Record(day)], 'C')[0].Number);
    }
}
