/*
 * Carries a storage task to a called program and its result back as text. Encode serializes the
 * task to camel-case JSON, with enums as camel-case strings, then to URL-safe Base64 without
 * padding. Decode reverses each step and turns unreadable JSON or an unaccepted kind into a
 * FormatException. Results travel as plain JSON through EncodeResult and DecodeResult, which share
 * the same options.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DALSARIO.Explorer.Core.Storage;

/// <summary>Was der Dienst tun soll. Wird einem aufgerufenen Programm als URL-sicheres Base64 mitgegeben.</summary>
public sealed record StorageTask(
    StorageTaskKind Kind,
    int DiskNumber,
    int? PartitionNumber = null,
    long? Offset = null,
    long? Size = null,
    char? DriveLetter = null,
    string? FileSystem = null,
    string? Label = null,
    bool QuickFormat = true);

/// <summary>Ergebnis eines Auftrags: scheitert eine Schreibaktion, steht hier, warum.</summary>
public sealed record StorageTaskResult(bool Succeeded, StorageError Error = StorageError.Unknown, uint WindowsCode = 0, string? Detail = null)
{
    public static StorageTaskResult Ok { get; } = new(true);
    public static StorageTaskResult Fail(StorageError error, uint code = 0, string? detail = null) => new(false, error, code, detail);
}

public static class StorageTaskCodec
{
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    public static string Encode(StorageTask task)
    {
        var json = JsonSerializer.Serialize(task, Options);
        var b64 = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(json));
        return b64.TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    public static StorageTask Decode(string argument)
    {
        try
        {
            var b64 = argument.Replace('-', '+').Replace('_', '/');
            // Restores the padding to a multiple of four: a 10-character string gets two '='
            // characters, and a length already divisible by four gets none.
            b64 = b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '=');
            // Invalid Base64 makes Convert throw FormatException itself, so it passes the
            // JsonException catch unchanged.
            var json = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(b64));
            var task = JsonSerializer.Deserialize<StorageTask>(json, Options);
            // Rejects a JSON null, numeric kinds outside the enum, and Unknown.
            return task is null || !Enum.IsDefined(task.Kind) || task.Kind == StorageTaskKind.Unknown
                ? throw new FormatException("Unbekannter Auftrag.")
                : task;
        }
        catch (JsonException ex)
        {
            throw new FormatException("Auftrag nicht lesbar.", ex);
        }
    }

    public static string EncodeResult(StorageTaskResult result) => JsonSerializer.Serialize(result, Options);

    /// <summary>
    /// A JSON null becomes a failed result with an Unknown error instead of null.
    /// </summary>
    public static StorageTaskResult DecodeResult(string json) =>
        JsonSerializer.Deserialize<StorageTaskResult>(json, Options) ?? StorageTaskResult.Fail(StorageError.Unknown);
}
