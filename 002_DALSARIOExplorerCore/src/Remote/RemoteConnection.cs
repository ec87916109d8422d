namespace DALSARIO.Explorer.Core.Remote;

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
}

/// <summary>Which transport a connection uses.</summary>
public enum RemoteProtocol { Unknown, Sftp, Ftps, FtpsImplicit, Ftp }

/// <summary>What a text file turned out to be, for the edit field's reopen.</summary>
public enum TextEncoding { Unknown, Utf8, Utf8Bom, Utf16Le, Utf16Be, Latin1 }
