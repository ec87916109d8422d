/*
 * Wraps an SSH.NET SftpClient as a RemoteSession. ConnectAsync builds the login methods from the
 * connection settings and checks the server's host key against the known keys during the
 * handshake. It returns a session only after the client has connected, and disposes the client on
 * any failure. The Core overrides pass listing, stat, streams, directories, renames, deletes,
 * modes and timestamps straight to the client. Library exceptions are mapped to RemoteException
 * codes by TranslateStatic, which is used both while connecting and, through Translate,
 * afterwards.
 */
using System.Globalization;
using System.IO;
using Renci.SshNet;
using Renci.SshNet.Common;
using Renci.SshNet.Sftp;

namespace DALSARIO.Explorer.Core.Remote;

public sealed class SftpSession : RemoteSession
{
    /// <summary>
    /// Owned by the session: Dispose disconnects and disposes it, so nothing else should keep using
    /// it afterwards.
    /// </summary>
    private readonly SftpClient _client;
    /// <summary>
    /// The key the server presented during the handshake, kept so callers can show or store it.
    /// </summary>
    private readonly HostKey _hostKey;

    /// <summary>
    /// Only ConnectAsync creates instances, so the client is already connected and its working
    /// directory is known when the base class receives it.
    /// </summary>
    private SftpSession(RemoteConnection connection, SftpClient client, HostKey hostKey)
        : base(connection, client.WorkingDirectory)
    {
        _client = client;
        _hostKey = hostKey;
    }

    public override bool IsConnected => _client.IsConnected;
    public override HostKey? ServerKey => _hostKey;
    public override bool IsEncrypted => true;

    public static async Task<SftpSession> ConnectAsync(RemoteConnection connection, string? secret,
        HostKeys hostKeys, CancellationToken ct)
    {
        // Missing key files, undecryptable keys and absent passwords throw here, before any
        // network traffic.
        var auth = Authentication(connection, secret);
        var info = new ConnectionInfo(connection.Host, connection.Port, connection.User, auth)
        {
            Timeout = TimeSpan.FromSeconds(20)
        };
        var client = new SftpClient(info) { KeepAliveInterval = TimeSpan.FromSeconds(30), OperationTimeout = TimeSpan.FromSeconds(60) };

        HostKey? presented = null;
        var status = HostKeyStatus.Unknown;
        // The handler records the presented key and its check result; setting CanTrust to false
        // makes the library abort the handshake, and the failure then reaches the catch below with
        // the status still recorded.
        client.HostKeyReceived += (_, e) =>
        {
            presented = new HostKey(connection.Host, connection.Port, e.HostKeyName, e.HostKey);
            status = hostKeys.Check(presented);
            e.CanTrust = status == HostKeyStatus.Trusted;
        };

        try
        {
            await client.ConnectAsync(ct);
            // Relies on the handler having run during the handshake, which is what sets presented.
            return new SftpSession(connection, client, presented!);
        }
        catch (OperationCanceledException)
        {
            client.Dispose();
            throw;
        }
        catch (Exception e)
        {
            client.Dispose();
            // KeyRefused gets the captured key and status first; when it returns null, the
            // exception is translated like any other.
            throw KeyRefused(presented, status, e) ?? TranslateStatic(e);
        }
    }

    protected override async Task<IReadOnlyList<RemoteEntry>> ListCoreAsync(string path, CancellationToken ct)
    {
        var entries = new List<RemoteEntry>();
        await foreach (var file in _client.ListDirectoryAsync(path, ct))
        {
            // Listings include the directory itself and its parent, which are not real entries.
            if (file.Name is "." or "..") continue;
            var isDirectory = file.IsDirectory;
            var size = file.Length;
            // The listing describes the link itself; GetAttributesAsync follows it, so a link to a
            // directory is reported as a directory with the target's size, while IsLink still
            // marks it as a link.
            if (file.IsSymbolicLink)
            {
                // A link is followed; remember that it is one, and what it points at.
                try
                {
                    var attrs = await _client.GetAttributesAsync(file.FullName, ct);
                    isDirectory = attrs.IsDirectory;
                    size = attrs.Size;
                }
                catch (SshException)
                {
                    // A dead link - keep what the listing said.
                }
            }

            var mode = UnixMode.FromFlags(file.OwnerCanRead, file.OwnerCanWrite, file.OwnerCanExecute,
                file.GroupCanRead, file.GroupCanWrite, file.GroupCanExecute,
                file.OthersCanRead, file.OthersCanWrite, file.OthersCanExecute);

            entries.Add(new RemoteEntry(
                Name: file.Name, FullPath: file.FullName,
                IsDirectory: isDirectory, IsLink: file.IsSymbolicLink,
                Size: isDirectory ? 0 : size,
                ModifiedAt: new DateTimeOffset(DateTime.SpecifyKind(file.LastWriteTimeUtc, DateTimeKind.Utc)),
                Mode: mode, UserId: file.UserId, GroupId: file.GroupId));
        }
        return entries;
    }

    protected override async Task<RemoteEntry> StatCoreAsync(string path, CancellationToken ct)
    {
        var attrs = await _client.GetAttributesAsync(path, ct);
        var mode = UnixMode.FromFlags(attrs.OwnerCanRead, attrs.OwnerCanWrite, attrs.OwnerCanExecute,
            attrs.GroupCanRead, attrs.GroupCanWrite, attrs.GroupCanExecute,
            attrs.OthersCanRead, attrs.OthersCanWrite, attrs.OthersCanExecute);
        // Name and full path come from the requested path, not from the server, and IsLink is
        // always false because the attributes are those of the link target.
        return new RemoteEntry(RemotePath.Name(path), RemotePath.Normalize(path),
            attrs.IsDirectory, false, attrs.IsDirectory ? 0 : attrs.Size,
            new DateTimeOffset(DateTime.SpecifyKind(attrs.LastWriteTimeUtc, DateTimeKind.Utc)),
            mode, attrs.UserId, attrs.GroupId);
    }

    protected override Task<bool> ExistsCoreAsync(string path, CancellationToken ct)
        => _client.ExistsAsync(path, ct);

    protected override async Task<Stream> OpenReadCoreAsync(string path, CancellationToken ct)
        => await _client.OpenAsync(path, FileMode.Open, FileAccess.Read, ct);

    protected override async Task<Stream> OpenWriteCoreAsync(string path, bool createNew, CancellationToken ct)
        => await _client.OpenAsync(path, createNew ? FileMode.CreateNew : FileMode.Truncate, FileAccess.Write, ct);

    protected override Task CreateDirectoryCoreAsync(string path, CancellationToken ct)
        => _client.CreateDirectoryAsync(path, ct);

    protected override Task RenameCoreAsync(string from, string to, CancellationToken ct)
        => _client.RenameFileAsync(from, to, ct);

    protected override Task DeleteFileCoreAsync(string path, CancellationToken ct) => _client.DeleteFileAsync(path, ct);
    protected override Task DeleteDirectoryCoreAsync(string path, CancellationToken ct)
        => _client.DeleteDirectoryAsync(path, ct);

    protected override Task ChangeModeCoreAsync(string path, int mode, CancellationToken ct)
        => Task.Run(() => _client.ChangePermissions(path, short.Parse(UnixMode.ToOctal(mode),
            CultureInfo.InvariantCulture)), ct);

    protected override Task SetModifiedCoreAsync(string path, DateTime utc, CancellationToken ct)
        => Task.Run(() => _client.SetLastWriteTimeUtc(path, utc), ct);

    /// <summary>
    /// SSH_FXP_STATVFS. Servers that do not answer it are normal (plenty of chroot / sftp-only
    /// accounts refuse it), so such an error means "unknown" (null), not a failure.
    /// </summary>
    public override async Task<RemoteSpace?> SpaceAsync(string path, CancellationToken ct = default)
    {
        try
        {
            var status = await _client.GetStatusAsync(path, ct);
            // The fragment size is preferred, with the block size as a fallback. For example, a
            // 4096-byte block and 1000 total blocks give 4,096,000 bytes.
            var blockSize = (long)(status.FileSystemBlockSize > 0 ? status.FileSystemBlockSize : status.BlockSize);
            // A server that reports no usable block size gives no usable totals, so the space is
            // unknown.
            if (blockSize <= 0) return null;
            return new RemoteSpace((long)status.TotalBlocks * blockSize,
                                   (long)status.AvailableBlocks * blockSize);
        }
        catch (Exception e) when (e is Renci.SshNet.Common.SshException or NotSupportedException
                                       or InvalidOperationException)
        {
            return null;
        }
    }

    public override void Dispose()
    {
        // Disconnect errors are swallowed so that _client.Dispose always runs.
        try
        {
            if (_client.IsConnected) _client.Disconnect();
        }
        catch (Exception e) when (e is Renci.SshNet.Common.SshException or System.Net.Sockets.SocketException
                                      or ObjectDisposedException)
        {
            // dropping the connection anyway
        }
        _client.Dispose();
    }

    protected override RemoteException Translate(Exception ex) => TranslateStatic(ex);

    private static AuthenticationMethod[] Authentication(RemoteConnection connection, string? secret)
    {
        if (connection.Auth == RemoteAuth.Key)
        {
            // Key login needs a key file that exists on disk; an empty path is reported with an
            // empty message.
            if (string.IsNullOrEmpty(connection.KeyFile) || !File.Exists(connection.KeyFile))
                throw new RemoteException(RemoteError.KeyFileMissing, connection.KeyFile ?? "");
            try
            {
                // The passphrase is passed only when one was given, so an unencrypted key loads
                // without it.
                var key = string.IsNullOrEmpty(secret)
                    ? new PrivateKeyFile(connection.KeyFile)
                    : new PrivateKeyFile(connection.KeyFile, secret);
                return [new PrivateKeyAuthenticationMethod(connection.User, key)];
            }
            catch (SshPassPhraseNullOrEmptyException e)
            {
                // An encrypted key loaded without a passphrase asks the caller for one.
                throw new RemoteException(RemoteError.NeedPassphrase, e.Message, null, e);
            }
            catch (SshException e) when (!string.IsNullOrEmpty(secret))
            {
                // When a passphrase was given, any SshException is taken as a wrong passphrase;
                // this filter must stay ahead of the KeyFileInvalid catch, which would otherwise
                // take it.
                throw new RemoteException(RemoteError.NeedPassphrase, e.Message, null, e);
            }
            catch (Exception e) when (e is SshException or InvalidOperationException or ArgumentException
                                          or NotSupportedException)
            {
                throw new RemoteException(RemoteError.KeyFileInvalid, e.Message, null, e);
            }
        }

        // Password login cannot go on without the password itself.
        if (string.IsNullOrEmpty(secret))
            throw new RemoteException(RemoteError.NeedPassword, "");

        var keyboard = new KeyboardInteractiveAuthenticationMethod(connection.User);
        keyboard.AuthenticationPrompt += (_, e) =>
        {
            // keyboard-interactive is "password" dressed up: answer every prompt with it.
            foreach (var prompt in e.Prompts) prompt.Response = secret;
        };
        // Plain password is offered first, and keyboard-interactive serves servers that offer only
        // that method.
        return [new PasswordAuthenticationMethod(connection.User, secret), keyboard];
    }

    /// <summary>
    /// The first matching arm wins; a RemoteException passes through unchanged, and anything
    /// unmatched becomes Unknown with the original kept as the inner exception.
    /// </summary>
    private static RemoteException TranslateStatic(Exception ex) => ex switch
    {
        RemoteException re => re,
        SshAuthenticationException e => new RemoteException(RemoteError.AuthFailed, e.Message, null, e),
        SshOperationTimeoutException or TimeoutException => new RemoteException(RemoteError.Timeout, ex.Message, null, ex),
        System.Net.Sockets.SocketException => new RemoteException(RemoteError.Unreachable, ex.Message, null, ex),
        SftpPathNotFoundException => new RemoteException(RemoteError.NotFound, ex.Message, null, ex),
        SftpPermissionDeniedException => new RemoteException(RemoteError.AccessDenied, ex.Message, null, ex),
        SftpException { StatusCode: StatusCode.BadMessage } => new RemoteException(RemoteError.BadMessage, ex.Message, null, ex),
        // SSH_FX_WRITE_PROTECT (12) of the filexfer drafts: a write to a read-only file system.
        SftpException { StatusCode: (StatusCode)12 } => new RemoteException(RemoteError.ReadOnly, ex.Message, null, ex),
        SshConnectionException or ObjectDisposedException => new RemoteException(RemoteError.Disconnected, ex.Message, null, ex),
        UnauthorizedAccessException => new RemoteException(RemoteError.AccessDenied, ex.Message, null, ex),
        _ => new RemoteException(RemoteError.Unknown, ex.Message, null, ex)
    };
}
