/*
 * Runs an FtpSession against a local pyftpdlib server through one full cycle. The cycle makes a
 * folder, uploads a file, lists it, reads it back, deletes it and checks that the folder is empty.
 * The server fixture is shared by the class and supplies the port and the password.
 */
using System.Text;
using DALSARIO.Explorer.Core.Remote;

namespace DALSARIO.Explorer.Tests.Remote;

public class FtpSessionTests(FtpServer server) : IClassFixture<FtpServer>
{
    [Fact]
    public async Task UploadListReadBackDelete()
    {
        using var temp = new TempFolder();
        // Plain FTP offers no host key, but ConnectAsync still takes a HostKeys store; both files
        // sit in the temp folder and need not exist.
        var hostKeys = new HostKeys(Path.Combine(temp.Path, "known_hosts"), Path.Combine(temp.Path, "openssh"));
        var connection = new RemoteConnection(RemoteConnection.NewId(), "Test", RemoteProtocol.Ftp, "127.0.0.1",
            server.Port, FtpServer.User, RemoteAuth.Password, null, "");
        using var session = await FtpSession.ConnectAsync(connection, server.Password, hostKeys, CancellationToken.None);
        var local = temp.File("liste.csv", "a;b\nc;d\n");

        var folder = await session.CreateFolderAsync(session.HomePath, "ablage");
        var uploaded = await session.UploadAsync([local], folder, null, CancellationToken.None);
        // Returned paths are remote and absolute; the server root is the home path here, so the
        // new folder is /ablage.
        Assert.Equal(["/ablage/liste.csv"], uploaded);
        var listed = Assert.Single(await session.ListAsync(folder));
        // 8 bytes: "a;b\n" and "c;d\n" are four bytes each, with no line-ending conversion on
        // upload.
        Assert.Equal(("liste.csv", 8L), (listed.Name, listed.Size));
        var (bytes, entry) = await session.ReadAllAsync(uploaded[0], TextFile.MaxBytes, CancellationToken.None);
        Assert.Equal("a;b\nc;d\n", Encoding.UTF8.GetString(bytes));
        Assert.Equal(8, entry.Size);

        await session.DeleteAsync([listed], null, CancellationToken.None);
        Assert.Empty(await session.ListAsync(folder));
        // Protocol Ftp uses no TLS, so the session must report itself unencrypted.
        Assert.False(session.IsEncrypted);
    }
}
