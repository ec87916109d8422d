using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DALSARIO.Explorer.Core.Remote;

/// <summary>
/// Saved passwords and passphrases per connection, encrypted with DPAPI for the signed-in
/// Windows user (as the inventory's token is).
/// </summary>
public static class CredentialStore
{
    /// <summary>
    /// Serializes the read-modify-write of the file within this process, so two Saves cannot each
    /// load the old map and drop the other's entry.
    /// </summary>
    private static readonly Lock Gate = new();

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DALSARIO", "Explorer", "zugangsdaten.json");

    /// <summary>The secret, or null when none is stored or it cannot be decrypted under this account.</summary>
    public static string? Read(string id)
    {
        lock (Gate)
        {
            // An id that was never saved and an unreadable file both end here with null.
            if (!Entries().TryGetValue(id, out var stored)) return null;
            try
            {
                // Only the same Windows account can reverse CurrentUser protection. Under another
                // account the call throws CryptographicException, and the secret counts as absent.
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(
                    Convert.FromBase64String(stored), null, DataProtectionScope.CurrentUser));
            }
            catch (Exception x) when (x is CryptographicException or FormatException)
            {
                // A corrupt entry or one from another account looks like "nothing stored", so the
                // caller asks for the secret again.
                return null;
            }
        }
    }

    public static void Save(string id, string secret)
    {
        lock (Gate)
        {
            var entries = Entries();
            entries[id] = Convert.ToBase64String(ProtectedData.Protect(
                Encoding.UTF8.GetBytes(secret), null, DataProtectionScope.CurrentUser));
            Write(entries);
        }
    }

    public static void Delete(string id)
    {
        lock (Gate)
        {
            var entries = Entries();
            // The file is only rewritten when the id was actually present.
            if (entries.Remove(id)) Write(entries);
        }
    }

    private static Dictionary<string, string> Entries()
    {
        try
        {
            // A missing, unreadable or malformed file, or the JSON literal null, gives an empty
            // map. The next Save then writes a file holding only the new entry.
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) ?? []
                : [];
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException) { return []; }
    }

    private static void Write(Dictionary<string, string> entries)
    {
        // The folder may not exist yet on first save.
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(entries));
    }
}
