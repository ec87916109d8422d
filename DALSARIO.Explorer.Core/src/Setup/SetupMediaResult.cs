namespace DALSARIO.Explorer.Core.Setup;

#if false // second copy; SetupPhase.cs holds the one in use
public enum SetupPhase
{
    ExportImage, SaveImage, ExportDrivers, MountImage, AddDrivers, AddUpdates, Cleanup,
    CompactImage, BootDrivers, PrepareStick, WriteImage, WriteIso, Tidy,
}
#endif

/// <summary>
/// Fraction runs from 0 to 1. Null means the phase has no measurable progress.
/// </summary>
public sealed record SetupProgress(SetupPhase Phase, double? Fraction = null, string Detail = "");

#if false // second copy; SetupModels.cs holds the one in use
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
#endif

/// <summary>
/// Both values are in bytes, for the drive that ran short.
/// </summary>
public sealed class SetupSpaceException(long needed, long free) : IOException
{
    public long Needed { get; } = needed;
    public long Free { get; } = free;
}
