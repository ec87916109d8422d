using System.Collections.Generic;

namespace DALSARIO.Explorer.Core.Setup;

#if false // second copy; SetupMediaResult.cs holds the one in use
/// <summary>
///  One progress report from the setup wizard. <paramref name="Fraction"/> is
///  0-1, or <c>null</c> for indeterminate.
/// </summary>
public sealed record SetupProgress(SetupPhase Phase, double? Fraction, string Detail = "");
#endif

/// <summary>
///  A physical disk offered as a USB target.
/// </summary>
public sealed record UsbTarget(int DiskNumber, long Size, string SerialNumber);

#if false // second copy; SetupMediaOptions.cs holds the one in use
/// <summary>
///  Everything the wizard collects about where the drivers, updates and
///  target come from.
/// </summary>
public sealed record SetupMediaOptions(
    int ImageIndex,
    bool DriversFromThisPc,
    string DriverFolder,
    string UpdateFolder,
    bool BootDrivers,
    bool CleanupComponents,
    string WorkFolder,
    string TargetFolder,
    UsbTarget Usb,
    string IsoFile = null,
    string EditionName = null);
#endif

/// <summary>
///  What a completed setup run built.
/// </summary>
public sealed record SetupResult(string Target,
                                 long ImageSize,
                                 int DriverCount,
                                 int UpdateCount,
                                 int BootDriverCount,
                                 bool Split,
                                 IReadOnlyList<string> SkippedUpdates);
