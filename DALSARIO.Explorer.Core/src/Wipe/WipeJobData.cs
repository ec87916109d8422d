using System.Globalization;

namespace DALSARIO.Explorer.Core.Wipe;

/// <summary>What lives in auftraege.json: customers and the jobs ordered by them.</summary>
public sealed record WipeJobData(List<WipeCustomer> Customers, List<WipeJob> Jobs)
{
    public WipeCustomer? Customer(Guid id) => Customers.FirstOrDefault(c => c.Id == id);

    /// <summary>Name matching is used by both the UI (Auftraggeber field) and the import,
    /// so both treat "Muster Bau GmbH" and " muster bau gmbh" as the same customer.</summary>
    public WipeCustomer? CustomerByName(string name) => Customers.FirstOrDefault(c => string.Equals(c.Name.Trim(), name.Trim(), StringComparison.CurrentCultureIgnoreCase));

    public WipeJob? Job(Guid id) => Jobs.FirstOrDefault(j => j.Id == id);

    public string CustomerName(WipeJob job) => Customer(job.CustomerId)?.Name ?? "";

    /// <summary>Next free number for the year, "A27-0016": A + year + running number.</summary>
    public string NextJobNumber(DateTimeOffset now)
    {
        // Example: in 2027 the prefix is "A27-", so the numbers of that year are A27-0001 upward.
        var prefix = string.Create(CultureInfo.InvariantCulture, $"A{now.Year % 100:00}-");
        // Prefix matching ignores case. A suffix that is not plain digits or overflows int counts
        // as 0, so a stray number never breaks the numbering.
        var last = Jobs.Select(j => j.Number).Where(n => n.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            .Select(n => int.TryParse(n[prefix.Length..], NumberStyles.None, CultureInfo.InvariantCulture, out var i) ? i : 0)
            .DefaultIfEmpty().Max();

        // With no job in the year the maximum is 0, so the year starts at A27-0001. After A27-9999
        // comes A27-10000.
        return prefix + (last + 1).ToString("0000", CultureInfo.InvariantCulture);
    }
}
