using System.Text.Json;
using System.Text.Json.Serialization;

namespace DALSARIO.Explorer.Core.Wipe;

/// <summary>The shared "auftraege.json" in the device data directory.</summary>
public sealed class WipeJobStore(string path)
{
    internal static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>The path an installation uses for the job file by default.</summary>
    public static string DefaultPath { get; } = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DALSARIO", "Explorer", "auftraege.json");

    public string Path { get; } = path;

    public WipeJobData Load()
    {
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                // Read-only sharing keeps the file from being read while another installation's
                // Change rewrites it; that IOException is retried as in Change.
                using var stream = new FileStream(Path, FileMode.Open, FileAccess.Read, FileShare.Read);
                // An empty file holds no data yet, as in Change.
                var data = stream.Length == 0 ? null : JsonSerializer.Deserialize<WipeJobData>(stream, Json);
                return new(data?.Customers ?? [], data?.Jobs ?? []);
            }
            catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException)
            {
                return new([], []);
            }
            catch (IOException) when (attempt < 20)
            {
                Thread.Sleep(100); // being written: let the other process finish
            }
        }
    }

    /// <summary>Change under an exclusive lock: other installations may save jobs at the same time.</summary>
    public WipeJobData Change(Action<WipeJobData> change)
    {
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
        // A busy file raises IOException. It is retried 20 times at 100 ms, about two seconds, and
        // the 21st failure is thrown.
        for (var attempt = 0; ; attempt++)
        {
            var writing = false;
            try
            {
                // Sharing only Read keeps other writers out for the whole read-change-write.
                using var stream = new FileStream(Path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
                // A freshly created file is empty and cannot be parsed.
                var current = stream.Length == 0 ? null : JsonSerializer.Deserialize<WipeJobData>(stream, Json);
                var data = new WipeJobData(current?.Customers ?? [], current?.Jobs ?? []);
                change(data);
                // Grow first so a full disk fails before old content is overwritten; trim afterwards
                // so shorter JSON leaves no old tail. If change throws, the file stays as it was.
                var bytes = JsonSerializer.SerializeToUtf8Bytes(data, Json);
                if (bytes.Length > stream.Length) stream.SetLength(bytes.Length);
                writing = true;
                stream.Position = 0;
                stream.Write(bytes);
                stream.SetLength(bytes.Length);
                return data;
            }
            catch (IOException) when (attempt < 20 && !writing)
            {
                Thread.Sleep(100); // data directory lock busy: let the other process finish
            }
        }
    }

    /// <summary>Adds the customer, matched by name: writing the same customer again overwrites its data.</summary>
    public static Guid Upsert(WipeJobData data, string name, string address, string contact)
    {
        if (data.CustomerByName(name) is { } customer)
        {
            var index = data.Customers.IndexOf(customer);
            data.Customers[index] = customer with { Name = name.Trim(), Address = address.Trim(), Contact = contact.Trim() };
            return customer.Id;
        }

        customer = new(Guid.NewGuid(), name.Trim(), address.Trim(), contact.Trim());
        data.Customers.Add(customer);
        return customer.Id;
    }
}
