namespace DALSARIO.Explorer.Core.Remote;

/// <summary>One Host entry of an OpenSSH client config.</summary>
public sealed record SshConfigHost(string Alias, string HostName, int Port, string? User, string? IdentityFile);

/// <summary>
/// ~/.ssh/config, read the way OpenSSH reads it: the FIRST value of a keyword wins, values under a
/// Host pattern list holding * apply to every host, Host patterns with *, ? or ! yield no entry of
/// their own, and Match blocks are skipped, not half-honoured.
/// </summary>
public static class SshConfig
{
    public static string DefaultPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                                                     ".ssh", "config");

    public static IReadOnlyList<SshConfigHost> Parse(string text, string homeDirectory)
    {
        // Defaults apply to every Host block, wherever the Host * block sits in the file.
        var defaults = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Blocks stay in file order. A null current means lines before the first Host, or inside
        // Match, belong to no block.
        var blocks = new List<(List<string> Aliases, Dictionary<string, string> Values)>();
        (List<string> Aliases, Dictionary<string, string> Values)? current = null;

        static (string Key, string Value) Split(string line)
        {
            // "Key value", "Key=value", also with no/space around '='.
            var cut = line.IndexOfAny([' ', '\t', '=']);
            if (cut < 0) return (line, "");
            var key = line[..cut];
            // "Port = 22" cuts at the space, leaving "= 22", which trims to "22".
            var value = line[(cut + 1)..].Trim().TrimStart('=').Trim();
            return (key, value);
        }

        // Trim below also drops the '\r' of CRLF lines.
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            var (key, value) = Split(line);
            if (key.Equals("Host", StringComparison.OrdinalIgnoreCase))
            {
                current = (value.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList(),
                           new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));
                blocks.Add(current.Value);
            }
            else if (key.Equals("Match", StringComparison.OrdinalIgnoreCase))
                current = null; // Match blocks are not half-honoured
            else if (current is not null)
                current.Value.Values.TryAdd(key, value);
        }

        // Blocks whose list holds "*" feed defaults in file order, and the first value wins.
        foreach (var (key, value) in (from block in blocks
                                      where block.Aliases.Contains("*")
                                      from pair in block.Values
                                      select pair))
            _ = defaults.TryAdd(key, value);

        string? Get((List<string> Aliases, Dictionary<string, string> Values) block, string name)
            => block.Values.TryGetValue(name, out var value) ? value : defaults.GetValueOrDefault(name);

        var result = new List<SshConfigHost>();
        foreach (var block in blocks)
        {
            // A Host line holding only patterns adds no entry, though its values may still feed
            // defaults.
            var named = block.Aliases.Where(p => !p.Contains('*') && !p.Contains('?') && !p.StartsWith('!')).ToList();

            foreach (var alias in named)
            {
                // Signs and spaces are rejected; garbage is just the default port.
                var port = int.TryParse(Get(block, "Port"), System.Globalization.NumberStyles.None,
                                        System.Globalization.CultureInfo.InvariantCulture, out var parsedPort)
                    ? parsedPort : 22;
                var identity = Get(block, "IdentityFile") is { } f
                    ? ExpandHome(f.Trim('"'), homeDirectory)
                    : null;
                // With no HostName, the alias itself is the host to dial.
                result.Add(new SshConfigHost(alias, Get(block, "HostName") ?? alias, port, Get(block, "User"), identity));
            }
        }
        return result;
    }

    public static RemoteConnection ToConnection(SshConfigHost host, string defaultUser) => new(
        Id: RemoteConnection.NewId(), Name: host.Alias, Protocol: RemoteProtocol.Sftp,
        Host: host.HostName, Port: host.Port, User: host.User ?? defaultUser,
        Auth: host.IdentityFile is null ? RemoteAuth.Password : RemoteAuth.Key,
        KeyFile: host.IdentityFile, StartPath: "");

    /// <summary>
    /// Only "~/" and "~\" are expanded. Other forms pass through unchanged.
    /// </summary>
    private static string ExpandHome(string path, string home)
        => path.StartsWith("~/", StringComparison.Ordinal) || path.StartsWith("~\\", StringComparison.Ordinal)
            ? Path.GetFullPath(Path.Combine(home, path[2..]))
            : path;
}
