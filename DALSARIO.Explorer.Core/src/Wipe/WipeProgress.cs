namespace DALSARIO.Explorer.Core.Wipe;

/// <summary>
/// Live progress event emitted by the wiper.
/// </summary>
/// <param name="Stage">Lifecycle stage of the current pass.</param>
/// <param name="Done">Bytes progressed in the current stage.</param>
/// <param name="Total">Stage length in bytes.</param>
/// <param name="Elapsed">Wall-clock time since the wipe started.</param>
/// <param name="BadBytes">Number of bytes whose content didn't match the test pattern on verify.</param>
public sealed record WipeProgress(WipeStage Stage, long Done, long Total, TimeSpan Elapsed, long BadBytes)
{
    /// <summary>Progress for the current stage as 0..1. Returns 0 when <see cref="Total"/> is 0.</summary>
    public double Fraction => Total > 0 ? (double)Done / Total : 0.0;

    /// <summary>Average throughput, or 0 if <see cref="Elapsed"/> is too small to be meaningful.</summary>
    public double BytesPerSecond
        => Elapsed.TotalSeconds > 0.5 ? Done / Elapsed.TotalSeconds : 0.0;

    /// <summary>Predicted remaining time, or null when we can't yet predict.</summary>
    public TimeSpan? Remaining
        => BytesPerSecond > 0 ? TimeSpan.FromSeconds((Total - Done) / BytesPerSecond) : null;
}
