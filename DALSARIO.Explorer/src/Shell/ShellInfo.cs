using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DALSARIO.Explorer.Shell;

/// <summary>Namen, Typen und Symbole, wie der Windows-Explorer sie zeigt (SHGetFileInfo).</summary>
public static class ShellInfo
{
    private const uint SHGFI_ICON = 0x100;
    private const uint SHGFI_DISPLAYNAME = 0x200;
    private const uint SHGFI_TYPENAME = 0x400;
    private const uint SHGFI_SMALLICON = 0x1;
    private const uint SHGFI_USEFILEATTRIBUTES = 0x10;
    private const uint FILE_ATTRIBUTE_DIRECTORY = 0x10;
    private const uint FILE_ATTRIBUTE_NORMAL = 0x80;

    // Type names and type icons depend only on the extension, so each is asked once.
    private static readonly ConcurrentDictionary<string, string> TypeNames = new(StringComparer.OrdinalIgnoreCase);
    private static readonly ConcurrentDictionary<string, ImageSource?> TypeIcons = new(StringComparer.OrdinalIgnoreCase);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEINFO
    {
        public nint hIcon;
        public int iIcon;
        public uint dwAttributes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szDisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
        public string szTypeName;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern nint SHGetFileInfo(string path, uint attributes, ref SHFILEINFO info, uint size, uint flags);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool DestroyIcon(nint icon);

    /// <summary>Der Anzeigename, etwa "Lokaler Datenträger (C:)"; ohne Antwort der Shell der Pfad.</summary>
    public static string DisplayName(string path)
        => Query(path, 0, SHGFI_DISPLAYNAME) is { } info && !string.IsNullOrEmpty(info.szDisplayName)
            ? info.szDisplayName
            : path;

    /// <summary>Das eigene Symbol eines vorhandenen Pfads (Laufwerk, Ordner mit eigenem Symbol).</summary>
    public static ImageSource? IconOfPath(string path) => IconOf(path, 0, SHGFI_ICON | SHGFI_SMALLICON);

    /// <summary>Das Symbol des Typs (Ordner oder Endung), ohne die Datei selbst zu lesen.</summary>
    public static ImageSource? Icon(string path, bool isDirectory)
        => TypeIcons.GetOrAdd(TypeKey(path, isDirectory), _ => IconOf(path, Attributes(isDirectory),
            SHGFI_ICON | SHGFI_SMALLICON | SHGFI_USEFILEATTRIBUTES));

    /// <summary>Der Typname, etwa "Textdokument" oder "Dateiordner".</summary>
    public static string TypeName(string path, bool isDirectory)
        => TypeNames.GetOrAdd(TypeKey(path, isDirectory), key =>
            Query(path, Attributes(isDirectory), SHGFI_TYPENAME | SHGFI_USEFILEATTRIBUTES) is { } info
            && !string.IsNullOrEmpty(info.szTypeName)
                ? info.szTypeName
                : isDirectory ? "" : key);

    private static string TypeKey(string path, bool isDirectory) => isDirectory ? "\\" : Path.GetExtension(path);

    private static uint Attributes(bool isDirectory) => isDirectory ? FILE_ATTRIBUTE_DIRECTORY : FILE_ATTRIBUTE_NORMAL;

    private static SHFILEINFO? Query(string path, uint attributes, uint flags)
    {
        var info = new SHFILEINFO();
        return SHGetFileInfo(path, attributes, ref info, (uint)Marshal.SizeOf<SHFILEINFO>(), flags) != 0 ? info : null;
    }

    private static ImageSource? IconOf(string path, uint attributes, uint flags)
    {
        if (Query(path, attributes, flags) is not { hIcon: not 0 } info)
            return null;
        try
        {
            BitmapSource image = Imaging.CreateBitmapSourceFromHIcon(info.hIcon, Int32Rect.Empty,
                BitmapSizeOptions.FromEmptyOptions());
            // Frozen, so an icon made on a worker thread can be shown on the UI thread.
            image.Freeze();
            return image;
        }
        finally
        {
            DestroyIcon(info.hIcon);
        }
    }
}
