namespace DALSARIO.Explorer;

/// <summary>Was dieser Build des Programms kann.</summary>
public static class Features
{
    /// <summary>Klonen und forensische Abbilder sind in diesem Build enthalten.</summary>
    public static bool Clone => true;
}
