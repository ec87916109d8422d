using System.Text.Json;
using System.Text.Json.Serialization;

namespace DALSARIO.Explorer.Core.Remote;

/// <summary>The saved connections, as a JSON file in the user profile.</summary>
public sealed class ConnectionStore(string path)
{
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter() },
        WriteIndented = true,
    };

    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DALSARIO", "Explorer", "verbindungen.json");

    public IReadOnlyList<RemoteConnection> Load()
    {
        try
        {
            return File.Exists(path)
                ? JsonSerializer.Deserialize<List<RemoteConnection>>(File.ReadAllText(path), Options) ?? []
                : [];
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException) { return []; }
    }

    /// <summary>Adds the connection, or replaces the one with the same id in its place.</summary>
    public IReadOnlyList<RemoteConnection> Save(RemoteConnection connection)
    {
        var list = Load().ToList();
        var at = list.FindIndex(c => c.Id == connection.Id);
        if (at >= 0) list[at] = connection;
        else list.Add(connection);
        return Write(list);
    }

    public IReadOnlyList<RemoteConnection> Remove(string id) =>
        Write(Load().Where(c => c.Id != id).ToList());

    private IReadOnlyList<RemoteConnection> Write(List<RemoteConnection> list)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // Writing a temporary file and moving it keeps a partial write from replacing the list.
        var writing = path + ".tmp";
        File.WriteAllText(writing, JsonSerializer.Serialize(list, Options));
        File.Move(writing, path, overwrite: true);
        return list;
    }
}
