using System.Security.Cryptography;

namespace DALSARIO.Explorer.Core.Remote;

/// <summary>
/// The key a server presented: an SSH host key (Type as the server names it, e.g. "ssh-ed25519")
/// or, for FTPS, the certificate's DER bytes with Type "x509".
/// </summary>
public sealed record HostKey(string Host, int Port, string Type, byte[] Blob)
{
    /// <summary>As OpenSSH prints it: "SHA256:" and the unpadded Base64 of the blob's SHA-256.</summary>
    public string Fingerprint => "SHA256:" + Convert.ToBase64String(SHA256.HashData(Blob)).TrimEnd('=');
}
