/*
 * Loads shell thumbnails on one background STA thread and hands them to the UI thread. Replace
 * installs a new queue of rows that have no thumbnail and have not been found unreadable, resets
 * the once-per-batch report flag and wakes the worker. Clear only empties the queue. The worker
 * waits on the event, then dequeues under the lock until the queue is empty or Dispose was called.
 * An access-denied row is remembered so later Replace calls skip it, and only the first such row
 * per batch is reported through the dispatcher.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace DALSARIO.Explorer;

/// <summary>
/// Lädt die Miniaturen der Shell für die Kachelansicht im Hintergrund, der Reihe nach, und setzt
/// sie auf dem UI-Thread an die Zeilen. Eine Datei ohne Leserecht meldet sich über
/// <c>unreadable</c>, einmal je Auftrag, und wird für diese Zeile nicht noch einmal versucht.
/// </summary>
public sealed class ThumbnailQueue : IDisposable
{
    private const int Pixels = 96;
    private const int E_ACCESSDENIED = unchecked((int)0x80070005);

    private readonly Dispatcher _dispatcher;
    private readonly Action<string> _unreadable;
    private readonly Lock _lock = new();
    private readonly AutoResetEvent _signal = new(false);
    /// <summary>
    /// Keys are held weakly, so rows dropped from the view are not kept alive by this record.
    /// </summary>
    private readonly ConditionalWeakTable<FileRow, object> _unreadableRows = new();
    /// <summary>
    /// Replaced as a whole by Replace, so a worker already looping takes rows from the new batch at
    /// its next dequeue.
    /// </summary>
    private Queue<FileRow> _pending = new();
    /// <summary>
    /// Reset by Replace and set by the first access-denied result, which limits the callback to one
    /// per batch.
    /// </summary>
    private bool _reported;
    /// <summary>
    /// Written on the caller's thread and read by the worker loop without a lock.
    /// </summary>
    private volatile bool _disposed;

    public ThumbnailQueue(Dispatcher dispatcher, Action<string> unreadable)
    {
        _dispatcher = dispatcher;
        _unreadable = unreadable;
        // The shell's thumbnail handlers expect a single-threaded apartment.
        var worker = new Thread(Work) { IsBackground = true, Name = "Miniaturen" };
        worker.SetApartmentState(ApartmentState.STA);
        worker.Start();
    }

    /// <summary>Ersetzt die Warteschlange; Zeilen, die schon ein Bild haben, fallen heraus.</summary>
    public void Replace(IEnumerable<FileRow> rows)
    {
        // The filter runs on the caller's thread before the lock is taken, so the worker never
        // waits on it.
        var pending = new Queue<FileRow>(rows.Where(r => !r.HasThumbnail && !_unreadableRows.TryGetValue(r, out _)));
        lock (_lock)
        {
            _pending = pending;
            _reported = false;
        }
        // The auto-reset event stays set if the worker is busy, so a Replace during a load still
        // wakes it afterwards.
        _signal.Set();
    }

    /// <summary>Verwirft alles, was noch wartet.</summary>
    public void Clear()
    {
        lock (_lock)
            _pending.Clear();
    }

    public void Dispose()
    {
        // The flag is set before the signal, so the woken worker sees it and leaves its loop; a
        // load in progress still finishes.
        _disposed = true;
        _signal.Set();
    }

    private void Work()
    {
        while (!_disposed)
        {
            _signal.WaitOne();
            // Checked before each row, so disposal stops the work after at most the current load.
            while (!_disposed && Next() is { } row)
                Load(row);
        }
    }

    private FileRow? Next()
    {
        lock (_lock)
            return _pending.TryDequeue(out FileRow? row) ? row : null;
    }

    private void Load(FileRow row)
    {
        string path = row.Entry.FullPath;
        int result = SHCreateItemFromParsingName(path, 0, typeof(IShellItemImageFactory).GUID, out IShellItemImageFactory? factory);
        nint bitmap = 0;
        if (result == 0 && factory is not null)
        {
            result = factory.GetImage(new Size { Width = Pixels, Height = Pixels }, 0, out bitmap);
            Marshal.ReleaseComObject(factory);
        }
        // This result can come from creating the shell item or from GetImage.
        if (result == E_ACCESSDENIED)
        {
            // Only the key matters for the check in Replace; the path is just the stored value.
            _unreadableRows.AddOrUpdate(row, path);
            bool report;
            lock (_lock)
            {
                report = !_reported;
                _reported = true;
            }
            if (report)
                _dispatcher.BeginInvoke(() => _unreadable(path));
            return;
        }
        if (result != 0 || bitmap == 0)
            return;
        try
        {
            BitmapSource image = Imaging.CreateBitmapSourceFromHBitmap(bitmap, 0, Int32Rect.Empty,
                BitmapSizeOptions.FromEmptyOptions());
            // Frozen, so the UI thread may show what this thread made.
            image.Freeze();
            // The row is changed on the dispatcher's thread, never on the worker.
            _dispatcher.BeginInvoke(() => row.Thumbnail = image);
        }
        finally
        {
            // GetImage leaves the bitmap handle to the caller, so it is freed even when conversion
            // throws.
            DeleteObject(bitmap);
        }
    }

    /// <summary>
    /// Sequential layout matches the native SIZE that GetImage takes by value.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Size
    {
        public int Width;
        public int Height;
    }

    [ComImport, Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItemImageFactory
    {
        [PreserveSig]
        int GetImage(Size size, int flags, out nint bitmap);
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHCreateItemFromParsingName(string path, nint bindContext, in Guid id,
        [MarshalAs(UnmanagedType.Interface)] out IShellItemImageFactory? item);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(nint handle);
}
