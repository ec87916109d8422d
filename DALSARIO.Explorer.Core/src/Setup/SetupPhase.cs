namespace DALSARIO.Explorer.Core.Setup;

/// <summary>Which step of a setup job failed, for the message it shows.</summary>
public enum SetupPhase
{
    /// <summary>
    /// Unknown is 0, so a failure with no phase set shows as Unknown.
    /// </summary>
    Unknown,
    ExportDrivers,
    ExportImage,
    MountImage,
    AddDrivers,
    AddUpdates,
    Cleanup,
    SaveImage,
    CompactImage,
    BootDrivers,
    PrepareStick,
    CopyFiles,
    WriteImage,
    WriteIso,
    Tidy,
}
