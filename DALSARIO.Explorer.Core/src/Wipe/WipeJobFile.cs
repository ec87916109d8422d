using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DALSARIO.Explorer.Core.Wipe;

/// <summary>Everything one job report needs: the order together with the entries filled in under it.</summary>
public sealed record WipeJobContent(
    DateTimeOffset Exported,
    string Computer,
    string Tool,
    WipeCustomer? Customer,
    WipeJob Job,
    List<WipeRecord> Records);

public sealed record WipeJobPackage(WipeJobContent Content, bool ChecksumOk);

/// <summary>The one-off file a worker hands to the office: per job one file, never mixed with others.</summary>
public static class WipeJobFile
{
    public const string Extension = ".mesauftrag";
    public const string FormatName = "DALSARIO.Explorer.Loeschauftrag";
    public const int Version = 1;

    public static void Write(string path, WipeJobContent content)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(content, WipeJobStore.Json);
        using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
        using var writer = new Utf8JsonWriter(stream, new() { Indented = true });
        writer.WriteStartObject();
        writer.WriteString("format", FormatName);
        writer.WriteNumber("version", Version);
        writer.WriteString("sha256", Checksum(payload));
        writer.WritePropertyName("content");
        // The payload is written byte for byte, so the stored content matches the bytes that were
        // hashed.
        writer.WriteRawValue(payload, skipInputValidation: true);
        writer.WriteEndObject();
    }

    /// <exception cref="InvalidDataException">Not an order file, or the payload is damaged.</exception>
    public static WipeJobPackage Read(string path)
    {
        var bytes = File.ReadAllBytes(path);
        try
        {
            using var document = JsonDocument.Parse(bytes);
            var root = document.RootElement;
            if (!root.TryGetProperty("format", out var format) || format.GetString() != FormatName || !root.TryGetProperty("content", out var content))
                throw new InvalidDataException("Keine Auftragsdatei von DALSARIO.Explorer.");
            // A file without a version is read as current. Only newer versions are refused.
            if (root.TryGetProperty("version", out var version) && version.GetInt32() > Version)
                throw new InvalidDataException("Die Auftragsdatei stammt aus einer neueren Version von DALSARIO.Explorer.");

            // GetRawText gives the content bytes exactly as stored, the same bytes Write hashed.
            // Any edit inside content, even whitespace, makes ChecksumOk false.
            var payload = Encoding.UTF8.GetBytes(content.GetRawText());
            // A missing or wrong checksum does not reject the file. The caller decides via
            // ChecksumOk.
            var checksumOk = root.TryGetProperty("sha256", out var sha) && string.Equals(sha.GetString(), Checksum(payload), StringComparison.OrdinalIgnoreCase);
            var parsed = content.Deserialize<WipeJobContent>(WipeJobStore.Json) ?? throw new InvalidDataException("Auftragsdatei ist leer.");
            // A file without records yields an empty list.
            return new(parsed with { Records = parsed.Records ?? [] }, checksumOk);
        }
        catch (JsonException e)
        {
            throw new InvalidDataException("Auftragsdatei ist beschädigt: " + e.Message, e);
        }
    }

    /// <summary>All entries of one job as its report content, oldest first like the field log.</summary>
    public static WipeJobContent Collect(WipeJobData data, WipeJob job, IEnumerable<WipeRecord> records, string tool) =>
        new(DateTimeOffset.Now, Environment.MachineName, tool, data.Customer(job.CustomerId),
            job, records.Where(r => r.JobId == job.Id).OrderBy(r => r.Started).ToList());

    /// <summary>
    /// Imports an order file: the customer is matched by id, then by name, and the job by id, so data the office
    /// already has is used instead of adding a duplicate. The entries are merged into the log.
    /// </summary>
    /// <param name="jobs">Job data of this installation; the file is merged into it.</param>
    /// <param name="records">Log receiving the mapped entries.</param>
    /// <param name="letter">Drive letter of the wiping computer's tool.</param>
    public static WipeJobImportResult Import(WipeJobContent content, WipeJobStore jobs, WipeStore records, char letter)
    {
        var customerAdded = false;
        var jobAdded = false;
        var job = content.Job;
        jobs.Change(data =>
        {
            var customerId = job.CustomerId;
            // If the customer id is known here, the job keeps its CustomerId. If the id is unknown
            // but the name matches, the job is moved to the existing customer instead of adding a
            // duplicate.
            if (content.Customer is { } customer && data.Customer(customer.Id) is null)
            {
                if (data.CustomerByName(customer.Name) is { } existing)
                {
                    customerId = existing.Id;
                }
                else
                {
                    data.Customers.Add(customer);
                    customerAdded = true;
                }
            }

            // A job already here stays as it is. The file's copy is not applied, and the entries
            // take the stored job's number.
            if (data.Job(job.Id) is { } existingJob)
            {
                job = existingJob;
            }
            else
            {
                job = job with { CustomerId = customerId };
                data.Jobs.Add(job);
                jobAdded = true;
            }
        });

        // The receiving log keeps the job as its label: ids belong to one installation's data file only.
        var customerName = content.Customer?.Name ?? "";
        // Runs after the job file is saved and outside its lock. Entries point to this
        // installation's job id, and the customer name comes from the file.
        var merged = records.Merge(content.Records.Select(r => r with { JobId = job.Id, Customer = customerName, Reference = job.Number }), letter);
        return new(job, jobAdded, customerAdded, merged.Added.Count, merged.Skipped, merged.DuplicateNumbers);
    }

    /// <summary>
    /// Lowercase hex. Read compares ignoring case.
    /// </summary>
    private static string Checksum(byte[] content) => Convert.ToHexStringLower(SHA256.HashData(content));
}

public sealed record WipeJobImportResult(WipeJob Job, bool JobAdded, bool CustomerAdded, int RecordsAdded, int RecordsSkipped, IReadOnlyList<string> DuplicateNumbers);
