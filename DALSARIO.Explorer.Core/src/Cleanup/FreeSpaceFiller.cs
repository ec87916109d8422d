/*
 * Overwrites a drive's free space with zeros by writing numbered files of up to 1 GiB into a
 * hidden folder at the drive root. Writing stops when the target is reached or every block size
 * has hit a full disk. Remove runs in a finally block, so deletion is attempted after success,
 * cancellation or error alike. Progress is reported after each written block. Stepping the block
 * size down from 8 MiB to 512 bytes lets writing continue into space too small for the larger
 * blocks.
 */
using System.IO;

namespace DALSARIO.Explorer.Core.Cleanup;

/// <summary>
/// Both values are byte counts; Total is the fill target, not the drive size.
/// </summary>
public sealed record FillProgress(long Written, long Total);

/// <summary>
/// FreeBefore is the free space measured before writing; Complete is true whenever the loops ended
/// without an exception.
/// </summary>
public sealed record FillOutcome(long Written, long FreeBefore, bool Complete);

/// <summary>
/// Füllt den freien Platz eines Laufwerks mit Nullen. Geschrieben wird nur in den eigenen, versteckten
/// Ordner <see cref="FolderName"/> im Stammverzeichnis, bis das Laufwerk voll oder die Grenze erreicht ist;
/// danach wird der Ordner samt Inhalt wieder gelöscht.
/// </summary>
public static class FreeSpaceFiller
{
    public const string FolderName = "DALSARIO-Freiraum";

    /// <summary>Schreibblockgrößen, von der größten zur kleinsten; ist der Datenträger voll, geht es mit der
    /// nächstkleineren weiter.</summary>
    private static readonly int[] BlockSizes = [1 << 23, 1 << 18, 1 << 12, 1 << 9];
    /// <summary>
    /// Each fill file is capped at 1 GiB, after which the outer loop opens the next one.
    /// </summary>
    private const long FileLimit = 1L << 30;

    public static Task<FillOutcome> FillAsync(string root, IProgress<FillProgress>? progress, CancellationToken ct,
        long? limit = null) => Task.Run(() => Fill(root, progress, ct, limit), ct);

    internal static FillOutcome Fill(string root, IProgress<FillProgress>? progress, CancellationToken ct, long? limit)
    {
        var drive = new DriveInfo(root);
        var available = drive.AvailableFreeSpace;
        // Without a limit the target is the whole free space; a limit of 0 writes nothing.
        var target = Math.Min(available, limit ?? long.MaxValue);
        var folder = Path.Combine(root, FolderName);
        long written = 0;
        var exhausted = false;
        // Created before the try, so any later failure, including the attribute call, still
        // reaches Remove.
        Directory.CreateDirectory(folder);
        try
        {
            // Versteckt, damit es im Explorer nicht auftaucht
            File.SetAttributes(folder, FileAttributes.Hidden | FileAttributes.Directory);
            // One buffer of the largest block size serves every size, since each write uses only
            // its first chunk bytes; a new array is all zeros.
            var zeros = new byte[BlockSizes[0]];
            var block = 0;
            var file = 0;
            while (block < BlockSizes.Length && written < target)
            {
                ct.ThrowIfCancellationRequested();
                // Names run fuellung-00000.bin, fuellung-00001.bin and so on; CreateNew throws on
                // an existing file instead of overwriting it.
                var path = Path.Combine(folder, $"fuellung-{file++:D5}.bin");
                FileStream stream;
                try
                {
                    // A 1-byte buffer and WriteThrough push each Write straight through, so a full
                    // disk shows up in the write's own catch.
                    stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                        bufferSize: 1, FileOptions.WriteThrough);
                }
                catch (IOException ex) when (IsDiskFull(ex))
                {
                    // If the disk is too full to create another file, filling ends altogether.
                    break;
                }

                using (stream)
                {
                    long inFile = 0;
                    while (inFile < FileLimit && written < target && block < BlockSizes.Length)
                    {
                        ct.ThrowIfCancellationRequested();
                        // The chunk is the smallest of the block size, the room left in this file
                        // and the bytes left to the target. Example: with 3 MiB left and 8 MiB
                        // blocks, 3 MiB is written.
                        var chunk = (int)Math.Min(BlockSizes[block], Math.Min(FileLimit - inFile, target - written));
                        try
                        {
                            stream.Write(zeros, 0, chunk);
                        }
                        catch (IOException ex) when (IsDiskFull(ex))
                        {
                            // On a full disk the same position is retried with the next smaller
                            // block. Once 512 bytes fails too, block equals the array length and
                            // both loops stop.
                            block++;
                            continue;
                        }
                        inFile += chunk;
                        written += chunk;
                        progress?.Report(new FillProgress(written, target));
                    }
                }
            }
            exhausted = true;
        }
        finally
        {
            Remove(folder);
        }

        return new FillOutcome(written, available, exhausted);
    }

    /// <summary>Löscht den Füllordner samt Inhalt.</summary>
    public static void Remove(string folder)
    {
        // Files are deleted one by one before the recursive delete. Errors are swallowed, so a
        // locked file leaves the folder behind without any exception.
        if (!Directory.Exists(folder))
            return;
        foreach (var file in Directory.EnumerateFiles(folder))
        {
            try { File.Delete(file); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        try { Directory.Delete(folder, recursive: true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    // ERROR_HANDLE_DISK_FULL (39) und ERROR_DISK_FULL (112)
    private static bool IsDiskFull(IOException ex)
    {
        // The low 16 bits of the HResult carry the Win32 error code.
        var code = ex.HResult & 0xFFFF;
        return code is 39 or 112;
    }
}
