/*
 * Turns a decoded PST message into the text of an RFC 822 / MIME message and returns it as UTF-8
 * bytes. Build writes the header block, then Body appends the MIME headers of the top part, a
 * blank line and its content. The body is a tree of Part records: text parts, inline pictures and
 * attachments are nested in multipart/alternative, related and mixed containers by Multipart.
 * Embedded messages recurse through Build and become message/rfc822 attachments. SafeName is a
 * separate public helper for making file names.
 */
using System.Linq;
using System.Text.RegularExpressions;

namespace DALSARIO.Explorer.Core.Mail.Pst;

/// <summary>Builds an RFC 822 message out of a decoded PST one, so it opens in any mail client.</summary>
public static partial class EmlWriter
{
    private const string Crlf = "\r\n";

    /// <summary>The message as UTF-8 encoded EML bytes.</summary>
    public static byte[] Write(PstMessage message) => System.Text.Encoding.UTF8.GetBytes(Build(message));

    private static string Build(PstMessage message)
    {
        var text = new System.Text.StringBuilder();
        // AppendHeaders ends after MIME-Version with no blank line, because Body's first output is
        // the Content-Type of the top part, which still belongs to the header block.
        AppendHeaders(text, message);
        text.Append(Body(message));
        return text.ToString();
    }

    private static void AppendHeaders(System.Text.StringBuilder text, PstMessage message)
    {
        // Messages carrying their own transport headers keep them untouched so a handed-on copy stays faithful;
        // only the MIME headers and the body are rebuilt.
        if (!string.IsNullOrWhiteSpace(message.TransportHeaders))
        {
            foreach (var field in Fields(message.TransportHeaders!))
            {
                // Fields only yields text that holds a colon, so the Max guard only matters as a
                // safety floor. Incoming Content-* and MIME-Version fields are dropped so they
                // cannot clash with the rebuilt MIME structure.
                var name = field[..System.Math.Max(0, field.IndexOf(':'))].Trim();
                if (!name.StartsWith("Content-", System.StringComparison.OrdinalIgnoreCase)
                    && !name.Equals("MIME-Version", System.StringComparison.OrdinalIgnoreCase))
                    text.Append(field).Append(Crlf);
            }
            text.Append("MIME-Version: 1.0").Append(Crlf);
            return;
        }
        text.Append("From: ").Append(Address(message.SenderName, message.SenderAddress)).Append(Crlf);
        foreach (var (type, header) in new[] { (PstRecipientType.To, "To"), (PstRecipientType.Cc, "Cc"), (PstRecipientType.Bcc, "Bcc") })
        {
            // Each recipient kind gets one header, with addresses separated by a comma and a
            // folded line.
            var list = message.Recipients.Where(r => r.Type == type).Select(r => Address(r.Name, r.Address)).ToList();
            if (list.Count > 0)
                text.Append(header).Append(": ").Append(string.Join(",\r\n ", list)).Append(Crlf);
        }
        text.Append("Subject: ").Append(EncodeWord(message.Subject)).Append(Crlf);
        // The value is formatted with the invariant culture so day and month names stay English,
        // and the offset is always written as a literal +0000.
        if (message.Date is { } date)
            text.Append("Date: ").Append(date.ToString("ddd, dd MMM yyyy HH:mm:ss +0000",
                System.Globalization.CultureInfo.InvariantCulture)).Append(Crlf);
        if (!string.IsNullOrWhiteSpace(message.MessageId))
            text.Append("Message-ID: ").Append(message.MessageId!.Trim()).Append(Crlf);
        if (!string.IsNullOrWhiteSpace(message.InReplyTo))
            text.Append("In-Reply-To: ").Append(message.InReplyTo!.Trim()).Append(Crlf);
        if (!string.IsNullOrWhiteSpace(message.References))
            text.Append("References: ").Append(message.References!.Trim()).Append(Crlf);
        // Only classes outside IPM.Note get this extra header, which records the original Outlook
        // class.
        if (!message.MessageClass.StartsWith("IPM.Note", System.StringComparison.OrdinalIgnoreCase))
            text.Append("X-DALSARIO-Outlook-Class: ").Append(message.MessageClass).Append(Crlf);
        if (message.Unsent)
            text.Append("X-Unsent: 1").Append(Crlf);
        text.Append("MIME-Version: 1.0").Append(Crlf);
    }

    private static System.Collections.Generic.IEnumerable<string> Fields(string headers)
    {
        var current = new System.Text.StringBuilder();
        // Line endings are normalised to LF first. A line starting with a space or tab continues
        // the previous field, and is dropped if no field is open. A new line without a colon
        // starts no field.
        foreach (var line in headers.Replace(Crlf, "\n").Split('\n'))
        {
            if (line.Length == 0) continue;
            if (line[0] is '\t' or ' ') { if (current.Length > 0) current.Append(Crlf).Append(line); }
            else
            {
                if (current.Length > 0) yield return current.ToString();
                current.Clear();
                if (line.Contains(':')) current.Append(line);
            }
        }
        if (current.Length > 0) yield return current.ToString();
    }

    private static string Address(string name, string address)
    {
        // A blank name, or a name equal to the address, is treated as absent so only the
        // angle-bracket address is written.
        address = string.IsNullOrWhiteSpace(address) ? null! : address.Trim();
        name = string.IsNullOrWhiteSpace(name) || name == address ? null! : name.Trim();
        // With neither name nor address, an empty quoted string keeps the header syntactically
        // filled.
        if (name is null) return address is null ? "\"\"" : "<" + address + ">";
        var display = IsAscii(name) ? "\"" + name.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"" : EncodeWord(name);
        return address is null ? display : display + " <" + address + ">";
    }

    /// <summary>
    /// Tab and DEL also count as non-ASCII here, so names containing them are encoded rather than
    /// quoted.
    /// </summary>
    private static bool IsAscii(string value) => value.All(c => c < 127 && c >= 0x20);

    // RFC 2047 encoded words, split so no word exceeds 75 characters and never mid-character.
    private static string EncodeWord(string value)
    {
        // CR and LF become spaces so a value can never end the header line early.
        value = value.Replace('\r', ' ').Replace('\n', ' ');
        if (IsAscii(value)) return value;
        var words = new System.Collections.Generic.List<string>();
        var bytes = System.Text.Encoding.UTF8.GetBytes(value);
        for (var i = 0; i < bytes.Length;)
        {
            // Chunks are at most 45 bytes: 60 Base64 characters plus the 12 characters of
            // "=?utf-8?B?" and "?=" make 72, which stays under 75. If the cut lands on a UTF-8
            // continuation byte (10xxxxxx), it steps back to the start of that character.
            var take = System.Math.Min(bytes.Length, i + 45);
            while (take < bytes.Length && (bytes[take] & 0xC0) == 0x80) take--;
            words.Add("=?utf-8?B?" + System.Convert.ToBase64String(bytes, i, take - i) + "?=");
            i = take;
        }
        return string.Join("\r\n ", words);
    }

    private static string Body(PstMessage message)
    {
        // The HTML body is kept as bytes in its source code page and decoded here into a string.
        var html = message.Html is { Length: > 0 } raw ? HtmlText(raw, message.HtmlCodepage) : null;

        // Inline pictures have to ride along or the HTML alternative renders with broken image links.
        var inline = html is null ? new System.Collections.Generic.List<PstAttachment>()
            : message.Attachments.Where(a => a.Embedded is null && a.ContentId is { Length: > 0 }
                && html.Contains("cid:" + a.ContentId!.Trim('<', '>'), System.StringComparison.OrdinalIgnoreCase)).ToList();
        var attached = message.Attachments.Except(inline).ToList();

        // A plain part is made when there is plain text, or when there is no HTML at all, so the
        // message never lacks a body.
        Part? plainPart = message.Body is { Length: > 0 } || html is null ? TextPart("text/plain", message.Body ?? "") : null;
        Part? body = html is null ? null : TextPart("text/html", html);
        if (body is not null && inline.Count > 0)
        {
            var related = new System.Collections.Generic.List<Part> { body };
            related.AddRange(inline.Select(AttachmentPart));
            body = Multipart("related", related, "; type=\"text/html\"");
        }
        // Example: with plain text, HTML, one inline picture and one file, the result is
        // mixed(alternative(plain, related(html, picture)), file).
        Part mainPart = plainPart is not null && body is not null ? Multipart("alternative", new[] { plainPart, body })
            : body ?? plainPart ?? TextPart("text/plain", "");

        if (attached.Count > 0)
        {
            var mixed = new System.Collections.Generic.List<Part> { mainPart };
            mixed.AddRange(attached.Select(AttachmentPart));
            mainPart = Multipart("mixed", mixed);
        }
        // Part headers end in CRLF, so adding one more CRLF gives the empty line that separates
        // headers from content.
        return mainPart.Headers + Crlf + mainPart.Content;
    }

    private static string HtmlText(byte[] html, int codepage)
    {
        // If the code page cannot be used, the bytes are read as UTF-8 instead of failing the
        // export.
        try { return CodePages.Get(codepage).GetString(html); }
        catch (System.Exception ex) when (ex is System.ArgumentException or System.NotSupportedException)
        { return System.Text.Encoding.UTF8.GetString(html); }
    }

    // A charset declaration that disagrees with the actual bytes is worse than none, so pin it to the UTF-8 the part is encoded in.
    private static Part TextPart(string type, string value)
    {
        // Every meta tag that declares a charset is replaced, since the part is always re-encoded
        // as UTF-8.
        if (type == "text/html") value = MetaCharset().Replace(value, "<meta charset=\"utf-8\">");
        return new Part($"Content-Type: {type}; charset=utf-8{Crlf}Content-Transfer-Encoding: base64{Crlf}", Base64(System.Text.Encoding.UTF8.GetBytes(value)));
    }

    private static Part AttachmentPart(PstAttachment attachment)
    {
        if (attachment.Embedded is { } nested)
        {
            // The nested message is built recursively and sent unencoded as message/rfc822, under
            // a sanitised name with .eml appended.
            var name = SafeName(attachment.FileName) + ".eml";
            return new Part($"Content-Type: message/rfc822{Crlf}Content-Disposition: attachment; "
                + FileNameParameter(name) + Crlf, Build(nested) + Crlf);
        }
        // When no MIME type is stored, one is guessed from the file extension.
        var type = string.IsNullOrWhiteSpace(attachment.MimeType) ? MimeOf(attachment.FileName) : attachment.MimeType!.Trim();
        var headers = new System.Text.StringBuilder();
        headers.Append("Content-Type: ").Append(type).Append("; name=\"")
            .Append(EncodeWord(attachment.FileName).Replace("\"", "'")).Append('"').Append(Crlf);
        headers.Append("Content-Transfer-Encoding: base64").Append(Crlf);
        // Only an attachment that has a Content-ID and is flagged inline gets the inline
        // disposition.
        headers.Append("Content-Disposition: ")
            .Append(attachment.ContentId is { Length: > 0 } && attachment.Inline ? "inline" : "attachment")
            .Append("; ").Append(FileNameParameter(attachment.FileName)).Append(Crlf);
        if (attachment.ContentId is { Length: > 0 } id) headers.Append("Content-ID: <").Append(id.Trim('<', '>')).Append('>').Append(Crlf);
        return new Part(headers.ToString(), Base64(attachment.Data));
    }

    // Plain ASCII names go in verbatim (some clients reject encoded words in a filename); anything else is
    // percent-encoded so it stays ASCII on the wire.
    private static string FileNameParameter(string name)
    {
        if (IsAscii(name)) return "filename=\"" + name.Replace("\"", "'") + "\"";
        // This is the RFC 2231 extended form: a name such as "é" becomes filename*=utf-8''%C3%A9,
        // with only letters, digits, dot, hyphen and underscore left as they are.
        var encoded = string.Concat(System.Text.Encoding.UTF8.GetBytes(name).Select(b =>
            (char)b is (>= 'A' and <= 'Z') or (>= 'a' and <= 'z') or (>= '0' and <= '9') or '.' or '-' or '_'
                ? ((char)b).ToString()
                : "%" + b.ToString("X2", System.Globalization.CultureInfo.InvariantCulture)));
        return "filename*=utf-8''" + encoded;
    }

    private static Part Multipart(string subtype, System.Collections.Generic.IReadOnlyList<Part> parts, string extra = "")
    {
        // A fresh GUID in the boundary makes a collision with the part content unlikely, including
        // in nested multiparts.
        var boundary = "----=_DALSARIO_" + System.Guid.NewGuid().ToString("N");
        var text = new System.Text.StringBuilder();
        foreach (var part in parts)
        {
            text.Append("--").Append(boundary).Append(Crlf);
            text.Append(part.Headers).Append(Crlf);
            text.Append(part.Content).Append(Crlf);
        }
        // The closing delimiter has two trailing hyphens and marks the end of the multipart.
        text.Append("--").Append(boundary).Append("--").Append(Crlf);
        return new Part($"Content-Type: multipart/{subtype}; boundary=\"{boundary}\"{extra}{Crlf}", text.ToString());
    }

    private static string Base64(byte[] data)
    {
        var base64 = System.Convert.ToBase64String(data);
        // Output is split into lines of 76 characters. For example, 100 bytes give 136 Base64
        // characters, written as lines of 76 and 60.
        var text = new System.Text.StringBuilder(base64.Length + base64.Length / 76 * 2 + 2);
        for (var i = 0; i < base64.Length; i += 76)
            text.Append(base64, i, System.Math.Min(76, base64.Length - i)).Append(Crlf);
        return text.ToString();
    }

    /// <summary>
    /// Extensions are compared in lower case, and anything not listed falls back to
    /// application/octet-stream.
    /// </summary>
    private static string MimeOf(string name) => System.IO.Path.GetExtension(name).ToLowerInvariant() switch
    {
        ".jpg" or ".jpeg" => "image/jpeg", ".png" => "image/png", ".gif" => "image/gif", ".bmp" => "image/bmp",
        ".pdf" => "application/pdf", ".txt" => "text/plain", ".htm" or ".html" => "text/html", ".zip" => "application/zip",
        ".doc" => "application/msword", ".docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
        ".xls" => "application/vnd.ms-excel", ".xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
        ".ppt" => "application/vnd.ms-powerpoint", ".pptx" => "application/vnd.openxmlformats-officedocument.presentationml.presentation",
        ".ics" => "text/calendar", ".vcf" => "text/vcard", ".eml" => "message/rfc822",
        _ => "application/octet-stream",
    };

    /// <summary>
    /// Characters that are invalid in file names, and control characters, become underscores.
    /// Surrounding spaces and trailing dots are removed, and the result is cut to max characters.
    /// For example, "a:b." becomes "a_b", and a name that ends up empty becomes "_".
    /// </summary>
    public static string SafeName(string name, int max = 80)
    {
        var invalid = System.IO.Path.GetInvalidFileNameChars();
        var safe = new string(name.Select(c => invalid.Contains(c) || char.IsControl(c) ? '_' : c).ToArray()).Trim().TrimEnd('.');
        if (safe.Length > max) safe = safe[..max].TrimEnd();
        return safe.Length == 0 ? "_" : safe;
    }

    /// <summary>
    /// Matches a meta tag with a charset attribute, whether or not the value is quoted, in either
    /// letter case.
    /// </summary>
    [GeneratedRegex("<meta[^>]+charset\\s*=\\s*[\"']?[^\"'>\\s]+[\"']?[^>]*>", RegexOptions.IgnoreCase)]
    private static partial Regex MetaCharset();

    /// <summary>
    /// Headers always end in CRLF, and Content is the already-encoded body of the part.
    /// </summary>
    private sealed record Part(string Headers, string Content);
}
