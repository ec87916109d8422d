namespace DALSARIO.Explorer.Core.Cloning;

/// <summary>Progress through a copy, with rates derived rather than sampled, so a caller printing
/// it a few times a second cannot make the number snap or wander.</summary>
public sealed record CopyProgress(long Done, long Total, long Position, int BadSectorCount, TimeSpan Elapsed)
{
    /// <summary>
    /// A zero or unknown total reports 0 rather than NaN or infinity.
    /// </summary>
    public double Fraction => Total <= 0 ? 0 : (double)Done / Total;
    /// <summary>
    /// The first half second reports 0. Otherwise 64 MiB in 0.1 s would show 640 MiB/s and wildly
    /// understate the remaining time.
    /// </summary>
    public double BytesPerSecond => Elapsed.TotalSeconds > 0.5 ? Done / Elapsed.TotalSeconds : 0;
    /// <summary>Null until there is enough of a run to extrapolate from.</summary>
    public TimeSpan? Remaining => BytesPerSecond > 0 ? TimeSpan.FromSeconds((Total - Done) / BytesPerSecond) : null;
}

/// <summary>A region of the source the engine could not read, zero-filled in the target.</summary>
public sealed record BadRange(long Offset, long Length);

/// <summary>The digests of what a finished copy covered.</summary>
public sealed record CopyHashes(string Md5, string Sha1, string Sha256);

/// <summary>How a copy ended. Hashes and FirstDifference come from verification and stay null
/// when it did not produce them.</summary>
public sealed record CopyResult(long BytesDone, IReadOnlyList<BadRange> BadRanges, bool Cancelled,
    TimeSpan Elapsed, CopyHashes? Hashes = null, long? FirstDifference = null)
{
    public long BadBytes => BadRanges.Sum(r => r.Length);
}
