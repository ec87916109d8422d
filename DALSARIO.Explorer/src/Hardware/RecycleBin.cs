using System.Runtime.InteropServices;
using DALSARIO.Explorer.Core.Cleanup;

namespace DALSARIO.Explorer.Hardware;

/// <summary>Der Papierkorb aller Laufwerke, über die Papierkorb-Aufrufe der Windows-Shell.</summary>
public static class RecycleBin
{
    private const uint NoConfirmation = 0x1;
    private const uint NoProgressUi = 0x2;
    private const uint NoSound = 0x4;

    [StructLayout(LayoutKind.Sequential)]
    private struct QueryInfo
    {
        public int Size;
        public long Bytes;
        public long Items;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHQueryRecycleBin(string? rootPath, ref QueryInfo info);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHEmptyRecycleBin(nint owner, string? rootPath, uint flags);

    /// <summary>Size and item count of the recycle bins of all drives; nothing when the shell cannot say.</summary>
    public static CleanupResult Measure()
    {
        var info = new QueryInfo { Size = Marshal.SizeOf<QueryInfo>() };
        return SHQueryRecycleBin(null, ref info) >= 0
            ? new CleanupResult(CleanupArea.RecycleBin, info.Bytes, (int)Math.Min(info.Items, int.MaxValue))
            : new CleanupResult(CleanupArea.RecycleBin, 0, 0);
    }

    /// <summary>Empties every recycle bin without asking, and reports what was in them.</summary>
    public static CleanupResult Empty()
    {
        var before = Measure();
        // An empty bin is nothing to do; the shell would answer it with an error.
        if (before.Files == 0)
        {
            return before;
        }
        int hr = SHEmptyRecycleBin(0, null, NoConfirmation | NoProgressUi | NoSound);
        return hr >= 0 ? before : throw new IOException(Marshal.GetExceptionForHR(hr)!.Message);
    }
}
