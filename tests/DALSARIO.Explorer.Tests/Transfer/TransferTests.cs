/*
 * Runs the transfer pipeline on real temp folders. TransferScanner.Scan builds a scan of a source
 * tree, MarkDuplicates then compares it with itself and an optional target, and TransferCopier
 * copies a chosen subset and writes a report; TransferRules and MediaInfoReader are checked on
 * their own. The duplicate tests always call Scan before MarkDuplicates, and the copy tests feed
 * the scan's entries back into the copier.
 */
using System.Buffers.Binary;
using DALSARIO.Explorer.Core.Transfer;

namespace DALSARIO.Explorer.Tests.Transfer;

public class TransferTests
{
    [Fact]
    public void ClassifyTellsSystemTempAndDocumentsApart()
    {
        // Paths are relative and backslash-separated, and systemRoot marks a scan of a system
        // drive. Under it, Windows files and pagefile.sys are expected as System, a docx under
        // Temp as Caches and one under Documents as Documents.
        Assert.Equal(TransferReason.System, TransferRules.Classify(@"Windows\System32\kernel32.dll", 700_000, systemRoot: true));
        Assert.Equal(TransferReason.System, TransferRules.Classify("pagefile.sys", 1L << 30, systemRoot: true));
        Assert.Equal(TransferReason.Caches, TransferRules.Classify(@"Users\Anna\AppData\Local\Temp\bericht.docx", 5000, systemRoot: true));
        // The ~$ prefix makes a small docx Junk even outside a system root, and an unknown
        // extension gives Unsure.
        Assert.Equal(TransferReason.Junk, TransferRules.Classify(@"Projekte\~$bericht.docx", 162, systemRoot: false));
        Assert.Equal(TransferReason.Documents, TransferRules.Classify(@"Users\Anna\Documents\Brief.docx", 5000, systemRoot: true));
        Assert.Equal(TransferReason.Unsure, TransferRules.Classify(@"Daten\notizen.xyz", 100, systemRoot: false));
    }

    [Fact]
    public void DecisionOfKeepsAsksOrSkipsEachReason()
    {
        TransferReason[] keep = [TransferReason.Documents, TransferReason.Photos, TransferReason.Videos, TransferReason.Music,
            TransferReason.Mail, TransferReason.Bookmarks, TransferReason.OwnFiles, TransferReason.Databases, TransferReason.Archives];
        TransferReason[] unsure = [TransferReason.Unsure, TransferReason.Programs, TransferReason.OutlookOffline];
        // Every enum value is walked, so any reason in neither list must map to Skip.
        foreach (var reason in Enum.GetValues<TransferReason>())
        {
            var expected = keep.Contains(reason) ? TransferDecision.Keep
                : unsure.Contains(reason) ? TransferDecision.Unsure : TransferDecision.Skip;
            Assert.True(expected == TransferRules.DecisionOf(reason), $"{reason}: {TransferRules.DecisionOf(reason)}");
        }
    }

    [Fact]
    public void MarkDuplicatesKeepsOneOfTwoEqualFiles()
    {
        using var temp = new TempFolder();
        var original = temp.File("source/Brief.docx", "gleicher Inhalt");
        var copy = temp.File("source/Brief (1).docx", "gleicher Inhalt");
        // Both contents are 15 characters long, so this file matches the pair in size but not in
        // bytes and must stay unmarked.
        temp.File("source/Anderes.docx", "anderer Inhalt!");
        var scan = TransferScanner.Scan(Path.Combine(temp.Path, "source"), null, CancellationToken.None);

        TransferScanner.MarkDuplicates(scan, null, null, CancellationToken.None);

        // Exactly one entry may be marked: the (1) copy points at the plain name, and its reason
        // and decision become Duplicate and Skip.
        var marked = Assert.Single(scan.Entries, e => e.DuplicateOf is not null);
        Assert.Equal((copy, original, TransferReason.Duplicate, TransferDecision.Skip),
            (marked.Path, marked.DuplicateOf, marked.Reason, marked.Decision));
    }

    [Fact]
    public void MarkDuplicatesFindsFilesTheTargetAlreadyHolds()
    {
        using var temp = new TempFolder();
        temp.File("source/Brief.docx", "gleicher Inhalt");
        // The held copy sits in a subfolder of the target, not at the same relative path, yet it
        // is still expected to be found and named in DuplicateOf.
        var held = temp.File("target/Alt/Brief.docx", "gleicher Inhalt");
        var scan = TransferScanner.Scan(Path.Combine(temp.Path, "source"), null, CancellationToken.None);

        TransferScanner.MarkDuplicates(scan, Path.Combine(temp.Path, "target"), null, CancellationToken.None);

        var entry = Assert.Single(scan.Entries);
        Assert.Equal((TransferReason.AlreadyAtTarget, held), (entry.Reason, entry.DuplicateOf));
    }

    [Fact]
    public async Task CopyNeverOverwritesAndRecognisesWhatIsThere()
    {
        using var temp = new TempFolder();
        temp.File("source/a.txt", "neu");
        temp.File("source/b.txt", "gleich");
        temp.File("source/c.txt", "frisch");
        var target = temp.Folder("target");
        temp.File("target/a.txt", "alt");
        temp.File("target/b.txt", "gleich");
        var scan = TransferScanner.Scan(Path.Combine(temp.Path, "source"), null, CancellationToken.None);
        // Entries are sorted ordinally so the results line up with a, b and c by index.
        var entries = scan.Entries.OrderBy(e => e.RelativePath, StringComparer.Ordinal).ToList();

        var results = await TransferCopier.CopyAsync(scan, entries, target, null, CancellationToken.None);

        // a clashes with different content and is renamed, b matches byte for byte and is left
        // alone, and c is new and copied.
        Assert.Equal([CopyOutcome.Renamed, CopyOutcome.AlreadyThere, CopyOutcome.Copied], results.Select(r => r.Outcome));
        // The renamed copy is expected to get the suffix (2), not (1).
        Assert.Equal(Path.Combine(target, "a (2).txt"), results[0].Target);
        Assert.Equal(("alt", "neu", "frisch"), (File.ReadAllText(Path.Combine(target, "a.txt")),
            File.ReadAllText(Path.Combine(target, "a (2).txt")), File.ReadAllText(Path.Combine(target, "c.txt"))));
        // The copy is expected to keep the source's last write time.
        Assert.Equal(entries[2].ModifiedUtc, File.GetLastWriteTimeUtc(Path.Combine(target, "c.txt")));
        // No file with the .dalsario-umzug extension may remain in the target once copying is
        // done.
        Assert.Empty(Directory.GetFiles(target, "*.dalsario-umzug"));
    }

    [Fact]
    public async Task ReportNamesWhatWasCopiedAndWhatWasLeft()
    {
        using var temp = new TempFolder();
        temp.File("source/Brief.docx", "Brief");
        temp.File("source/desktop.ini", "[.ShellClassInfo]");
        // The target folder is only a path here and is never created by the test, so the copier
        // must create it.
        var target = Path.Combine(temp.Path, "target");
        var scan = TransferScanner.Scan(Path.Combine(temp.Path, "source"), null, CancellationToken.None);
        // Keep entries are copied and the rest are passed as left, so desktop.ini ends up in the
        // report's not-taken section.
        var chosen = scan.Entries.Where(e => e.Decision == TransferDecision.Keep).ToList();
        var left = scan.Entries.Except(chosen).ToList();
        var results = await TransferCopier.CopyAsync(scan, chosen, target, null, CancellationToken.None);

        // The lambda supplies the label for each reason, and the time argument sets the report's
        // file name, with 7:05 becoming 0705.
        var report = TransferCopier.WriteReport(scan, target, results, left, r => "Grund " + r,
            new DateTime(2026, 12, 14, 7, 5, 0));

        Assert.Equal(Path.Combine(target, "Zusammenräumen 2026-12-14 0705.txt"), report);
        var text = File.ReadAllText(report);
        Assert.Contains("Kopiert und geprüft:   1 Dateien", text);
        Assert.Contains("Nicht mitgenommen:     1 Dateien", text);
        // The desktop.ini entry is counted under the label Grund Junk, so the scan classifies it
        // as Junk.
        Assert.Matches(@"  Grund Junk\s+1 Dateien", text);
        Assert.Contains("Kopierte Dateien" + Environment.NewLine + "  Brief.docx", text);
    }

    [Fact]
    public void MediaDateComesFromTheVideoHeaderOrTheName()
    {
        using var temp = new TempFolder();
        var created = new DateTime(2021, 5, 4, 10, 20, 30, DateTimeKind.Utc);
        // mvhd is an 8-byte box header plus a 100-byte body. Version and flags take body bytes 0
        // to 3, so the 32-bit creation time goes at offset 12, counted in seconds since 1904 as
        // MP4 defines.
        var mvhd = new byte[8 + 100];
        BinaryPrimitives.WriteUInt32BigEndian(mvhd, (uint)mvhd.Length);
        "mvhd"u8.CopyTo(mvhd.AsSpan(4));
        BinaryPrimitives.WriteUInt32BigEndian(mvhd.AsSpan(12), (uint)(created - new DateTime(1904, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds);
        byte[] ftyp = [0, 0, 0, 16, .. "ftypisom"u8, 0, 0, 0, 0];
        // The moov size fits in its last byte, 8 + 108 = 116, so the three leading size bytes stay
        // zero.
        byte[] moov = [0, 0, 0, (byte)(8 + mvhd.Length), .. "moov"u8, .. mvhd];
        var video = Path.Combine(temp.Path, "clip.mp4");
        File.WriteAllBytes(video, [.. ftyp, .. moov]);
        // The photo holds plain text, so there is no EXIF date and the date must come from the
        // name.
        var photo = temp.File("IMG_20200607_1234.jpg", "kein EXIF");

        // The date read from the video header is expected in local time.
        Assert.Equal(new MediaInfo(created.ToLocalTime(), MediaDateSource.Video, null), MediaInfoReader.Read(video, DateTime.UtcNow));
        // The date taken from the name keeps only the day, so the time part is dropped to
        // midnight.
        Assert.Equal(new MediaInfo(new DateTime(2020, 6, 7), MediaDateSource.FileName, null), MediaInfoReader.Read(photo, DateTime.UtcNow));
    }
}
