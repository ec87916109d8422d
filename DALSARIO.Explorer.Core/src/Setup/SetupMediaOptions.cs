namespace DALSARIO.Explorer.Core.Setup;

/// <summary>Was in den Installationsdatenträger alles hineinkommt. Ein Ziel angeben.</summary>
public sealed record SetupMediaOptions(
    string? TargetFolder,
    UsbTarget? Usb,
    string? IsoFile,
    /// <summary>Index im Abbild (Home, Pro …).</summary>
    int? ImageIndex,
    /// <summary>Treiber dieses Geräts.</summary>
    bool DriversFromThisPc,
    /// <summary>Ordner mit fremden Treiberpaketen, leer erlaubt.</summary>
    string? DriverFolder,
    /// <summary>Ordner mit .msu/.cab-Updates, leer erlaubt.</summary>
    string? UpdateFolder,
    /// <summary>Alte Updates aus dem Abbild entfernen (WinSxS wird kleiner).</summary>
    bool CleanupComponents,
    /// <summary>Massenspeicher-Treiber ins Setup-Programm (boot.wim).</summary>
    bool BootDrivers,
    string WorkFolder,
    /// <summary>Name der ISO-Datei als Datenträgerbezeichnung; null nimmt den Dateinamen.</summary>
    string? EditionName = null);
