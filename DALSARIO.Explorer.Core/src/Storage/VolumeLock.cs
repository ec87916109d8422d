using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace DALSARIO.Explorer.Core.Storage;

/// <summary>
/// Hält Laufwerke für die Dauer des Schreibens alleine: FSCTL_LOCK_VOLUME bittet um exklusiven
/// Zugriff (Windows schlägt ihn fehl, wenn noch eine Datei offen ist), anschließend dismountet
/// FSCTL_DISMOUNT_VOLUME den Datenträger. Der Handle muss aufrechtbleiben, bis geschrieben ist;
/// Dispose schließt die Handles und gibt damit die Sperre frei.
/// </summary>
public sealed class VolumeLock : IDisposable
{
    private const uint GenericRead = 0x80000000;
    private const uint GenericWrite = 0x40000000;
    private const uint ShareReadWrite = 0x3;
    private const uint OpenExisting = 3;
    private const uint FsctlLockVolume = 0x00090018;
    private const uint FsctlDismountVolume = 0x00090020;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFile(string name, uint access, uint share, nint security,
        uint creation, uint flags, nint template);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(SafeFileHandle device, uint code, nint input, int inputSize,
        nint output, int outputSize, out int returned, nint overlapped);

    private readonly List<SafeFileHandle> _handles = new();

    public IReadOnlyList<string> Locked { get; private set; } = Array.Empty<string>();

    private VolumeLock() { }

    /// <summary>Sperrt und dismountet die Volumes der angegebenen Partitionen (Volume-Pfad ODER Laufwerksbuchstabe).</summary>
    public static VolumeLock Acquire(IEnumerable<PartitionInfo> partitions, int attempts = 10)
    {
        var lockObj = new VolumeLock();
        var locked = new List<string>();
        try
        {
            foreach (var p in partitions)
            {
                // Laufwerk hat Buchstaben (\\.\H:), Systempartitionen nur ein GUID-Volume-Pfad (\\?\Volume{…}\).
                var path = p.VolumePath ?? (p.DriveLetter is { } letter ? $@"\\.\{letter}:\" : null);
                if (path is null)
                {
                    continue; // weder Buchstabe noch Volume: nichts am OS zu sperren
                }
                // CreateFile needs the volume device without a trailing backslash; with one, it
                // would open the root directory instead.
                var device = path.TrimEnd('\\');
                var label = p.DriveLetter is { } ch ? ch + ":" : device;
                // Sharing read and write lets the open succeed while others still use the volume;
                // exclusive access comes only from the lock below.
                var handle = CreateFile(device, GenericRead | GenericWrite, ShareReadWrite, 0, OpenExisting, 0, 0);
                if (handle.IsInvalid)
                {
                    var err = Marshal.GetLastPInvokeError();
                    handle.Dispose();
                    // Volume nicht (mehr) vorhanden → nichts zu sperren.
                    if (err is 2 or 3)
                    {
                        continue;
                    }
                    throw new IOException($"Laufwerk {label} lässt sich nicht öffnen (Windows-Fehler {err}).");
                }
                // Stored before locking, so the catch block also closes a handle whose lock
                // failed.
                lockObj._handles.Add(handle);

                var ok = false;
                var lastErr = 0;
                // Up to attempts tries 500 ms apart, about five seconds with the default of 10.
                // With attempts at 0 the lock always fails, reporting code 0.
                for (var i = 0; i < attempts && !ok; i++)
                {
                    ok = DeviceIoControl(handle, FsctlLockVolume, 0, 0, 0, 0, out _, 0);
                    if (!ok)
                    {
                        lastErr = Marshal.GetLastPInvokeError();
                        Thread.Sleep(500);
                    }
                }
                if (!ok)
                {
                    throw new IOException($"Laufwerk {label} ist in Verwendung und lässt sich nicht sperren (Windows-Fehler {lastErr}). "
                        + "Explorer-Fenster und Programme mit Dateien darauf schließen.");
                }
                DeviceIoControl(handle, FsctlDismountVolume, 0, 0, 0, 0, out _, 0);
                locked.Add(label);
            }
        }
        catch
        {
            // Releases every volume locked so far, so a caller never ends up holding a partial
            // lock.
            lockObj.Dispose();
            throw;
        }
        // Lists only the volumes actually locked. Skipped partitions are absent, and an empty
        // input yields an empty, usable lock.
        lockObj.Locked = locked;
        return lockObj;
    }

    public void Dispose()
    {
        foreach (var handle in _handles)
        {
            handle.Dispose();
        }
        // Clearing makes a second Dispose a no-op.
        _handles.Clear();
    }
}
