/*
 * Checks that SshConfig.Parse reads the Host blocks of an OpenSSH client config and that
 * ToConnection turns each host into an SFTP key-login connection. Values from "Host *" fill only
 * the settings a named host leaves unset. The home folder passed in expands "~" in IdentityFile.
 */
using DALSARIO.Explorer.Core.Remote;

namespace DALSARIO.Explorer.Tests.Remote;

public class SshConfigTests
{
    [Fact]
    public void HostStarDefaultsFillTheNamedHosts()
    {
        const string config = """
            Host web
                HostName 192.0.2.10
                User deploy

            Host nas backup
                Port 2222

            Host *
                User admin
                IdentityFile ~/.ssh/id_ed25519
            """;

        // "/home/anna" is used for "~", so the key path becomes /home/anna/.ssh/id_ed25519.
        var hosts = SshConfig.Parse(config, "/home/anna");
        var connections = hosts.Select(h => SshConfig.ToConnection(h, "anna")).ToList();

        // "Host nas backup" yields two entries, and "Host *" yields none of its own.
        Assert.Equal(["web", "nas", "backup"], connections.Select(c => c.Name));
        Assert.Equal(("192.0.2.10", 22, "deploy"), (connections[0].Host, connections[0].Port, connections[0].User));
        // nas has no HostName, so its alias is the host; web's own User wins over admin from "Host
        // *", while nas falls back to it.
        Assert.Equal(("nas", 2222, "admin"), (connections[1].Host, connections[1].Port, connections[1].User));
        Assert.All(connections, c =>
        {
            Assert.Equal(RemoteProtocol.Sftp, c.Protocol);
            Assert.Equal(RemoteAuth.Key, c.Auth);
            Assert.Equal(Path.GetFullPath("/home/anna/.ssh/id_ed25519"), c.KeyFile);
            Assert.Equal("", c.StartPath);
        });
    }
}
