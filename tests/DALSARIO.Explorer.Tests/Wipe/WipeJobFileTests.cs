/*
 * Round-trips job files through WipeJobFile. Collect gathers a job with its customer and the
 * records that belong to it, Write and Read store them with a checksum, and Import merges the
 * content into a WipeJobStore and a WipeStore, numbering new records with a workstation letter.
 * WipeJobData.NextJobNumber is tested on its own.
 */
using DALSARIO.Explorer.Core.Wipe;

namespace DALSARIO.Explorer.Tests.Wipe;

public class WipeJobFileTests
{
    /// <summary>
    /// Two records carry the job's id and the third does not, so Collect is expected to take only
    /// S1 and S2.
    /// </summary>
    private static (WipeJobContent Content, WipeJob Job) Content()
    {
        var customer = new WipeCustomer(Guid.NewGuid(), "Muster Bau GmbH", "Beispielgasse 1", "Frau Muster");
        var job = new WipeJob(Guid.NewGuid(), "A26-0007", customer.Id, "Altgeräte Büro", "Max", DateTimeOffset.Now, WipeJobStatus.Open);
        var day = new DateTimeOffset(2026, 3, 2, 9, 0, 0, TimeSpan.Zero);
        var records = new List<WipeRecord>
        {
            WipeTestData.Record(day, serial: "S1") with { JobId = job.Id },
            WipeTestData.Record(day.AddHours(1), serial: "S2") with { JobId = job.Id },
            WipeTestData.Record(day.AddHours(2), serial: "S3"),
        };
        var data = new WipeJobData([customer], [job]);
        return (WipeJobFile.Collect(data, job, records, "DALSARIO.Explorer"), job);
    }

    [Fact]
    public void AWrittenFileReadsBackWithAValidChecksum()
    {
        using var temp = new TempFolder();
        var path = Path.Combine(temp.Path, "auftrag" + WipeJobFile.Extension);
        var (content, job) = Content();

        WipeJobFile.Write(path, content);
        var package = WipeJobFile.Read(path);

        Assert.True(package.ChecksumOk);
        Assert.Equal(job, package.Content.Job);
        Assert.Equal(["S1", "S2"], package.Content.Records.Select(r => r.Disk.SerialNumber));
    }

    [Fact]
    public void AnEditedFileFailsItsChecksum()
    {
        using var temp = new TempFolder();
        var path = Path.Combine(temp.Path, "auftrag" + WipeJobFile.Extension);
        WipeJobFile.Write(path, Content().Content);

        // Changing one serial in the stored text without updating the checksum must make Read
        // report a mismatch, and Read still returns a package rather than throwing.
        File.WriteAllText(path, File.ReadAllText(path).Replace("\"S2\"", "\"S9\""));

        Assert.False(WipeJobFile.Read(path).ChecksumOk);
    }

    [Fact]
    public void ImportIntoEmptyStoresAddsTheJobCustomerAndRecords()
    {
        using var temp = new TempFolder();
        var jobs = new WipeJobStore(Path.Combine(temp.Path, "auftraege.json"));
        var records = new WipeStore(Path.Combine(temp.Path, "loeschungen.json"));
        var (content, job) = Content();

        // 'B' is the workstation letter that appears in the record numbers.
        var result = WipeJobFile.Import(content, jobs, records, 'B');

        Assert.True(result.JobAdded);
        Assert.True(result.CustomerAdded);
        Assert.Equal(2, result.RecordsAdded);
        var data = jobs.Load();
        Assert.Equal(job.Id, Assert.Single(data.Jobs).Id);
        Assert.Equal("Muster Bau GmbH", data.CustomerName(data.Jobs[0]));
        // Imported records take the job's customer name and job number as Customer and Reference,
        // replacing the test data's own customer.
        Assert.All(records.Load(), r => Assert.Equal(("Muster Bau GmbH", "A26-0007", job.Id), (r.Customer, r.Reference, r.JobId!.Value)));
        Assert.Equal(["L26-B0001", "L26-B0002"], records.Load().Select(r => r.Number));
    }

    [Fact]
    public void ImportingTheSameFileAgainAddsNothing()
    {
        using var temp = new TempFolder();
        var jobs = new WipeJobStore(Path.Combine(temp.Path, "auftraege.json"));
        var records = new WipeStore(Path.Combine(temp.Path, "loeschungen.json"));
        var content = Content().Content;
        WipeJobFile.Import(content, jobs, records, 'B');

        // A second import of the same content adds no job, customer or record and counts both
        // records as skipped.
        var again = WipeJobFile.Import(content, jobs, records, 'B');

        Assert.Equal((false, false, 0, 2), (again.JobAdded, again.CustomerAdded, again.RecordsAdded, again.RecordsSkipped));
        Assert.Single(jobs.Load().Jobs);
        Assert.Equal(2, records.Load().Count);
    }

    [Fact]
    public void NextJobNumberStartsTheYearAtOneAndCountsOn()
    {
        var data = new WipeJobData([], []);
        var now = new DateTimeOffset(2026, 1, 15, 8, 0, 0, TimeSpan.Zero);
        Assert.Equal("A26-0001", data.NextJobNumber(now));

        // The next number is one past the highest among the current year's jobs, so 0041 becomes
        // 0042. A job from the previous year with a higher count is ignored.
        data.Jobs.Add(new WipeJob(Guid.NewGuid(), "A26-0041", Guid.NewGuid(), "", "", now, WipeJobStatus.Closed));
        data.Jobs.Add(new WipeJob(Guid.NewGuid(), "A25-0099", Guid.NewGuid(), "", "", now, WipeJobStatus.Closed));
        Assert.Equal("A26-0042", data.NextJobNumber(now));
    }
}
