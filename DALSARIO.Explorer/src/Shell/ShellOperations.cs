using System.Collections.Specialized;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace DALSARIO.Explorer.Shell;

/// <summary>
/// Dateiaktionen über die Windows-Shell: mit ihren Rückfragen, ihrem Fortschritt, ihrem
/// Konfliktdialog und dem Papierkorb, wie im Explorer.
/// </summary>
public static class ShellOperations
{
    private const uint FO_MOVE = 1;
    private const uint FO_COPY = 2;
    private const uint FO_DELETE = 3;
    private const ushort FOF_ALLOWUNDO = 0x40;
    private const ushort FOF_WANTNUKEWARNING = 0x4000;
    private const uint SHOP_FILEPATH = 2;
    private const int DropEffectMove = 2;
    // What the Explorer itself offers for copied files: copy or link.
    private const int DropEffectCopy = 5;
    private const string PreferredDropEffect = "Preferred DropEffect";

    // The layout of SHFILEOPSTRUCTW in a 64-bit process.
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEOPSTRUCT
    {
        public nint hwnd;
        public uint wFunc;
        public string pFrom;
        public string? pTo;
        public ushort fFlags;
        public int fAnyOperationsAborted;
        public nint hNameMappings;
        public string? lpszProgressTitle;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHFileOperation(ref SHFILEOPSTRUCT operation);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern bool SHObjectProperties(nint hwnd, uint type, string name, string? page);

    /// <summary>Löscht in den Papierkorb oder, mit <paramref name="permanently"/>, endgültig.</summary>
    public static void Delete(Window owner, IEnumerable<string> paths, bool permanently)
        => Run(owner, FO_DELETE, paths, null, permanently ? (ushort)0 : (ushort)(FOF_ALLOWUNDO | FOF_WANTNUKEWARNING));

    /// <summary>
    /// Kopiert oder verschiebt in den Zielordner. True, wenn die Shell alles ausgeführt hat und
    /// nichts abgebrochen wurde.
    /// </summary>
    public static bool Transfer(Window owner, IEnumerable<string> paths, string target, bool move)
        => Run(owner, move ? FO_MOVE : FO_COPY, paths, target, FOF_ALLOWUNDO);

    private static bool Run(Window owner, uint function, IEnumerable<string> paths, string? target, ushort flags)
    {
        var operation = new SHFILEOPSTRUCT
        {
            hwnd = new WindowInteropHelper(owner).Handle,
            wFunc = function,
            // Both lists end with two null characters; the marshaller adds the second.
            pFrom = string.Concat(paths.Select(p => p + '\0')),
            pTo = target is null ? null : target + '\0',
            fFlags = flags,
        };
        return SHFileOperation(ref operation) == 0 && operation.fAnyOperationsAborted == 0;
    }

    /// <summary>Öffnet die Datei mit dem Programm, das Windows ihr zuordnet.</summary>
    /// <exception cref="System.ComponentModel.Win32Exception">Kein Programm oder Start gescheitert.</exception>
    public static void Open(string path)
        => Process.Start(new ProcessStartInfo(path) { UseShellExecute = true })?.Dispose();

    /// <summary>Der Eigenschaften-Dialog des Explorers.</summary>
    public static void ShowProperties(Window owner, string path)
        => SHObjectProperties(new WindowInteropHelper(owner).Handle, SHOP_FILEPATH, path, null);

    /// <summary>Öffnet den Explorer mit dem Eintrag ausgewählt.</summary>
    public static void RevealInExplorer(string path)
        => Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true })?.Dispose();

    /// <summary>Liegen Dateien in der Zwischenablage?</summary>
    public static bool CanPaste() => Clipboard.ContainsFileDropList();

    /// <summary>Legt die Pfade so in die Zwischenablage, dass der Explorer sie einfügen kann.</summary>
    public static void SetClipboard(IEnumerable<string> paths, bool cut)
    {
        var files = new StringCollection();
        files.AddRange(paths.ToArray());
        var data = new DataObject();
        data.SetFileDropList(files);
        data.SetData(PreferredDropEffect, new MemoryStream(BitConverter.GetBytes(cut ? DropEffectMove : DropEffectCopy)));
        Clipboard.SetDataObject(data, true);
    }

    /// <summary>Die Pfade in der Zwischenablage und ob sie ausgeschnitten wurden.</summary>
    public static (IReadOnlyList<string> Paths, bool Cut) GetClipboard()
    {
        IDataObject? data = Clipboard.GetDataObject();
        if (data?.GetData(DataFormats.FileDrop) is not string[] paths)
            return ([], false);
        bool cut = data.GetData(PreferredDropEffect) is MemoryStream effect
            && effect.Length >= 4
            && (BitConverter.ToInt32(effect.ToArray(), 0) & DropEffectMove) != 0;
        return (paths, cut);
    }
}
