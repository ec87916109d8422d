namespace DALSARIO.Explorer.Core.Wipe;

/// <summary>
/// Thrown when the device refuses writes during a wipe.
/// </summary>
public sealed class WipeRefusedException : IOException
{
    /// <summary>Bytes that had been written before the device refused.</summary>
    public long WrittenBytes { get; }

    /// <summary>Constructs a refusal exception that records the bytes written before failure.</summary>
    public WipeRefusedException(long writtenBytes, string message, Exception? inner = null)
        : base(message, inner) => WrittenBytes = writtenBytes;
}
