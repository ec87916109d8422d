/*
 * Runs SftpSession through RemoteSessions against a local OpenSSH server that is chrooted to a
 * folder containing /data. A first connect has to fail with the server's new host key. After Trust
 * it succeeds, and a file is uploaded, listed, read, renamed and deleted. A separate test shows
 * that a wrong password reports AuthFailed only once the key is trusted.
 */
using System.Text;
using DALSARIO.Explorer.Core.Remote;

namespace DALSARIO.Explorer.Tests.Remote;

public class SftpSessionTests(SftpServer server) : IClassFixture<SftpServer>
{
    /// <summary>
    /// Built anew on each access with a fresh Id; "/data" is the folder the test account may write
    /// inside the chroot.
    /// </summary>
    private RemoteConnection Connection => new(RemoteConnection.NewId(), "Test", RemoteProtocol.Sftp, "127.0.0.1",
        server.Port, SftpServer.User, RemoteAuth.Password, null, "/data");

    [Fact]
    public async Task NewHostKeyIsAskedThenTrustedAndFilesGoRoundTheServer()
    {
        using var temp = new TempFolder();
        var hostKeys = new HostKeys(Path.Combine(temp.Path, "known_hosts"), Path.Combine(temp.Path, "openssh"));

        // With an empty store the connect fails with HostKeyNew and carries the offered key, whose
        // fingerprint must match the "SHA256:…" text ssh-keygen prints.
        var unknown = await Assert.ThrowsAsync<RemoteException>(() =>
            RemoteSessions.ConnectAsync(Connection, server.Password, hostKeys, CancellationToken.None));
        Assert.Equal(RemoteError.HostKeyNew, unknown.Error);
        Assert.Equal(server.Fingerprint, unknown.HostKey!.Fingerprint);

        // Trust writes the key to the store's file, so the second connect finds it Trusted and
        // proceeds to the password.
        hostKeys.Trust(unknown.HostKey);
        using var session = await RemoteSessions.ConnectAsync(Connection, server.Password, hostKeys, CancellationToken.None);
        var local = temp.File("notiz.txt", "Hallo\r\nWelt");

        var uploaded = await session.UploadAsync([local], "/data", null, CancellationToken.None);
        Assert.Equal(["/data/notiz.txt"], uploaded);
        var listed = Assert.Single(await session.ListAsync("/data"));
        // 11 bytes: "Hallo", CR, LF and "Welt"; the CRLF is uploaded unchanged.
        Assert.Equal(("notiz.txt", 11L, false), (listed.Name, listed.Size, listed.IsDirectory));
        var (bytes, _) = await session.ReadAllAsync("/data/notiz.txt", TextFile.MaxBytes, CancellationToken.None);
        Assert.Equal("Hallo\r\nWelt", Encoding.UTF8.GetString(bytes));

        // 200 "ä" pass the name check but are 400 bytes, too long for the server: its BadMessage reply.
        var tooLong = await Assert.ThrowsAsync<RemoteException>(() => session.RenameAsync("/data/notiz.txt", new string('ä', 200)));
        Assert.Equal(RemoteError.BadMessage, tooLong.Error);
        // RenameAsync takes a bare name and returns the new full path in the same folder.
        var renamed = await session.RenameAsync("/data/notiz.txt", "neu.txt");
        Assert.Equal("/data/neu.txt", renamed);
        // DeleteAsync takes entries rather than paths, so StatAsync turns the renamed path into
        // one.
        await session.DeleteAsync([await session.StatAsync(renamed)], null, CancellationToken.None);
        Assert.Empty(await session.ListAsync("/data"));
    }

    [Fact]
    public async Task WrongPasswordIsAuthFailed()
    {
        using var temp = new TempFolder();
        var hostKeys = new HostKeys(Path.Combine(temp.Path, "known_hosts"), Path.Combine(temp.Path, "openssh"));
        // With an untrusted key the connect stops at HostKeyNew, so the key must be trusted before
        // the wrong password can be tried.
        var unknown = await Assert.ThrowsAsync<RemoteException>(() =>
            RemoteSessions.ConnectAsync(Connection, "falsch", hostKeys, CancellationToken.None));
        hostKeys.Trust(unknown.HostKey!);

        var denied = await Assert.ThrowsAsync<RemoteException>(() =>
            RemoteSessions.ConnectAsync(Connection, "falsch", hostKeys, CancellationToken.None));
        Assert.Equal(RemoteError.AuthFailed, denied.Error);
    }
}
