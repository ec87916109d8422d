/*
 * Files that share one hash and length. WastedBytes counts all copies but one, so three 100-byte
 * copies waste 200 bytes.
 */
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace DALSARIO.Explorer.Core.Duplicates;

public sealed record DuplicateFile(string Path, DateTimeOffset ModifiedAt);

public sealed record DuplicateGroup(string Hash, long Length, IReadOnlyList<DuplicateFile> Files)
{
    [JsonIgnore] // Rechnet sich aus Länge und Anzahl aus.
    public long WastedBytes => Length * (Files.Count-1);
}
