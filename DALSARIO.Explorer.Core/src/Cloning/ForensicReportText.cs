using System.Globalization;
using System.Text;
using DALSARIO.Explorer.Core.Storage;

namespace DALSARIO.Explorer.Core.Cloning;

/// <summary>Der Bericht einer forensischen Sicherung als Text, neben die Abbilddateien gelegt.</summary>
public static class ForensicReportText
{
    public static string Build(ForensicRecord record, DiskInfo disk)
    {
        // A fixed German culture keeps number and date formatting independent of the machine. For
        // example, 1234567 is written as 1.234.567.
        var c = CultureInfo.GetCultureInfo("de-DE");
        var s = record.Source;
        var text = new StringBuilder();
        // Labels are padded to 22 characters; a longer label would run into its value without a
        // space.
        void Line(string label, object? value) => text.AppendLine(string.Create(c, $"{label,-22}{value}"));

        text.AppendLine("Forensische Sicherung – Prüfprotokoll");
        text.AppendLine();
        text.AppendLine("Fall");
        Line("Aktenzeichen:", record.Case.CaseNumber);
        Line("Beweismittel:", record.Case.EvidenceNumber);
        Line("Bearbeiter:", record.Case.Examiner);
        Line("Beschreibung:", record.Case.Description);
        text.AppendLine();
        text.AppendLine("Quelle");
        Line("Datenträger:", s.DiskNumber);
        Line("Modell:", s.Model);
        Line("Seriennummer:", s.SerialNumber);
        Line("Anschluss:", s.BusType);
        // A sector size of 0 is treated as 1 to avoid division by zero.
        Line("Größe:", $"{s.Size:N0} Bytes ({s.Size / Math.Max(1, s.SectorSize):N0} Sektoren zu {s.SectorSize} Bytes)");
        Line("Partitionsstil:", s.PartitionStyle);
        Line("Offline genommen:", s.TakenOffline ? "ja" : "nein");
        foreach (var p in disk.Partitions)
            Line($"Partition {p.Number}:", $"ab {p.Offset:N0}, {p.Size:N0} Bytes"
                + (p.DriveLetter is { } letter ? $", {letter}:" : "") + (p.FileSystem.Length > 0 ? $", {p.FileSystem}" : "")
                + (p.Label.Length > 0 ? $", „{p.Label}“" : ""));
        text.AppendLine();
        text.AppendLine("Abbild");
        foreach (var file in record.Files)
            Line("Datei:", file);
        Line("Teilgröße:", record.SegmentSize > 0 ? $"{record.SegmentSize:N0} Bytes" : "ungeteilt");
        // zzz appends the UTC offset so the times stay unambiguous.
        Line("Begonnen:", record.StartedAt.ToString("dd.MM.yyyy HH:mm:ss zzz", c));
        Line("Beendet:", record.FinishedAt.ToString("dd.MM.yyyy HH:mm:ss zzz", c));
        Line("Programm:", $"{record.Tool} {record.ToolVersion}");
        Line("Computer:", record.Computer);
        Line("Betriebssystem:", record.OsVersion);
        text.AppendLine();
        text.AppendLine("Prüfsummen beim Lesen der Quelle");
        Line("MD5:", record.Hashes.Md5);
        Line("SHA-1:", record.Hashes.Sha1);
        Line("SHA-256:", record.Hashes.Sha256);
        text.AppendLine();
        text.AppendLine("Prüfung des Abbilds");
        if (record.VerifyHashes is { } verify)
        {
            Line("MD5:", verify.Md5);
            Line("SHA-1:", verify.Sha1);
            Line("SHA-256:", verify.Sha256);
        }
        // null means no verification took place, which is reported separately from a mismatch.
        Line("Ergebnis:", record.Verified switch
        {
            true => "Abbild stimmt mit der Quelle überein",
            false => "ABWEICHUNG: Das Abbild stimmt nicht mit der Quelle überein",
            null => "nicht geprüft",
        });
        text.AppendLine();
        text.AppendLine("Unlesbare Stellen (im Abbild mit Nullen gefüllt)");
        if (record.BadRanges.Count == 0)
            text.AppendLine("keine");
        foreach (var bad in record.BadRanges)
            Line("Bereich:", $"ab {bad.Offset:N0}, {bad.Length:N0} Bytes (Sektor {bad.Offset / Math.Max(1, s.SectorSize):N0})");
        // BadSpots may be null and is then treated as empty.
        foreach (var spot in record.BadSpots ?? [])
            Line(spot.Partition is { } number ? $"Partition {number}:" : "Ohne Partition:", $"ab {spot.Offset:N0}, {spot.Length:N0} Bytes"
                + (spot.Files.Count > 0 ? ": " + string.Join(", ", spot.Files) : ""));
        return text.ToString();
    }
}
