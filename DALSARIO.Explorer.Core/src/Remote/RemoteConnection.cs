namespace DALSARIO.Explorer.Core.Remote;

/// <summary>A saved connection to a remote device.</summary>
public sealed record RemoteConnection(
    string Id,
    string Name,
    RemoteProtocol Protocol,
    string Host,
    int Port,
    string User,
    RemoteAuth Auth,
    string? KeyFile,
    string StartPath)
{
    public static string NewId() => Guid.NewGuid().ToString("N");

    /// <summary>"user@host", with ":port" when the port is not the protocol's default.</summary>
    public string Address => User + "@" + Host
        + (Port == RemoteProtocols.DefaultPort(Protocol) ? "" : ":" + Port.ToString(System.Globalization.CultureInfo.InvariantCulture));
}

/// <summary>Default port, key support and URL scheme of each protocol.</summary>
public static class RemoteProtocols
{
    public static int DefaultPort(RemoteProtocol protocol) => protocol switch
    {
        RemoteProtocol.Sftp => 22,
        RemoteProtocol.FtpsImplicit => 990,
        _ => 21,
    };

    /// <summary>Only SFTP logs in with a key file.</summary>
    public static bool SupportsKey(RemoteProtocol protocol) => protocol == RemoteProtocol.Sftp;

    public static string Scheme(RemoteProtocol protocol) => protocol switch
    {
        RemoteProtocol.Sftp => "sftp",
        RemoteProtocol.Ftp => "ftp",
        _ => "ftps",
    };
}

/// <summary>What a certificate or host key is seen as relative to the saved set.</summary>
public enum HostKeyStatus { Unknown, Trusted, New, Changed }

/// <summary>Which line endings a text file uses.</summary>
public enum LineEnding { Unknown, Lf, CrLf, Mixed }

/// <summary>What actually proved who the user is.</summary>
public enum RemoteAuth { Unknown, Key, Password }

/// <summary>Why a remote operation did not succeed. The UI turns these into text, so a
/// stack trace never reaches the user.</summary>
public enum RemoteError
{
    /// <summary>
    /// Unknown is 0, the value when no cause was assigned.
    /// </summary>
    Unknown,
    Unreachable,
    Timeout,
    AuthFailed,
    /// <summary>
    /// HostKeyNew and HostKeyChanged match HostKeyStatus.New and HostKeyStatus.Changed, which
    /// compare against the saved set.
    /// </summary>
    HostKeyNew,
    HostKeyChanged,
    NeedPassword,
    NeedPassphrase,
    KeyFileMissing,
    KeyFileInvalid,
    NotFound,
    AccessDenied,
    Disconnected,
    Exists,
    InvalidName,
    Protected,
    TooLarge,
    NotSupported,
    ReadOnly,
    BadMessage,
}

/// <summary>Which transport a connection uses.</summary>
public enum RemoteProtocol { Unknown, Sftp, Ftps, FtpsImplicit, Ftp }

/// <summary>What a text file turned out to be, for the edit field's reopen.</summary>
public enum TextEncoding { Unknown, Utf8, Utf8Bom, Utf16Le, Utf16Be, Latin1 }
