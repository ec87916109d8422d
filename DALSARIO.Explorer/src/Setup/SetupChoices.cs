using DALSARIO.Explorer.Core.Setup;
using DALSARIO.Explorer.Core.Storage;

namespace DALSARIO.Explorer.Setup;

/// <summary>Eine Edition des Abbilds in der Auswahlliste, mit ihrer Zeile.</summary>
public sealed record EditionChoice(WindowsImage Image, string Display);

/// <summary>Ein USB-Stick in der Zielliste, mit seiner Zeile.</summary>
public sealed record UsbChoice(DiskInfo Disk, string Display);
