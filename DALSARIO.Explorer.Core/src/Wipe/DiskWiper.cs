using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using DALSARIO.Explorer.Core.Cloning;
using DALSARIO.Explorer.Core.Hex;

namespace DALSARIO.Explorer.Core.Wipe;

/// <summary>
/// Ergebnis eines Löschvorgangs.
/// </summary>
/// <param name="BadBytes">
/// Summe aller Bereiche, die beim Schreiben oder bei der Prüfung fehlgeschlagen sind.
/// </param>
/// <param name="Complete">
/// Alle Bytes sind geschrieben (und bei Prüfung auch zurückgelesen) und der Vorgang
/// wurde nicht abgebrochen.
/// </param>
public sealed record WipeOutcome(
    long Length,
    long WrittenBytes,
    IReadOnlyList<BadRange> WriteErrors,
    bool Verified,
    long VerifiedBytes,
    IReadOnlyList<BadRange> VerifyErrors,
    TimeSpan WriteTime,
    TimeSpan VerifyTime,
    bool Cancelled)
{
    /// <summary>
    /// A sector that failed on write and again on verify is counted twice.
    /// </summary>
    public long BadBytes => WriteErrors.Sum(r => r.Length) + VerifyErrors.Sum(r => r.Length);

    /// <summary>
    /// Recorded write or verify errors do not make the outcome incomplete; only cancellation or a
    /// short pass does.
    /// </summary>
    public bool Complete => !Cancelled && WrittenBytes == Length
        && (!Verified || VerifiedBytes == Length);
}

/// <summary>
/// Löscht ein Ziel unwiderruflich, indem jedes Byte mit Nullen überschrieben wird, und
/// prüft danach, ob das <em>auch angekommen</em> ist — denn Nullen schreiben können alle
/// Platten blind vorgeben.
/// </summary>
public static class DiskWiper
{
    /// <summary>8 MiB.</summary>
    public const int DefaultBlockSize = 8 * 1024 * 1024;

    /// <summary>So viele vollständig abgelehnte Blöcke in Folge beenden den Lauf.</summary>
    private const int StallLimit = 8;

    /// <summary>
    /// LongRunning gives the hours-long blocking loop its own thread instead of a pool thread.
    /// </summary>
    public static Task<WipeOutcome> WipeAsync(
        IByteSource target,
        bool verify,
        IProgress<WipeProgress>? progress,
        CancellationToken ct,
        int blockSize = DefaultBlockSize) =>
        Task.Factory.StartNew(
            () => Wipe(target, verify, progress, ct, blockSize),
            ct, TaskCreationOptions.LongRunning, TaskScheduler.Default);

    public static WipeOutcome Wipe(
        IByteSource target,
        bool verify,
        IProgress<WipeProgress>? progress,
        CancellationToken ct,
        int blockSize = DefaultBlockSize)
    {
        if (!target.CanWrite)
            throw new InvalidOperationException("Ziel ist nur lesbar geöffnet.");

        int sector = Math.Max(1, target.SectorSize);
        // Rounds the block down to whole sectors but never below one sector: with 4096-byte
        // sectors, 10000 becomes 8192 and 100 becomes 4096.
        blockSize = Math.Max(sector, blockSize / sector * sector);

        // With a length of zero, the probe writes nothing and neither loop runs.
        long length = target.Length;
        var buffer = new byte[blockSize];

        var writeErrors = new List<BadRange>();
        var verifyErrors = new List<BadRange>();
        var clock = Stopwatch.StartNew();
        long pos = 0;
        bool cancelled = false;
        var lastReport = TimeSpan.Zero;
        // Nur fortlaufende Fehler zählen. Ein einzelner abgelehnter Block lässt den Lauf
        // weiterlaufen; erst StallLimit vollständig abgelehnte Blöcke in Folge brechen ab.
        var failStreak = 0;

        // Schreibschutz feststellen, ehe der Lauf Stunden läuft: Ein Probeblock am Anfang
        // muss zurückgelesen auch wirklich auf der Platte stehen.
        if (!ct.IsCancellationRequested)
            ProbeWrite(target, (int)Math.Min(blockSize, length), sector);

        while (pos < length)
        {
            // Cancellation is checked only between blocks; a block already started is finished.
            if (ct.IsCancellationRequested)
            {
                cancelled = true;
                break;
            }

            int count = (int)Math.Min(blockSize, length - pos);
            try
            {
                target.Write(pos, buffer.AsSpan(0, count));
                failStreak = 0;
            }
            catch (UnauthorizedAccessException ex)
            {
                // A denied write ends the run at any position, without the stall count.
                throw new WipeRefusedException(pos,
                    "Windows verweigert das Schreiben auf die Platte: " + ex.Message, ex);
            }
            catch (IOException ex)
            {
                // Nimmt die Platte schon am Anfang keinen einzigen Sektor an, ist das kein
                // einzelner fehlerhafter Bereich, sondern eine Sperre: dann sofort abbrechen.
                if (pos == 0 && !CanWriteAnySector(target, count, sector, buffer))
                    throw new WipeRefusedException(0,
                        "Die Platte nimmt keine Daten an: " + ex.Message, ex);

                // Den Block sektorweise nachsetzen, damit ein einzelner fehlender
                // Bereich nicht den ganzen Block mitnimmt.
                long before = Sum(writeErrors);
                WriteSectors(target, pos, count, sector, buffer, writeErrors);

                // Wurde der ganze Block abgelehnt, zählt das als Fehlschlag in Folge.
                failStreak = Sum(writeErrors) - before >= count ? failStreak + 1 : 0;
                if (failStreak >= StallLimit)
                    throw new WipeRefusedException(pos,
                        $"Ab Byte {pos:N0} nimmt die Platte keine Daten mehr an: {ex.Message}", ex);
            }

            // Advances past failed sectors too, so WrittenBytes includes bytes recorded in
            // writeErrors.
            pos += count;
            Report(progress, WipeStage.Writing, pos, length, clock, writeErrors, ref lastReport);
        }

        // Flush errors are ignored; the verification pass shows whether the data landed.
        try { target.Flush(); } catch (IOException) { }

        var writeTime = clock.Elapsed;
        // This final report is not throttled, so the last state always reaches the listener.
        progress?.Report(new WipeProgress(WipeStage.Writing, pos, length, writeTime, Sum(writeErrors)));

        // ── Verifikation ──────────────────────────────────────────────
        long verified = 0;
        var verifyTime = TimeSpan.Zero;
        // A cancelled write pass skips verification entirely.
        if (verify && !cancelled)
        {
            clock.Restart();
            lastReport = TimeSpan.Zero;
            var check = new byte[blockSize];

            while (verified < length)
            {
                if (ct.IsCancellationRequested) { cancelled = true; break; }

                int count = (int)Math.Min(blockSize, length - verified);
                var span = check.AsSpan(0, count);

                bool fastOk;
                // The whole block is read once; only on a short read, a nonzero byte or an error
                // is it rechecked per sector, so errors are recorded at sector granularity.
                try { fastOk = target.Read(verified, span) == count && !span.ContainsAnyExcept((byte)0); }
                catch (IOException) { fastOk = false; }

                if (!fastOk)
                    VerifySectors(target, verified, count, sector, verifyErrors);

                // Advances even when sectors failed, so VerifiedBytes counts checked bytes, not
                // clean ones.
                verified += count;
                Report(progress, WipeStage.Verifying, verified, length, clock, verifyErrors, ref lastReport);
            }

            verifyTime = clock.Elapsed;
            progress?.Report(new WipeProgress(WipeStage.Verifying, verified, length, verifyTime, Sum(verifyErrors)));
        }

        return new WipeOutcome(length, pos, writeErrors, verify, verified, verifyErrors,
            writeTime, verifyTime, cancelled);
    }

    /// <summary>
    /// Lässt sich unter den ersten (höchstens sechzehn) Sektoren überhaupt einer beschreiben?
    /// Entscheidet an der Spitze, ob ein Schreibfehler einen einzelnen fehlerhaften Bereich
    /// meint oder eine Sperre der ganzen Platte.
    /// </summary>
    private static bool CanWriteAnySector(IByteSource target, int count, int sector, byte[] zeros)
    {
        // At most sixteen single-sector writes of zeros, starting at offset 0.
        for (int at = 0; at < Math.Min(count, 16 * sector); at += sector)
            try { target.Write(at, zeros.AsSpan(0, sector)); return true; }
            catch (IOException) { }
        return false;
    }

    /// <summary>
    /// Schreibt einmal Zufallsdaten an den Anfang, liest sie zurück und bricht ab, wenn
    /// höchstens die Hälfte der Sektoren das Geschriebene enthält.
    /// </summary>
    private static void ProbeWrite(IByteSource target, int count, int sector)
    {
        var probe = new byte[count];
        RandomNumberGenerator.Fill(probe);

        try
        {
            // The random probe lands on the first block, which the write loop then overwrites with
            // zeros.
            target.Write(0, probe);
            target.Flush();
        }
        catch (UnauthorizedAccessException ex)
        {
            throw new WipeRefusedException(0,
                "Windows verweigert das Schreiben auf die Platte: " + ex.Message, ex);
        }
        catch (IOException ex)
        {
            // A WipeRefusedException caught here is passed on unchanged; any other IOException
            // leaves the decision to the write loop.
            if (ex is WipeRefusedException)
                throw;
            return;
        }

        var readBack = new byte[count];
        int read;
        try { read = target.Read(0, readBack); }
        catch (IOException) { return; }

        int matching = 0;
        // A trailing partial sector is not compared.
        int sectors = read / sector;
        for (int i = 0; i < sectors; i++)
        {
            if (readBack.AsSpan(i * sector, sector).SequenceEqual(probe.AsSpan(i * sector, sector)))
                matching++;
        }

        // Aborts when half or fewer sectors hold the probe: 1024 matching out of 2048 throws, 1025
        // passes. With no whole sector read back, the check is skipped.
        if (sectors > 0 && matching * 2 <= sectors)
            throw new WipeRefusedException(0,
                "Das Geschriebene kommt nicht auf der Platte an (zurückgelesen stehen noch die alten Daten).", null);
    }

    private static void WriteSectors(IByteSource target, long start, int count, int sector, byte[] zeros, List<BadRange> errors)
    {
        for (int at = 0; at < count; at += sector)
        {
            // The last piece of a block may be shorter than a sector.
            try { target.Write(start + at, zeros.AsSpan(0, Math.Min(sector, count - at))); }
            catch (IOException) { Add(errors, start + at, Math.Min(sector, count - at)); }
        }
    }

    private static void VerifySectors(IByteSource target, long start, int count, int sector, List<BadRange> errors)
    {
        var check = new byte[sector];
        for (int at = 0; at < count; at += sector)
        {
            int size = Math.Min(sector, count - at);
            var span = check.AsSpan(0, size);

            bool ok;
            try { ok = target.Read(start + at, span) == size && !span.ContainsAnyExcept((byte)0); }
            catch (IOException) { ok = false; }

            if (!ok)
                Add(errors, start + at, size);
        }
    }

    /// <summary>Hängt einen Bereich an und verschmilzt ihn mit dem letzten, wenn sie aneinanderstoßen.</summary>
    internal static void Add(List<BadRange> ranges, long offset, long length)
    {
        if (ranges.Count > 0)
        {
            var last = ranges[^1];
            // Only the last range is merged, which is enough because offsets are added in
            // ascending order: (0, 512) followed by 512 and 512 becomes (0, 1024).
            if (last.Offset + last.Length == offset)
            {
                ranges[^1] = last with { Length = last.Length + length };
                return;
            }
        }
        ranges.Add(new BadRange(offset, length));
    }

    private static long Sum(List<BadRange> ranges) => ranges.Sum(r => r.Length);

    private static void Report(IProgress<WipeProgress>? progress, WipeStage stage, long done, long total,
        Stopwatch clock, List<BadRange> errors, ref TimeSpan last)
    {
        // Reports at most once every 250 ms.
        if (progress is null || clock.Elapsed - last < TimeSpan.FromMilliseconds(250))
            return;

        last = clock.Elapsed;
        progress.Report(new WipeProgress(stage, done, total, clock.Elapsed, Sum(errors)));
    }
}

/// <summary>
/// Geschätzter Formfaktor einer Platte anhand der gemeldeten Angabe, von Bus, Medium und Modell.
/// </summary>
public static partial class FormFactors
{
    // Modellreihen, die als 2,5-Zoll-Laufwerke (Notebook-Platten) gebaut wurden.
    [GeneratedRegex(@"^(WDC\s+)?WD\d+(B|L|J|S)[A-Z]{2,3}|^ST\d+(LM|LX|LT)\d*|^ST9\d+|^(HGST\s+|Hitachi\s+)?HT[SECJ]\d+|^(TOSHIBA\s+)?(MK\d+G|MQ0\d)|^(SAMSUNG\s+)?HM\d+|^(FUJITSU\s+)?MH[VWYZ]|^(FUJITSU\s+)?MJA",
        RegexOptions.IgnoreCase)]
    private static partial Regex Laptop25();

    /// <summary>
    /// The enum's default value means no form factor was reported.
    /// </summary>
    public static bool IsReported(WipeDisk disk) => disk.FormFactor != default;

    /// <summary>Formfaktor aus ATA-IDENTIFY-Wort 168.</summary>
    public static DiskFormFactor FromAta(int? word168) => word168 switch
    {
        1 or 2 => DiskFormFactor.Inch35,
        3 => DiskFormFactor.Inch25,
        4 or 5 => DiskFormFactor.Inch18,
        _ => DiskFormFactor.Unknown,
    };

    public static DiskFormFactor Of(WipeDisk disk)
    {
        if (disk.FormFactor != default)
            return disk.FormFactor;
        if (disk.Bus.Equals("NVMe", StringComparison.OrdinalIgnoreCase))
            return DiskFormFactor.Card;
        if (disk.Media.Equals("SSD", StringComparison.OrdinalIgnoreCase))
            return DiskFormFactor.Inch25;
        // Leading whitespace is trimmed because the patterns are anchored at the start. Models
        // that do not match fall back to 3.5 inch.
        return Laptop25().IsMatch(disk.Model.Trim()) ? DiskFormFactor.Inch25 : DiskFormFactor.Inch35;
    }

    /// <summary>
    /// Anything other than 3.5 inch counts as small, including Card and Unknown.
    /// </summary>
    public static bool IsSmall(DiskFormFactor formFactor) => formFactor != DiskFormFactor.Inch35;
}

public sealed record WipeCheckProgress(
    int Done,
    int Total,
    long BytesRead);
