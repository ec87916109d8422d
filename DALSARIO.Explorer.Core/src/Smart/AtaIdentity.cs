namespace DALSARIO.Explorer.Core.Smart;

/// <summary>Kenndaten eines Laufwerks: Modell, Seriennummer, Firmware, Kapazität und Bauart.</summary>
public sealed record AtaIdentity(
    string Model,
    string SerialNumber,
    string Firmware,
    long? Sectors,
    int? RotationRate,
    int? FormFactor = null,
    string Transport = "");

/// <summary>Die gelesenen SMART-Attribute eines Laufwerks.</summary>
public sealed record AtaSmart(IReadOnlyList<SmartAttribute> Attributes);
