namespace DALSARIO.Explorer.Core.Cloning;

/// <summary>
/// Members before TargetEmpty take 0 to 5 implicitly. Adding one after SectorSizeDiffers would
/// collide with the explicit 6.
/// </summary>
public enum CloneBlock
{
    None,
    SameDisk,
    TargetSystem,
    TargetTooSmall,
    SectorSizeDiffers,
    /// <summary>The target is empty and still has a partition layout the source does not:
    /// copying onto it leaves that layout at the target unchanged, so the space past the
    /// copied end shows as a spare partition in Windows. A target that is already the same
    /// size as the source has nothing to leave over and is exempt.</summary>
    TargetEmpty = 6,
}
