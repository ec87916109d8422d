using System.Globalization;
using System.Security.Authentication;
using FluentFTP;
using FluentFTP.Exceptions;

namespace DALSARIO.Explorer.Core.Remote;

/// <summary>
/// A <see cref="RemoteSession"/> over FluentFTP, for FTP and explicit or implicit FTPS. The FTPS
/// certificate goes through the host-key check as a <see cref="HostKey"/> of type "x509".
/// </summary>
public sealed class FtpSession : RemoteSession
{
    private readonly AsyncFtpClient _client;
    private readonly HostKey? _certificate;

    private FtpSession(RemoteConnection connection, AsyncFtpClient client, HostKey? certificate, string home)
        : base(connection, home)
    {
        _client = client;
        _certificate = certificate;
    }

    public override bool IsConnected => _client.IsConnected;
    public override HostKey? ServerKey => _certificate;
    /// <summary>
    /// Follows the configured protocol, not what the server negotiated.
    /// </summary>
    public override bool IsEncrypted => Connection.Protocol is RemoteProtocol.Ftps or RemoteProtocol.FtpsImplicit;

    public static async Task<FtpSession> ConnectAsync(RemoteConnection connection, string? secret,
        HostKeys hostKeys, CancellationToken ct)
    {
        // Password auth never connects without a secret.
        if (string.IsNullOrEmpty(secret))
            throw new RemoteException(RemoteError.NeedPassword, "");

        // Timeouts are in milliseconds: 20 s to connect and 60 s per read, on both control and
        // data connections.
        var config = new FtpConfig
        {
            EncryptionMode = connection.Protocol switch
            {
                RemoteProtocol.Ftps => FtpEncryptionMode.Explicit,
                RemoteProtocol.FtpsImplicit => FtpEncryptionMode.Implicit,
                _ => FtpEncryptionMode.None,
            },
            ConnectTimeout = 20_000,
            ReadTimeout = 60_000,
            DataConnectionConnectTimeout = 20_000,
            DataConnectionReadTimeout = 60_000,
        };
        var client = new AsyncFtpClient(connection.Host, connection.User, secret, connection.Port, config);

        // These are set inside the certificate callback during Connect. For plain FTP the callback
        // never runs, so presented stays null and status stays Unknown.
        HostKey? presented = null;
        var status = HostKeyStatus.Unknown;
        // As with SFTP, only a Trusted certificate lets the connect go on; the catch below reports
        // a New or Changed one with the certificate, so the caller can ask the user and retry.
        client.ValidateCertificate += (_, e) =>
        {
            // The key is identified by host, port and type "x509", and holds the certificate's raw
            // encoded bytes.
            presented = new HostKey(connection.Host, connection.Port, "x509", e.Certificate.GetRawCertData());
            status = hostKeys.Check(presented);
            // Refusing here makes Connect throw, and the catch below turns that into the host-key
            // report.
            e.Accept = status == HostKeyStatus.Trusted;
        };

        try
        {
            await client.Connect(ct);
            var home = await client.GetWorkingDirectory(ct);
            return new FtpSession(connection, client, presented, home);
        }
        catch (OperationCanceledException)
        {
            client.Dispose();
            throw;
        }
        catch (Exception e)
        {
            client.Dispose();
            // A certificate refusal takes precedence. Only when KeyRefused gives null is the
            // exception mapped by TranslateStatic.
            throw KeyRefused(presented, status, e) ?? TranslateStatic(e);
        }
    }

    protected override async Task<IReadOnlyList<RemoteEntry>> ListCoreAsync(string path, CancellationToken ct)
    {
        var entries = new List<RemoteEntry>();
        foreach (var item in await _client.GetListing(path, ct))
        {
            // Some servers list the self and parent entries; they would show up as navigable rows.
            if (item.Name is "." or "..") continue;
            entries.Add(Entry(item, item.Name, item.FullName));
        }
        return entries;
    }

    protected override async Task<RemoteEntry> StatCoreAsync(string path, CancellationToken ct)
    {
        // A null result is raised as a missing-object exception, so Translate reports it as
        // NotFound like any other absent path.
        var item = await _client.GetObjectInfo(path, true, ct)
                   ?? throw new FtpMissingObjectException(path, null!, path, FtpObjectType.File);
        // The name and path come from the requested path, not from the listing item, which may not
        // carry them for a single object.
        return Entry(item, RemotePath.Name(path), RemotePath.Normalize(path));
    }

    private static RemoteEntry Entry(FtpListItem item, string name, string fullPath)
    {
        var isDirectory = item.Type == FtpObjectType.Directory;
        // Builds the Unix mode from the three 3-bit groups. For example, owner rwx (7), group r-x
        // (5) and others r-x (5) give 7*64 + 5*8 + 5 = 493, which is octal 755.
        var mode = ((int)item.OwnerPermissions << 6) | ((int)item.GroupPermissions << 3) | (int)item.OthersPermissions;
        // Directories report size 0, and a negative (unknown) size is clamped to 0. The modified
        // time is taken as UTC, and uid and gid are always 0 because FTP listings do not give them
        // numerically.
        return new RemoteEntry(name, fullPath, isDirectory, item.Type == FtpObjectType.Link,
            isDirectory ? 0 : Math.Max(0, item.Size),
            new DateTimeOffset(DateTime.SpecifyKind(item.Modified, DateTimeKind.Utc)),
            mode, 0, 0, item.RawOwner);
    }

    /// <summary>
    /// Tries the file check first, so a path that is not a file costs two round trips.
    /// </summary>
    protected override async Task<bool> ExistsCoreAsync(string path, CancellationToken ct)
        => await _client.FileExists(path, ct) || await _client.DirectoryExists(path, ct);

    protected override Task<Stream> OpenReadCoreAsync(string path, CancellationToken ct)
        => _client.OpenRead(path, FtpDataType.Binary, 0, true, ct);

    /// <summary>STOR creates or replaces; the callers have checked the name is free where they need it.</summary>
    protected override Task<Stream> OpenWriteCoreAsync(string path, bool createNew, CancellationToken ct)
        => _client.OpenWrite(path, FtpDataType.Binary, false, ct);

    /// <summary>Reads the server's reply to the finished transfer, so the control connection is free again.</summary>
    protected override async Task EndTransferAsync(CancellationToken ct)
    {
        // After a data transfer the server sends a completion reply on the control connection.
        // Left unread, it would be taken as the reply to the next command.
        var reply = await _client.GetReply(ct);
        if (!reply.Success) throw new FtpCommandException(reply);
    }

    protected override Task CreateDirectoryCoreAsync(string path, CancellationToken ct)
        => _client.CreateDirectory(path, false, ct);

    protected override Task RenameCoreAsync(string from, string to, CancellationToken ct)
        => _client.Rename(from, to, ct);

    protected override Task DeleteFileCoreAsync(string path, CancellationToken ct) => _client.DeleteFile(path, ct);

    protected override Task DeleteDirectoryCoreAsync(string path, CancellationToken ct)
        => _client.DeleteDirectory(path, ct);

    /// <summary>SITE CHMOD takes the octal digits, as SFTP's ChangePermissions does.</summary>
    protected override Task ChangeModeCoreAsync(string path, int mode, CancellationToken ct)
        => _client.SetFilePermissions(path, int.Parse(UnixMode.ToOctal(mode), CultureInfo.InvariantCulture), ct);

    public override void Dispose()
    {
        try
        {
            // Dispose is synchronous, so the async disconnect is waited on here.
            if (_client.IsConnected) _client.Disconnect().GetAwaiter().GetResult();
        }
        catch (Exception e) when (e is FtpException or IOException or System.Net.Sockets.SocketException
                                      or ObjectDisposedException or TimeoutException)
        {
            // dropping the connection anyway
        }
        _client.Dispose();
    }

    protected override RemoteException Translate(Exception ex) => TranslateStatic(ex);

    /// <summary>
    /// The first matching arm wins. FtpAuthenticationException must stay ahead of the
    /// FtpCommandException arms, since it is itself a command exception.
    /// </summary>
    private static RemoteException TranslateStatic(Exception ex) => ex switch
    {
        RemoteException re => re,
        FtpAuthenticationException e => new RemoteException(RemoteError.AuthFailed, e.Message, null, e),
        FtpMissingObjectException => new RemoteException(RemoteError.NotFound, ex.Message, null, ex),
        // 550: file unavailable; 553: file name not allowed.
        FtpCommandException { CompletionCode: "550" } => new RemoteException(RemoteError.NotFound, ex.Message, null, ex),
        FtpCommandException { CompletionCode: "553" } => new RemoteException(RemoteError.InvalidName, ex.Message, null, ex),
        FtpSecurityNotAvailableException or AuthenticationException
            => new RemoteException(RemoteError.NotSupported, ex.Message, null, ex),
        TimeoutException => new RemoteException(RemoteError.Timeout, ex.Message, null, ex),
        System.Net.Sockets.SocketException => new RemoteException(RemoteError.Unreachable, ex.Message, null, ex),
        IOException or ObjectDisposedException => new RemoteException(RemoteError.Disconnected, ex.Message, null, ex),
        UnauthorizedAccessException => new RemoteException(RemoteError.AccessDenied, ex.Message, null, ex),
        _ => new RemoteException(RemoteError.Unknown, ex.Message, null, ex)
    };
}
