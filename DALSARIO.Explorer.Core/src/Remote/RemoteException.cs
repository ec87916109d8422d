namespace DALSARIO.Explorer.Core.Remote;

/// <summary>
/// A failure with a readable message, an error code and, where relevant, the host key involved.
/// </summary>
public sealed class RemoteException : IOException
{
    /// <summary>
    /// Derives from IOException, so handlers catching IOException also catch it; HostKey stays null
    /// unless passed.
    /// </summary>
    public RemoteException(RemoteError error, string message, HostKey? hostKey = null, Exception? inner = null)
        : base(message, inner)
    {
        Error = error;
        HostKey = hostKey;
    }

    public RemoteError Error { get; }

    public HostKey? HostKey { get; }
}
