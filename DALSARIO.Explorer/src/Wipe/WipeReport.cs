/*
 * Builds three HTML reports from wipe records: a protocol for one set of disks, a job report for a
 * job with several disks, and a plain list. Each report method appends headings and tables to a
 * StringBuilder and then hands the title, header and body to Fill, which substitutes them into an
 * embedded template that is loaded once and cached. All visible text comes from
 * DalsarioTexts.Instance by key, and every value that is not prebuilt markup passes through E for
 * HTML encoding. SaveAsync writes the finished HTML and then tries to render a PDF beside it with
 * a headless Edge process.
 */
using System.IO;
using System.Text;
using DALSARIO.Explorer.Core.FileSystem;
using DALSARIO.Explorer.Core.Smart;
using DALSARIO.Explorer.Core.Wipe;
using Dalsario.Design;

namespace DALSARIO.Explorer.Wipe;

/// <summary>Löschprotokoll, Auftragsbericht und Löschliste als HTML, auf Wunsch zusätzlich als PDF.</summary>
internal static class WipeReport
{
    /// <summary>
    /// Template text is loaded lazily on the first Fill call and reused for every later report.
    /// </summary>
    private static string? _template;

    public static string Protocol(IReadOnlyList<WipeRecord> records)
    {
        var texts = DalsarioTexts.Instance;
        // Customer, reference, operator, computer and tool below come from the first record only,
        // so records must not be empty; an empty list throws here before any markup is built.
        var first = records[0];
        var body = new StringBuilder();
        body.Append("    <h1>").Append(E(texts["Loeschen.Bericht.Titel"])).AppendLine("</h1>");
        body.Append("    <div class=\"highlight-box small\">").Append(E(Summary(records))).AppendLine("</div>");
        body.Append("    <h2>1. ").Append(E(texts["Loeschen.Bericht.Auftrag"])).AppendLine("</h2>");
        body.AppendLine("    <table class=\"kv\"><tbody>");
        Row(body, texts["Loeschen.Bericht.Kunde"], first.Customer);
        Row(body, texts["Loeschen.Bericht.Referenz"], first.Reference);
        Row(body, texts["Loeschen.Bericht.Bearbeiter"], first.Operator);
        // The period runs from the earliest Started to the latest Finished over all records, not
        // just the first one.
        Row(body, texts["Loeschen.Bericht.Datum"], Time(records.Min(r => r.Started)) + " – " + Time(records.Max(r => r.Finished)));
        Row(body, texts["Loeschen.Bericht.Rechner"], first.Computer);
        Row(body, texts["Loeschen.Bericht.Werkzeug"], first.Tool);
        Row(body, texts["Loeschen.Bericht.Anzahl"], records.Count.ToString("N0", System.Globalization.CultureInfo.CurrentCulture));
        body.AppendLine("    </tbody></table>");
        body.Append("    <h2>2. ").Append(E(texts["Loeschen.Bericht.Datentraeger"])).AppendLine("</h2>");
        // Disk headings are numbered 2.1, 2.2 and so on, using the invariant culture, so the
        // section number stays in the same format whatever the user's culture.
        for (var i = 0; i < records.Count; i++)
            AppendDisk(body, records[i], "2." + (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture));
        // A single SSD note is added when at least one disk's media is "SSD", compared
        // case-insensitively, and it is not repeated per disk.
        if (records.Any(r => r.Disk.Media.Equals("SSD", StringComparison.OrdinalIgnoreCase)))
            body.Append("    <div class=\"section-footer\">").Append(E(texts["Loeschen.Bericht.SsdHinweis"])).AppendLine("</div>");
        body.Append("    <h2>3. ").Append(E(texts["Loeschen.Bericht.Bestaetigung"])).AppendLine("</h2>");
        body.Append("    <p>").Append(E(texts["Loeschen.Bericht.BestaetigungText"])).AppendLine("</p>");
        body.Append("    <div class=\"signature\"><div class=\"small\">").Append(E(texts["Loeschen.Bericht.OrtDatum"])).Append("</div><div class=\"small\">").Append(E(texts["Loeschen.Bericht.Unterschrift"])).AppendLine("</div></div>");
        // The header date is the local date of the first record's start, while JobProtocol and
        // List use the current date.
        var head = texts.Format("Loeschen.Bericht.Kopf", first.Started.ToLocalTime().ToString("d", System.Globalization.CultureInfo.CurrentCulture));
        // The raw title and header are passed here because Fill encodes them itself; encoding them
        // first would encode them twice.
        return Fill(texts["Loeschen.Bericht.Titel"], head, body.ToString());
    }

    /// <summary>
    /// Writes one disk block with its own key/value table. Protocol uses it with headings 2.x and
    /// JobProtocol with 3.x. Row shows empty values as "–".
    /// </summary>
    private static void AppendDisk(StringBuilder body, WipeRecord r, string heading)
    {
        var texts = DalsarioTexts.Instance;
        body.AppendLine("    <div class=\"disk\">");
        body.Append("    <h3>").Append(E(heading)).Append(' ').Append(E(r.Disk.Model)).Append(" · ").Append(E(r.Disk.SerialNumber)).AppendLine("</h3>");
        body.AppendLine("    <table class=\"kv\"><tbody>");
        Row(body, texts["Loeschen.Bericht.Modell"], r.Disk.Model);
        Row(body, texts["Loeschen.Bericht.Seriennummer"], r.Disk.SerialNumber);
        Row(body, texts["Loeschen.Bericht.Nummer"], Number(r));
        // The Windows serial number is listed only when it is non-empty and differs, ignoring
        // case, from the disk's own serial number.
        if (r.Disk.WindowsSerialNumber.Length > 0 && !r.Disk.WindowsSerialNumber.Equals(r.Disk.SerialNumber, StringComparison.OrdinalIgnoreCase))
            Row(body, texts["Loeschen.Bericht.SeriennummerWindows"], r.Disk.WindowsSerialNumber);
        if (r.Disk.Firmware.Length > 0)
            Row(body, texts["Loeschen.Bericht.Firmware"], r.Disk.Firmware);
        // A disk not on USB shows its bus. A USB disk whose own interface is known gets the "via
        // USB" text formatted with that interface. Any other USB disk gets the generic adapter
        // text.
        var port = !r.Disk.ViaUsb ? r.Disk.Bus
            : r.Disk.OwnInterface.Length > 0 ? texts.Format("Loeschen.Bericht.UeberUsb", r.Disk.OwnInterface)
            : texts["Loeschen.Bericht.UsbAdapter"];
        Row(body, texts["Loeschen.Bericht.Anschluss"], port + " · " + r.Disk.Media);
        // Shows the formatted size, then the exact byte count with culture-specific group
        // separators, then the formatted sector size, all in one cell.
        Row(body, texts["Loeschen.Bericht.Groesse"], Size(r.Disk.Size) + " (" + r.Disk.Size.ToString("N0", System.Globalization.CultureInfo.CurrentCulture) + " Bytes, " + texts.Format("Loeschen.Bericht.Sektoren", r.Disk.SectorSize) + ")");
        Row(body, texts["Loeschen.Bericht.Bereich"], r.Target);
        Row(body, texts["Loeschen.Bericht.Smart"], SmartText(r.Smart));
        Row(body, texts["Loeschen.Bericht.Verfahren"], r.Method);
        // A record with capture data shows the capture date, its check line and an optional note
        // in place of the wipe time row. The verdict text key is built from "Erfassen.Urteil."
        // plus the verdict.
        if (r.Capture is { } capture)
        {
            Row(body, texts["Erfassen.Bericht.Datum"], r.Finished.ToLocalTime().ToString("d", System.Globalization.CultureInfo.CurrentCulture));
            Row(body, texts["Erfassen.Bericht.Erfassung"], texts.Format("Erfassen.Bericht.ErfassungText",
                Time(capture.CheckedAt), capture.Share.ToString("P0", System.Globalization.CultureInfo.CurrentCulture), capture.Blocks,
                texts["Erfassen.Urteil." + capture.Verdict]));
            if (capture.Note.Length > 0)
                Row(body, texts["Erfassen.Bericht.Anmerkung"], capture.Note);
        }
        else
            Row(body, texts["Loeschen.Bericht.Zeit"], Time(r.Started) + " – " + Time(r.Finished) + " (" + Duration(r.Duration) + ")");
        // Only Erased gets the "ok" style. Failed and every other result are styled as
        // "problem". ResultText is encoded here because RowHtml inserts its value unencoded.
        RowHtml(body, texts["Loeschen.Bericht.Ergebnis"], $"<span class=\"{(r.Result == WipeResult.Erased ? "ok" : "problem")}\">{E(ResultText(r))}</span>");
        // The bad-area row appears only when some bytes were bad; zero adds no row.
        if (r.BadBytes > 0)
            Row(body, texts["Loeschen.Bericht.Fehlerstellen"], Size(r.BadBytes));
        if (r.Error is { Length: > 0 })
            Row(body, texts["Loeschen.Bericht.Fehler"], r.Error);
        // A null mark is shown as the "no marking" text rather than as the "–" that Row uses for
        // empty strings.
        Row(body, texts["Loeschen.Bericht.Kennzeichnung"], r.Mark ?? texts["Loeschen.Bericht.KeineKennzeichnung"]);
        body.AppendLine("    </tbody></table>");
        body.AppendLine("    </div>");
    }

    /// <summary>Der Auftragsbericht: für einen Auftrag mit mehreren Datenträgern.</summary>
    /// <remarks>Kopf aus Kunde, Anschrift, Ansprechperson und Auftragsnummer.
    /// Bearbeiter, Rechner und Werkzeug stehen im Auftrag einmal; die
    /// Datenträgerabschnitte führen diese Felder nicht.
    /// Unter der Übersicht stehen die Datenträger, die weder geprüft gelöscht
    /// noch zum Vernichten gekennzeichnet sind.</remarks>
    public static string JobProtocol(WipeJob job, WipeCustomer? customer, IReadOnlyList<WipeRecord> records)
    {
        var texts = DalsarioTexts.Instance;
        var body = new StringBuilder();
        body.Append("    <h1>").Append(E(texts.Format("Auftrag.Bericht.Titel", job.Number))).AppendLine("</h1>");
        // The three counts split every record into exactly one group: Erased counts as passed,
        // Failed as to destroy, and every other result as unsuitable. So passed + destroy +
        // unsuitable always equals records.Count.
        var passed = records.Count(r => r.Result == WipeResult.Erased);
        var destroy = records.Count(r => r.Result == WipeResult.Failed);
        var unsuitable = records.Count(r => r.Result is not (WipeResult.Erased or WipeResult.Failed));
        body.Append("    <div class=\"highlight-box small\">").Append(E(texts.Format(
            "Auftrag.Bericht.Zusammenfassung", records.Count, passed, destroy, unsuitable))).AppendLine("</div>");
        body.Append("    <h2>1. ").Append(E(texts["Loeschen.Bericht.Auftrag"])).AppendLine("</h2>");
        body.AppendLine("    <table class=\"kv\"><tbody>");
        // A missing customer gives an empty name, which Row renders as "–". Address and contact
        // rows are left out entirely in that case.
        Row(body, texts["Loeschen.Bericht.Kunde"], customer?.Name ?? "");
        if (customer?.Address is { Length: > 0 })
            Row(body, texts["Auftrag.Bericht.Anschrift"], customer.Address.ReplaceLineEndings(", "));
        if (customer?.Contact is { Length: > 0 })
            Row(body, texts["Auftrag.Bericht.Ansprechperson"], customer.Contact);
        Row(body, texts["Auftrag.Bericht.Nummer"], job.Number);
        if (job.Title.Length > 0)
            Row(body, texts["Auftrag.Bericht.Bezeichnung"], job.Title);
        // The job's operator comes first, then each record's operator. Empty names are dropped and
        // duplicates are removed ignoring case, so job "A" with records "a" and "B" gives two
        // names.
        Row(body, texts["Loeschen.Bericht.Bearbeiter"], Distinct(records.Select(r => r.Operator).Prepend(job.Operator)));
        // Min and Max throw on an empty list, so this report also needs at least one record.
        Row(body, texts["Loeschen.Bericht.Datum"], Time(records.Min(r => r.Started)) + " – " + Time(records.Max(r => r.Finished)));
        Row(body, texts["Auftrag.Bericht.Rechner"], Distinct(records.Select(r => r.Computer)));
        Row(body, texts["Loeschen.Bericht.Werkzeug"], Distinct(records.Select(r => r.Tool)));
        Row(body, texts["Loeschen.Bericht.Anzahl"], records.Count.ToString("N0", System.Globalization.CultureInfo.CurrentCulture));
        body.AppendLine("    </tbody></table>");
        body.Append("    <h2>2. ").Append(E(texts["Auftrag.Bericht.Uebersicht"])).AppendLine("</h2>");
        body.AppendLine("    <table class=\"list\"><thead><tr>");
        // Each column pairs a text key with a flag. Only the size column gets the "number" class.
        foreach (var (key, numeric) in new[] { ("Auftrag.Spalte.Nummer", false), ("Loeschen.Liste.Spalte.Modell", false),
            ("Loeschen.Liste.Spalte.Seriennummer", false), ("Loeschen.Liste.Spalte.Groesse", true),
            ("Loeschen.Liste.Spalte.Smart", false), ("Loeschen.Liste.Spalte.Ergebnis", false) })
            body.Append("      <th").Append(numeric ? " class=\"number\"" : "").Append('>').Append(E(texts[key])).AppendLine("</th>");
        body.AppendLine("    </tr></thead><tbody>");
        foreach (var r in records)
        {
            // The overview uses NominalSize, the rounded decimal figure, while the disk section
            // uses Size. A record without SMART data is shown as Unknown.
            body.Append("      <tr><td class=\"nowrap\">").Append(E(Number(r))).Append("</td><td>").Append(E(r.Disk.Model))
                .Append("</td><td class=\"nowrap\">").Append(E(r.Disk.SerialNumber)).Append("</td><td class=\"number nowrap\">").Append(E(NominalSize(r.Disk.Size)))
                .Append("</td><td>").Append(E(texts["Smart.Bewertung." + (r.Smart?.Assessment ?? SmartAssessment.Unknown)]))
                .Append("</td><td><span class=\"").Append(r.Result == WipeResult.Erased ? "ok" : "problem").Append("\">").Append(E(ResultText(r))).AppendLine("</span></td></tr>");
        }
        body.AppendLine("    </tbody></table>");
        // The footer appears only when there are unsuitable disks. It lists their display numbers,
        // using the same rule as the count at the top.
        if (unsuitable > 0)
            body.Append("    <div class=\"section-footer\">").Append(E(texts.Format("Auftrag.Bericht.Vernichten", unsuitable,
                string.Join(", ", records.Where(r => r.Result is not (WipeResult.Erased or WipeResult.Failed)).Select(Number)))))
                .AppendLine("</div>");
        body.Append("    <h2>3. ").Append(E(texts["Loeschen.Bericht.Datentraeger"])).AppendLine("</h2>");
        for (var i = 0; i < records.Count; i++)
            AppendDisk(body, records[i], "3." + (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture));
        if (records.Any(r => r.Disk.Media.Equals("SSD", StringComparison.OrdinalIgnoreCase)))
            body.Append("    <div class=\"section-footer\">").Append(E(texts["Loeschen.Bericht.SsdHinweis"])).AppendLine("</div>");
        body.Append("    <h2>4. ").Append(E(texts["Loeschen.Bericht.Bestaetigung"])).AppendLine("</h2>");
        body.Append("    <p>").Append(E(texts["Loeschen.Bericht.BestaetigungText"])).AppendLine("</p>");
        body.Append("    <div class=\"signature\"><div class=\"small\">").Append(E(texts["Loeschen.Bericht.OrtDatum"])).Append("</div><div class=\"small\">").Append(E(texts["Loeschen.Bericht.Unterschrift"])).AppendLine("</div></div>");
        // The header carries the current date, not the date of any record.
        var head = texts.Format("Auftrag.Bericht.Kopf", job.Number, DateTime.Now.ToString("d", System.Globalization.CultureInfo.CurrentCulture));
        return Fill(texts.Format("Auftrag.Bericht.Titel", job.Number), head, body.ToString());
    }

    /// <summary>Die nichtleeren einer Folge, ohne Doppelung, mit ", " verbunden.</summary>
    private static string Distinct(IEnumerable<string> values)
        => string.Join(", ", values.Where(v => v.Length > 0).Distinct(StringComparer.CurrentCultureIgnoreCase));

    /// <summary>
    /// The list takes any number of records; with none it still renders the heading and an empty
    /// table. An empty customer is replaced by the "all customers" text.
    /// </summary>
    public static string List(IReadOnlyList<WipeRecord> records, string customer)
    {
        var texts = DalsarioTexts.Instance;
        var body = new StringBuilder();
        body.Append("    <h1>").Append(E(texts["Loeschen.Liste.Titel"])).AppendLine("</h1>");
        body.Append("    <div class=\"highlight-box small\">").Append(E(texts.Format("Loeschen.Liste.Einleitung", records.Count, customer is { Length: > 0 } ? customer : texts["Loeschen.Liste.AlleKunden"]))).AppendLine("</div>");
        body.AppendLine("    <table class=\"list\"><thead><tr>");
        foreach (var column in new[] { "Datum", "Modell", "Seriennummer", "Groesse", "Stunden", "Smart", "Ergebnis", "Referenz" })
            body.Append("      <th").Append(column is "Groesse" or "Stunden" ? " class=\"number\"" : "").Append('>').Append(E(texts["Loeschen.Liste.Spalte." + column])).AppendLine("</th>");
        body.AppendLine("    </tr></thead><tbody>");
        // Rows are sorted by start time, oldest first. OrderBy is stable, so records with equal
        // times keep their input order.
        foreach (var r in records.OrderBy(r => r.Started))
        {
            body.Append("      <tr><td class=\"nowrap\">").Append(E(r.Started.ToLocalTime().ToString("d", System.Globalization.CultureInfo.CurrentCulture))).Append("</td><td>").Append(E(r.Disk.Model))
                .Append("</td><td class=\"nowrap\">").Append(E(r.Disk.SerialNumber)).Append("</td><td class=\"number nowrap\">").Append(E(Size(r.Disk.Size)))
                .Append("</td><td class=\"number\">").Append(E(r.Smart?.PowerOnHours?.ToString("N0", System.Globalization.CultureInfo.CurrentCulture) ?? "–"))
                .Append("</td><td>").Append(E(texts["Smart.Bewertung." + (r.Smart?.Assessment ?? SmartAssessment.Unknown)]))
                .Append("</td><td><span class=\"").Append(r.Result == WipeResult.Erased ? "ok" : "problem").Append("\">").Append(E(ResultText(r))).Append("</span></td><td>")
                .Append(E(r.Reference)).AppendLine("</td></tr>");
        }
        body.AppendLine("    </tbody></table>");
        body.Append("    <div class=\"section-footer\">").Append(E(texts["Loeschen.Liste.Fussnote"])).AppendLine("</div>");
        var head = texts.Format("Loeschen.Liste.Kopf", DateTime.Now.ToString("d", System.Globalization.CultureInfo.CurrentCulture));
        return Fill(texts["Loeschen.Liste.Titel"], head, body.ToString());
    }

    /// <summary>Schreibt HTML und PDF; das PDF erzeugt der bereits vorhandene Browser.</summary>
    /// <remarks>Ohne auffindbaren Browser bleibt das HTML allein als Beleg.</remarks>
    public static async Task<string?> SaveAsync(string html, string htmlPath)
    {
        // The target folder is created first, so saving into a new folder works; a folder that
        // already exists is left as it is.
        Directory.CreateDirectory(Path.GetDirectoryName(htmlPath)!);
        // UTF8Encoding(true) writes a byte order mark in front of the text.
        await File.WriteAllTextAsync(htmlPath, html, new UTF8Encoding(true));
        // The PDF goes next to the HTML with the same base name, so "report.html" becomes
        // "report.pdf".
        var pdf = Path.ChangeExtension(htmlPath, ".pdf");
        // Returns null whenever no PDF was produced. The HTML file written above stays in place
        // either way.
        return await HtmlToPdfAsync(htmlPath, pdf) ? pdf : null;
    }

    /// <summary>
    /// The text key is built from the result's enum name, for example "Loeschen.Ergebnis.Erased".
    /// </summary>
    public static string ResultText(WipeRecord r) => DalsarioTexts.Instance["Loeschen.Ergebnis." + r.Result];

    /// <summary>
    /// Returns the assessment followed by each SMART value that is present, joined with " · ". Null
    /// data gives only the Unknown text.
    /// </summary>
    public static string SmartText(WipeSmart? smart)
    {
        var texts = DalsarioTexts.Instance;
        if (smart is null)
            return texts["Smart.Bewertung.Unknown"];
        var parts = new List<string> { texts["Smart.Bewertung." + smart.Assessment] };
        if (smart.PowerOnHours is { } hours)
            parts.Add(texts.Format("Smart.Stunden", hours, hours / 24.0 / 365.25));
        if (smart.PowerCycles is { } cycles)
            parts.Add(texts.Format("Smart.Einschaltungen", cycles));
        if (smart.Temperature is { } temperature)
            parts.Add(texts.Format("Smart.Temperatur", temperature));
        if (smart.Wear is { } wear)
            parts.Add(texts.Format("Smart.Verschleiss", wear));
        // Reallocated sectors are shown even when the count is zero, while pending and
        // uncorrectable sectors appear only when above zero.
        if (smart.Reallocated is { } reallocated)
            parts.Add(texts.Format("Loeschen.Bericht.Neuzugewiesen", reallocated));
        if (smart.Pending is { } pending && pending > 0)
            parts.Add(texts.Format("Loeschen.Bericht.Schwebend", smart.Pending));
        if (smart.Uncorrectable is { } uncorrectable && uncorrectable > 0)
            parts.Add(texts.Format("Loeschen.Bericht.Unkorrigierbar", smart.Uncorrectable));
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// Used as a method group by JobProtocol to list the display numbers of unsuitable disks.
    /// </summary>
    public static string Number(WipeRecord r) => r.DisplayNumber;

    /// <summary>
    /// Uses decimal units, not binary ones. Sizes from 999 GB up are given in TB: below 9.95 TB
    /// they keep one decimal, so 4_000_787_030_016 bytes gives 4.0 and prints "4 TB". From 9.95 TB
    /// up they are whole numbers.
    /// </summary>
    public static string NominalSize(long bytes)
    {
        // Makerangabe nach dem Dezimalsystem, gerundet auf die sonst bekannten Größen
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        if (bytes >= 999_000_000_000L)
            return Math.Round(bytes / 1e12, bytes < 9_950_000_000_000L ? 1 : 0).ToString("0.#", culture) + " TB";
        // From 1 GB up to 999 GB the size is rounded to whole GB, so 500_107_862_016 bytes gives
        // "500 GB".
        if (bytes >= 1_000_000_000L)
            return Math.Round(bytes / 1e9).ToString("0", culture) + " GB";
        // Below 1 GB the size is given in whole MB with a floor of 1, so 0 bytes still prints "1
        // MB".
        return Math.Max(1, Math.Round(bytes / 1e6)).ToString("0", culture) + " MB";
    }

    public static string Size(long bytes) => ByteSize.Format(bytes, System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>
    /// The "verified" sentence is added only when every record is verified. All returns true for an
    /// empty list.
    /// </summary>
    private static string Summary(IReadOnlyList<WipeRecord> records)
    {
        var texts = DalsarioTexts.Instance;
        var passed = records.Count(r => r.Result == WipeResult.Erased);
        var head = texts.Format("Loeschen.Bericht.Zusammenfassung", records.Count, passed);
        return records.All(r => r.Verified) ? head + " " + texts["Loeschen.Bericht.Geprueft"] : head;
    }

    /// <summary>Setzt Titel, Kopf und Inhalt in die Protokollvorlage.</summary>
    private static string Fill(string title, string head, string body)
    {
        _template ??= LoadTemplate();
        // Title and header are plain text and are encoded here. The body is already markup and
        // goes in unchanged. Placeholders are matched ordinally and every occurrence is replaced.
        return _template.Replace("{{TITEL}}", E(title), StringComparison.Ordinal)
            .Replace("{{KOPF}}", E(head), StringComparison.Ordinal)
            .Replace("{{INHALT}}", body, StringComparison.Ordinal);
    }

    private static string LoadTemplate()
    {
        // A missing resource throws before _template is assigned, so the next Fill call tries to
        // load it again.
        using var stream = typeof(WipeReport).Assembly.GetManifestResourceStream("DALSARIO.Explorer.Wipe.Protokollvorlage.html")
            ?? throw new InvalidOperationException("Protokollvorlage fehlt.");
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Encodes the value and turns an empty string into "–". Use RowHtml instead when the value is
    /// already markup.
    /// </summary>
    private static void Row(StringBuilder body, string name, string value)
        => RowHtml(body, name, E(value.Length == 0 ? "–" : value));

    /// <summary>
    /// The label is encoded but the value is inserted as given, so callers must encode any text
    /// inside it.
    /// </summary>
    private static void RowHtml(StringBuilder body, string name, string html)
        => body.Append("      <tr><td>").Append(E(name)).Append("</td><td>").Append(html).AppendLine("</td></tr>");

    private static string E(string text) => System.Net.WebUtility.HtmlEncode(text);

    /// <summary>
    /// Converts to local time and formats it as the culture's short date plus short time ("g").
    /// </summary>
    private static string Time(DateTimeOffset at) => at.ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture);

    private static string Duration(TimeSpan span) => Cloning.CloneWindow.Duration(span);

    /// <summary>Rendert das HTML mit der bereits vorhandenen Browser-Engine in ein PDF.</summary>
    /// <remarks>Edge läuft ohne Fenster mit eigenem Profil im Temp-Ordner; das PDF gilt als fertig,
    /// sobald seine Größe stabil bleibt, längstens 60 Sekunden lang.</remarks>
    private static async Task<bool> HtmlToPdfAsync(string htmlPath, string pdfPath)
    {
        // Looks for msedge.exe under Program Files (x86) first, then under Program Files, and
        // takes the first file that exists. With neither present, no process is started.
        var browser = new[] { System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFilesX86), System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles) }
            .Select(p => Path.Combine(p, "Microsoft", "Edge", "Application", "msedge.exe"))
            .FirstOrDefault(File.Exists);
        if (browser is null)
            return false;
        // Edge runs with its own profile folder under the temp path, and the same folder is used
        // on every call.
        var profile = Path.Combine(Path.GetTempPath(), "DALSARIO.Explorer", "edge-pdf");
        try
        {
            // An existing PDF is deleted first, so an old file cannot pass the size check below.
            if (File.Exists(pdfPath))
                File.Delete(pdfPath);
            var info = new System.Diagnostics.ProcessStartInfo(browser) { UseShellExecute = false, CreateNoWindow = true };
            foreach (var argument in new[] { "--headless", "--disable-gpu", "--no-first-run", "--no-pdf-header-footer", "--user-data-dir=" + profile, "--print-to-pdf=" + pdfPath, new Uri(htmlPath).AbsoluteUri })
                info.ArgumentList.Add(argument);
            using var process = System.Diagnostics.Process.Start(info);
            if (process is null)
                return false;
            // One 60-second budget covers both waiting for the process to exit and the polling
            // below. If the process runs longer, WaitForExitAsync throws
            // OperationCanceledException, which the catch turns into false.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            await process.WaitForExitAsync(timeout.Token);
            // Starting at -1 means the first reading can never count as stable.
            var last = -1L;
            while (!timeout.IsCancellationRequested)
            {
                var size = File.Exists(pdfPath) ? new FileInfo(pdfPath).Length : 0L;
                // The PDF counts as done when two readings 500 ms apart show the same non-zero
                // size. For example, readings of 0, 48211 and 48211 return true on the third.
                if (size > 0 && size == last)
                    return true;
                last = size;
                // When the budget runs out during this delay, it throws
                // OperationCanceledException, which also ends in false.
                await Task.Delay(500, timeout.Token);
            }
            return false;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception or OperationCanceledException)
        {
            return false;
        }
    }
}
