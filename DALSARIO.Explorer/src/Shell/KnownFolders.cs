using System.Runtime.InteropServices;

namespace DALSARIO.Explorer.Shell;

/// <summary>
/// Die bekannten Ordner des Benutzers, wie die Shell sie kennt (SHGetKnownFolderPath), auch wenn
/// sie verschoben wurden. Ohne Antwort der Shell ist der Pfad leer.
/// </summary>
public static class KnownFolders
{
    public static string Desktop => Get(new Guid("B4BFCC3A-DB2C-424C-B029-7FE99A87C641"));
    public static string Downloads => Get(new Guid("374DE290-123F-4565-9164-39C4925E467B"));
    public static string Documents => Get(new Guid("FDD39AD0-238F-46AF-ADB4-6C85480369C7"));
    public static string Pictures => Get(new Guid("33E28130-4E1E-4676-835A-98395C3BC3BB"));
    public static string Music => Get(new Guid("4BD8D571-6D19-48D3-BE97-422220080E43"));
    public static string Videos => Get(new Guid("18989B1D-99B5-455B-841C-AB7C74E4DDFC"));
    public static string UserProfile => Get(new Guid("5E6C858F-0E22-4760-9AFE-EA3317B67173"));

    [DllImport("shell32.dll")]
    private static extern int SHGetKnownFolderPath(in Guid id, uint flags, nint token, out nint path);

    private static string Get(Guid id)
    {
        int result = SHGetKnownFolderPath(id, 0, 0, out nint buffer);
        try
        {
            return result == 0 ? Marshal.PtrToStringUni(buffer) ?? "" : "";
        }
        finally
        {
            // The shell allocates the string with CoTaskMemAlloc, also when the call fails.
            Marshal.FreeCoTaskMem(buffer);
        }
    }
}
