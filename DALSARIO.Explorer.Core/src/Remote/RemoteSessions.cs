namespace DALSARIO.Explorer.Core.Remote;

/// <summary>
/// Opens the right client for the profile.
/// </summary>
public static class RemoteSessions
{
    /// <summary>
    /// Any protocol value other than Sftp opens an FTP session, and both clients receive the same
    /// host keys.
    /// </summary>
    public static async Task<RemoteSession> ConnectAsync(
        RemoteConnection connection,
        string? secret,
        HostKeys hostKeys,
        CancellationToken ct) =>
        connection.Protocol == RemoteProtocol.Sftp
            ? await SftpSession.ConnectAsync(connection, secret, hostKeys, ct)
            : await FtpSession.ConnectAsync(connection, secret, hostKeys, ct);
}

/// <summary>Running totals of a transfer.</summary>
public sealed record TransferProgress(long Bytes, int Files, string Current);
