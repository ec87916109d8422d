namespace DALSARIO.Explorer.Core.Setup;

public enum SetupPhase
{
    ExportImage, SaveImage, ExportDrivers, MountImage, AddDrivers, AddUpdates, Cleanup,
    CompactImage, BootDrivers, PrepareStick, WriteImage, WriteIso, Tidy,
}

/// <summary>
/// Fraction runs from 0 to 1. Null means the phase has no measurable progress.
/// </summary>
public sealed record SetupProgress(SetupPhase Phase, double? Fraction = null, string Detail = "");

public sealed record SetupResult(
    string TargetRoot,
    long ImageSize,
    int DriverPackages,
    int UpdatesApplied,
    /// <summary>Treiber für Massenspeicher, die in boot.wim aufgenommen wurden.</summary>
    int BootDrivers,
    bool Split,
    /// <summary>Updates, die nicht zu dieser Windows-Version passen und übersprungen wurden.</summary>
    IReadOnlyList<string> SkippedUpdates);

/// <summary>
/// Both values are in bytes, for the drive that ran short.
/// </summary>
public sealed class SetupSpaceException(long needed, long free) : IOException
{
    public long Needed { get; } = needed;
    public long Free { get; } = free;
}
