/*
 * Builds a bootable UDF ISO image from a folder through the IMAPI2FS COM objects, which are
 * late-bound by ProgID and driven with dynamic calls. WriteAsync runs Write on its own STA
 * background thread and turns the outcome into a Task. Write sets up the image, adds BIOS and EFI
 * boot entries from BootEntry, adds the folder tree and creates the result image. Copy then
 * streams that image into the target file and reports progress. The boot-file streams go into a
 * shared list that is released only after the copy finishes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;
using System.Threading.Tasks;

namespace DALSARIO.Explorer.Core.Setup;

/// <summary>
/// Schreibt einen Ordner als startfähiges ISO (BIOS + EFI, UDF) über die
/// Windows-Image-Engine: IMAPI2FS erzeugt das Image, dessen IStream in die
/// Datei kopiert wird. Kein externes Tool nötig.
/// </summary>
public static class IsoWriter
{
    public static readonly string BiosBootFile = Path.Combine("boot", "etfsboot.com");

    /// <summary>
    /// Only the first file in this array that exists is used, so efisys.bin wins when both are
    /// present.
    /// </summary>
    public static readonly string[] EfiBootFiles =
    [
        Path.Combine("efi", "microsoft", "boot", "efisys.bin"),
        Path.Combine("efi", "microsoft", "boot", "efisys_noprompt.bin"),
    ];

    // IMAPI2-Konstanten
    private const int FsiFileSystemUdf = 4;
    private const int MediaTypeDisk = 12;
    private const int EmulationNone = 0;
    private const int PlatformX86 = 0;
    private const int PlatformEfi = 239;
    /// <summary>
    /// TotalBlocks times this gives the expected byte count, e.g. 1000 blocks give 2,048,000 bytes.
    /// </summary>
    private const int SectorSize = 2048;

    /// <summary>
    /// OpenStream uses this to get a COM IStream over a boot file, which AssignBootImage needs.
    /// </summary>
    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int SHCreateStreamOnFileEx(
        string pszFile, uint grfMode, uint dwAttributes, [MarshalAs(UnmanagedType.Bool)] bool fCreate,
        IStream? pstmTemplate, out IStream ppstm);

    public static Task WriteAsync(string folder, string isoFile, string volumeName,
        IProgress<double>? progress, CancellationToken ct)
    {
        // With RunContinuationsAsynchronously, awaiting code does not continue on the worker
        // thread.
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            // This is captured before writing, so cleanup only deletes a file this call created.
            // Copy opens with CreateNew, so an existing file makes it throw, and that file is
            // kept.
            bool existed = File.Exists(isoFile);
            try
            {
                Write(folder, isoFile, volumeName, progress, ct);
                done.SetResult();
            }
            catch (OperationCanceledException)
            {
                if (!existed) TryDelete(isoFile);
                done.SetCanceled(ct);
            }
            catch (Exception ex)
            {
                if (!existed) TryDelete(isoFile);
                done.SetException(ex);
            }
        })
        { IsBackground = true, Name = "ISO schreiben" };
        // All IMAPI2FS COM objects are created and used on this thread, so it is set to a
        // single-threaded apartment before it starts.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return done.Task;
    }

    /// <summary>Volumelabel: A-Z, 0-9, _, bis 32 Zeichen (ISO-9660-Regel).</summary>
    public static string VolumeLabel(string name)
    {
        // Example: "Win 11 Setup!" becomes "WIN_11_SETUP_", then "WIN_11_SETUP" after trimming.
        // Non-ASCII letters such as 'Ä' become '_'.
        var label = new string((name ?? "").ToUpperInvariant()
            .Select(c => c is >= 'A' and <= 'Z' or >= '0' and <= '9' ? c : '_').ToArray()).Trim('_');
        // Input that is empty, null or reduces to underscores only falls back to this default.
        if (label.Length == 0) label = "WINSETUP";
        return label.Length > 32 ? label[..32] : label;
    }

    private static void Write(string folder, string isoFile, string volumeName,
        IProgress<double>? progress, CancellationToken ct)
    {
        var fsImageType = Type.GetTypeFromProgID("IMAPI2FS.MsftFileSystemImage")
            ?? throw new PlatformNotSupportedException("IMAPI2FS fehlt.");
        dynamic fsImage = Activator.CreateInstance(fsImageType)!;
        // Boot-image streams are collected here so the outer finally releases them after the image
        // has been read.
        var streams = new List<IStream>();

        try
        {
            fsImage.ChooseImageDefaultsForMediaType(MediaTypeDisk);
            fsImage.FileSystemsToCreate = FsiFileSystemUdf;
            fsImage.UDFRevision = 0x0102;
            fsImage.VolumeName = VolumeLabel(volumeName);

            // Boot-Images
            var bootEntries = new List<object>();
            var biosFile = Path.Combine(folder, BiosBootFile);
            if (File.Exists(biosFile))
                bootEntries.Add(BootEntry(biosFile, PlatformX86, streams));
            var efiFile = EfiBootFiles.Select(f => Path.Combine(folder, f)).FirstOrDefault(File.Exists);
            if (efiFile != null)
                bootEntries.Add(BootEntry(efiFile, PlatformEfi, streams));
            // A single entry goes to the scalar property and two go to the array. With none, the
            // image is not bootable.
            if (bootEntries.Count == 1)
                fsImage.BootImageOptions = bootEntries[0];
            else if (bootEntries.Count > 1)
                fsImage.BootImageOptionsArray = bootEntries.ToArray();

            // Cancellation is checked only between steps; AddTree and CreateResultImage cannot be
            // interrupted.
            ct.ThrowIfCancellationRequested();
            fsImage.Root.AddTree(folder, false);

            ct.ThrowIfCancellationRequested();
            dynamic result = fsImage.CreateResultImage();
            // The cast happens before the multiplication, so large images do not overflow int.
            long total = (long)result.TotalBlocks * SectorSize;
            IStream imageStream = (IStream)result.ImageStream;
            try
            {
                Copy(imageStream, isoFile, total, progress, ct);
            }
            finally
            {
                Marshal.ReleaseComObject(imageStream);
                Marshal.ReleaseComObject(result);
            }
        }
        finally
        {
            foreach (var st in streams) Marshal.ReleaseComObject(st);
            Marshal.ReleaseComObject(fsImage);
        }
    }

    private static object BootEntry(string file, int platform, List<IStream> streams)
    {
        var type = Type.GetTypeFromProgID("IMAPI2FS.BootOptions")
            ?? throw new PlatformNotSupportedException("IMAPI2FS fehlt.");
        dynamic boot = Activator.CreateInstance(type)!;
        IStream stream = OpenStream(file);
        // The stream is added before AssignBootImage, so it is still released if that call throws.
        streams.Add(stream);
        boot.AssignBootImage(stream);
        boot.PlatformId = platform;
        boot.Emulation = EmulationNone;
        return boot;
    }

    private static void Copy(IStream stream, string isoFile, long total,
        IProgress<double>? progress, CancellationToken ct)
    {
        var buffer = new byte[4 * 1024 * 1024];
        // IStream.Read reports the bytes read through this unmanaged int.
        IntPtr read = Marshal.AllocHGlobal(sizeof(int));
        try
        {
            using var output = new FileStream(isoFile, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1024 * 1024);
            long copied = 0, lastReported = 0;
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                stream.Read(buffer, buffer.Length, read);
                int n = Marshal.ReadInt32(read);
                // A read of zero bytes marks the end of the image stream.
                if (n <= 0) break;
                output.Write(buffer, 0, n);
                copied += n;
                // Progress is throttled to one report per 64 MiB, so a 4 GiB image gives about 64
                // reports plus the final one.
                if (copied - lastReported >= 64L * 1024 * 1024)
                {
                    lastReported = copied;
                    // If total is zero, the report is 0; otherwise the fraction is clamped to at
                    // most 1.
                    progress?.Report(total > 0 ? Math.Min(1, copied / (double)total) : 0);
                }
            }
            progress?.Report(1);
        }
        finally
        {
            Marshal.FreeHGlobal(read);
        }
    }

    private static IStream OpenStream(string file)
    {
        // With no read or write flag, the mode is read-only. fCreate is false, so the file must
        // already exist.
        int hr = SHCreateStreamOnFileEx(file, 0x00000020 /* STGM_SHARE_DENY_WRITE */, 0, false, null, out IStream stream);
        Marshal.ThrowExceptionForHR(hr);
        return stream;
    }

    private static void TryDelete(string file)
    {
        // Only IO and access errors are swallowed, so a failed cleanup never hides the exception
        // that caused it.
        try { if (File.Exists(file)) File.Delete(file); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
