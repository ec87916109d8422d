using System.Security.Cryptography;
using System.Text;

namespace DALSARIO.Explorer.Core.Remote;

/// <summary>
/// The trusted host keys: the program's own file and OpenSSH's known_hosts, both in the
/// known_hosts format ("host type base64", "[host]:port" for other ports than 22, hashed "|1|"
/// host names). Only the program's own file is written.
/// </summary>
public sealed class HostKeys(string path, string openSshPath)
{
    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DALSARIO", "Explorer", "known_hosts");

    public static string DefaultOpenSshPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ssh", "known_hosts");

    private readonly Lock _lock = new();

    /// <summary>
    /// Trusted when a line for the host holds this key; Changed when lines for the host and key
    /// type hold only other keys; New otherwise.
    /// </summary>
    public HostKeyStatus Check(HostKey key)
    {
        var name = HostName(key);
        var changed = false;
        foreach (var file in new[] { path, openSshPath })
        {
            foreach (var (hosts, type, blob) in Lines(file))
            {
                if (type != key.Type || !Matches(hosts, name)) continue;
                if (blob.AsSpan().SequenceEqual(key.Blob)) return HostKeyStatus.Trusted;
                changed = true;
            }
        }
        return changed ? HostKeyStatus.Changed : HostKeyStatus.New;
    }

    /// <summary>Adds the key to the program's own file.</summary>
    public void Trust(HostKey key)
    {
        lock (_lock)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            File.AppendAllText(path, $"{HostName(key)} {key.Type} {Convert.ToBase64String(key.Blob)}\n");
        }
    }

    /// <summary>"host" on port 22, "[host]:port" on any other, as OpenSSH writes it.</summary>
    private static string HostName(HostKey key) =>
        key.Port == 22 ? key.Host : $"[{key.Host}]:{key.Port}";

    private static IEnumerable<(string Hosts, string Type, byte[] Blob)> Lines(string file)
    {
        string[] lines;
        try
        {
            lines = File.Exists(file) ? File.ReadAllLines(file) : [];
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            lines = [];
        }
        foreach (var raw in lines)
        {
            var line = raw.Trim();
            // Markers (@cert-authority, @revoked) are not plain host keys.
            if (line.Length == 0 || line.StartsWith('#') || line.StartsWith('@')) continue;
            var fields = line.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
            if (fields.Length < 3) continue;
            byte[] blob;
            try { blob = Convert.FromBase64String(fields[2]); }
            catch (FormatException) { continue; }
            yield return (fields[0], fields[1], blob);
        }
    }

    private static bool Matches(string hosts, string name)
    {
        // A hashed entry is "|1|salt|hash": HMAC-SHA1 of the host name keyed with the salt.
        if (hosts.StartsWith("|1|", StringComparison.Ordinal))
        {
            var parts = hosts.Split('|');
            if (parts.Length != 4) return false;
            try
            {
                var hash = HMACSHA1.HashData(Convert.FromBase64String(parts[2]), Encoding.UTF8.GetBytes(name));
                return hash.AsSpan().SequenceEqual(Convert.FromBase64String(parts[3]));
            }
            catch (FormatException) { return false; }
        }
        return hosts.Split(',').Any(h => string.Equals(h, name, StringComparison.OrdinalIgnoreCase));
    }
}
