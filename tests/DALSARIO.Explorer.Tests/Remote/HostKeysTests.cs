/*
 * Checks how HostKeys decides between Trusted, Changed and New for a host and port. It reads keys
 * from an OpenSSH known_hosts file, in both the plain "[host]:port" form and the hashed form. It
 * also reads them from its own file, which Trust writes. A key matches only for the same host and
 * port, and a different blob for a known host and port counts as Changed.
 */
using System.Security.Cryptography;
using System.Text;
using DALSARIO.Explorer.Core.Remote;

namespace DALSARIO.Explorer.Tests.Remote;

public class HostKeysTests
{
    /// <summary>
    /// A 4-byte big-endian length of 11, then the 11-byte type name, as SSH key blobs begin, then
    /// three test bytes; Other differs only in those last three.
    /// </summary>
    private static readonly byte[] Key = [0, 0, 0, 11, .. "ssh-ed25519"u8, 1, 2, 3];
    private static readonly byte[] Other = [0, 0, 0, 11, .. "ssh-ed25519"u8, 4, 5, 6];

    [Fact]
    public void OpenSshLinesForHostAndPortGiveTrustedOrChanged()
    {
        using var temp = new TempFolder();
        // One plain "[host]:port" line, one hashed line as "ssh-keygen -H" writes it.
        var salt = RandomNumberGenerator.GetBytes(20);
        // The hashed form stores HMAC-SHA1 of the "[host]:port" text under a random salt, so
        // HostKeys has to recompute it with each line's salt to find a match.
        var hash = HMACSHA1.HashData(salt, Encoding.UTF8.GetBytes("[10.0.0.5]:2222"));
        var openSsh = temp.File("known_hosts",
            $"# comment\n[127.0.0.1]:2200 ssh-ed25519 {Convert.ToBase64String(Key)}\n" +
            $"|1|{Convert.ToBase64String(salt)}|{Convert.ToBase64String(hash)} ssh-ed25519 {Convert.ToBase64String(Key)}\n");
        // The first path is the store's own file, which does not exist yet; the second is the
        // OpenSSH file it reads.
        var keys = new HostKeys(Path.Combine(temp.Path, "own"), openSsh);

        Assert.Equal(HostKeyStatus.Trusted, keys.Check(new HostKey("127.0.0.1", 2200, "ssh-ed25519", Key)));
        Assert.Equal(HostKeyStatus.Trusted, keys.Check(new HostKey("10.0.0.5", 2222, "ssh-ed25519", Key)));
        // Same host, port and type with another blob is Changed rather than New.
        Assert.Equal(HostKeyStatus.Changed, keys.Check(new HostKey("127.0.0.1", 2200, "ssh-ed25519", Other)));
        // Another port is another host.
        Assert.Equal(HostKeyStatus.New, keys.Check(new HostKey("127.0.0.1", 22, "ssh-ed25519", Key)));
    }

    [Fact]
    public void NewKeyIsTrustedOnceTrustWroteIt()
    {
        using var temp = new TempFolder();
        // The own file sits in a folder that is not created beforehand, and the OpenSSH file is
        // missing entirely, so Check has to treat both as empty.
        var keys = new HostKeys(Path.Combine(temp.Path, "DALSARIO", "known_hosts"), Path.Combine(temp.Path, "missing"));
        // A non-SSH type on port 21 goes through the same Check and Trust path as an SSH key.
        var certificate = new HostKey("127.0.0.1", 21, "x509", Key);

        Assert.Equal(HostKeyStatus.New, keys.Check(certificate));
        keys.Trust(certificate);

        Assert.Equal(HostKeyStatus.Trusted, keys.Check(certificate));
        // Once trusted, any other blob for the same host and port is reported as Changed.
        Assert.Equal(HostKeyStatus.Changed, keys.Check(certificate with { Blob = Other }));
    }
}
