/*
 * Builds small PST files with PstBuilder and PstLtpWriter, reopens them through PstStore, and
 * checks folders, message properties and EML export with its file names and times. Further tests
 * cover the refusal of ANSI files, EML encoding, compressed RTF, and HTML held in RTF. Build
 * writes two messages with identical content, so the export has to number a duplicate file name.
 */
using System.Buffers.Binary;
using System.Text;
using DALSARIO.Explorer.Core.Mail.Pst;

namespace DALSARIO.Explorer.Tests.Mail;

public class PstTests
{
    /// <summary>
    /// A fixed UTC send time. The export sets each file's write time from it, and the Date header
    /// shows it at +0000.
    /// </summary>
    private static readonly DateTime Sent = new(2024, 3, 1, 9, 30, 0, DateTimeKind.Utc);

    /// <summary>A new PST with Posteingang\Rechnungen and two equal messages in Rechnungen.</summary>
    private static string Build(TempFolder temp)
    {
        var path = Path.Combine(temp.Path, "Neu.pst");
        using var builder = PstBuilder.Create(path, "Archiv");
        var inbox = builder.AddFolder(builder.TopOfStore, "Posteingang");
        var bills = builder.AddFolder(inbox, "Rechnungen");
        for (var i = 0; i < 2; i++)
        {
            // The recipients table holds one row, for Anna as a To recipient with an SMTP address.
            var recipients = PstLtpWriter.Table(builder.Ndb, PstTableSchema.Recipients,
            [
                [
                    PstProp.Int32(0x67F2, 1), PstProp.Int32(0x67F3, 1), PstProp.Text(0x3001, "Anna"),
                    PstProp.Text(0x3002, "SMTP"), PstProp.Text(0x3003, "anna@example.org"), PstProp.Int32(0x0C15, PstRecipientType.To),
                ],
            ]);
            // The property context holds class, subject, send time, sender name and address, and
            // body. The callback hooks the recipients table into the message's heap as subnode
            // 0x692.
            var content = PstLtpWriter.PropertyContext(builder.Ndb,
            [
                PstProp.Text(0x001A, "IPM.Note"), PstProp.Text(0x0037, "Rechnung"), PstProp.Time(0x0039, Sent),
                PstProp.Text(0x0C1A, "Bernd"), PstProp.Text(0x5D01, "bernd@example.org"),
                PstProp.Text(0x1000, "Hallo Anna, anbei die Rechnung."),
            ], heap => heap.AddSubnode(recipients.Heap, recipients.Sub, 0x692));
            // Each message gets a fresh node id, and its contents row repeats that id under
            // 0x67F2, so the row points at the node.
            var nid = builder.NewNid(0x04);
            builder.AddMessage(bills, nid, content,
                [PstProp.Int32(0x67F2, (int)nid), PstProp.Int32(0x67F3, 1), PstProp.Text(0x0037, "Rechnung")], unread: true);
        }
        builder.Complete();
        return path;
    }

    [Fact]
    public void NewPstOpensWithItsFoldersAndMessages()
    {
        using var temp = new TempFolder();
        using var store = PstStore.Open(Build(temp));

        Assert.Equal("Archiv", store.Name);
        // Besides the added Posteingang, the new store is expected to hold Gelöschte Elemente,
        // listed first, so Children[1] is the inbox.
        Assert.Equal(["Gelöschte Elemente", "Posteingang"], store.Mailbox.Children.Select(f => f.Name));
        var bills = Assert.Single(store.Mailbox.Children[1].Children);
        Assert.Equal("Rechnungen", bills.Name);
        Assert.Equal(2, bills.Messages.Count);

        var message = store.ReadMessage(bills.Messages[0]);
        Assert.Equal("Rechnung", message.Subject);
        Assert.Equal("Hallo Anna, anbei die Rechnung.", message.Body);
        Assert.Equal(Sent, message.Date);
        Assert.Equal(new PstRecipient("Anna", "anna@example.org", PstRecipientType.To), Assert.Single(message.Recipients));
    }

    [Fact]
    public void ExportWritesNumberedEmlFilesWithTheMessageTime()
    {
        using var temp = new TempFolder();
        using var store = PstStore.Open(Build(temp));
        var target = Path.Combine(temp.Path, "Export");

        var result = PstExporter.Export(store, store.Mailbox, target, null, CancellationToken.None);

        Assert.Equal((2, 0, 1, null), (result.Exported, result.Failed, result.Folders, result.ErrorLog));
        var folder = Path.Combine(target, "Archiv", "Posteingang", "Rechnungen");
        // The name is the local send time as yyyy-MM-dd HHmm plus the subject, so it follows the
        // machine's time zone while the write time and Date header stay UTC.
        var name = Sent.ToLocalTime().ToString("yyyy-MM-dd HHmm", System.Globalization.CultureInfo.InvariantCulture) + " Rechnung";
        // The second equal message gets " (2)". In ordinal order the space (0x20) sorts before the
        // dot (0x2E), so that name comes first.
        Assert.Equal([name + " (2).eml", name + ".eml"],
            Directory.GetFiles(folder).Select(Path.GetFileName).Order(StringComparer.Ordinal));
        var file = Path.Combine(folder, name + ".eml");
        Assert.Equal(Sent, File.GetLastWriteTimeUtc(file));
        var eml = File.ReadAllText(file);
        Assert.Contains("From: \"Bernd\" <bernd@example.org>\r\n", eml);
        Assert.Contains("To: \"Anna\" <anna@example.org>\r\n", eml);
        Assert.Contains("Subject: Rechnung\r\n", eml);
        Assert.Contains("Date: Fri, 01 Mar 2024 09:30:00 +0000\r\n", eml);
    }

    [Fact]
    public void ExportListsMessagesItCannotRead()
    {
        using var temp = new TempFolder();
        var path = Path.Combine(temp.Path, "Kaputt.pst");
        using (var builder = PstBuilder.Create(path, "Kaputt"))
        {
            // A contents row for a message node that holds no property context.
            var nid = builder.NewNid(0x04);
            // The export must count this message as failed and write an error log named Fehler
            // beim Export.txt that mentions the item.
            builder.AddMessage(builder.TopOfStore, nid, (builder.Ndb.WriteData(new byte[16]), 0),
                [PstProp.Int32(0x67F2, (int)nid), PstProp.Int32(0x67F3, 1)], unread: false);
            builder.Complete();
        }
        using var store = PstStore.Open(path);

        var result = PstExporter.Export(store, store.Mailbox, Path.Combine(temp.Path, "Export"), null, CancellationToken.None);

        Assert.Equal((0, 1), (result.Exported, result.Failed));
        Assert.Equal("Fehler beim Export.txt", Path.GetFileName(result.ErrorLog));
        Assert.Contains("Element", File.ReadAllText(result.ErrorLog!));
    }

    [Fact]
    public void AnsiPstIsRefused()
    {
        // A header with version 14 at offset 10, a value of the ANSI format, which Open must
        // refuse with NotSupportedException.
        var header = new byte[564];
        BinaryPrimitives.WriteUInt32LittleEndian(header, 0x4E444221);
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(10), 14);

        var error = Assert.Throws<NotSupportedException>(() => PstFile.Open(new MemoryStream(header)));
        Assert.Contains("ANSI", error.Message);
    }

    [Fact]
    public void EmlEncodesNonAsciiSubjectAndCarriesTheAttachment()
    {
        var message = new PstMessage
        {
            Properties = new PstRow([]),
            Subject = "Grüße aus München",
            SenderAddress = "a@example.org",
            Body = "Text",
            Attachments = [new PstAttachment { FileName = "Bericht.pdf", Data = [1, 2, 3] }],
        };

        var eml = Encoding.UTF8.GetString(EmlWriter.Write(message));

        // A non-ASCII subject goes out as an encoded word: UTF-8 in Base64.
        Assert.Contains("Subject: =?utf-8?B?" + Convert.ToBase64String(Encoding.UTF8.GetBytes("Grüße aus München")) + "?=\r\n", eml);
        Assert.Contains("Content-Type: multipart/mixed;", eml);
        Assert.Contains("Content-Type: application/pdf; name=\"Bericht.pdf\"\r\n", eml);
        Assert.Contains("Content-Disposition: attachment; filename=\"Bericht.pdf\"\r\n", eml);
        // The attachment bytes 1, 2, 3 make 24 bits, which Base64 writes as AQID.
        Assert.Contains("\r\nAQID\r\n", eml);
    }

    [Fact]
    public void CompressedRtfUnpacksBothKinds()
    {
        // [MS-OXRTFCP] 3.1.1.1: a stream whose only reference points into the preset dictionary.
        byte[] packed =
        [
            0x2D, 0x00, 0x00, 0x00, 0x2B, 0x00, 0x00, 0x00, 0x4C, 0x5A, 0x46, 0x75, 0xF1, 0xC5, 0xC7, 0xA7,
            0x03, 0x00, 0x0A, 0x00, 0x72, 0x63, 0x70, 0x67, 0x31, 0x32, 0x35, 0x42, 0x32, 0x0A, 0xF3, 0x20,
            0x68, 0x65, 0x6C, 0x09, 0x00, 0x20, 0x62, 0x77, 0x05, 0xB0, 0x6C, 0x64, 0x7D, 0x0A, 0x80, 0x0F, 0xA0,
        ];
        Assert.Equal("{\\rtf1\\ansi\\ansicpg1252\\pard hello world}\r\n", Encoding.ASCII.GetString(CompressedRtf.Decompress(packed)));

        // The uncompressed kind: size 16 counts the 12 header bytes after the size field plus 4
        // data bytes. Then come raw size 4, type MELA and a zero CRC, so Decompress returns the 4
        // bytes as they are.
        byte[] stored = [.. BitConverter.GetBytes(16), .. BitConverter.GetBytes(4), .. "MELA"u8, 0, 0, 0, 0, .. "{\\rt"u8];
        Assert.Equal("{\\rt", Encoding.ASCII.GetString(CompressedRtf.Decompress(stored)));
    }

    [Fact]
    public void RtfWrappingHtmlGivesTheHtmlBack()
    {
        var rtf = Encoding.Latin1.GetBytes(
            "{\\rtf1\\ansi\\ansicpg1252\\fromhtml1 \\deff0{\\fonttbl{\\f0 Arial;}}\r\n" +
            "{\\*\\htmltag19 <html><body>}\\htmlrtf {\\b RTF}\\htmlrtf0 Gr\\'fc\\'dfe{\\*\\htmltag27 </body></html>}}");

        // \fromhtml1 marks RTF that wraps HTML. htmltag groups give the HTML back, the part
        // between \htmlrtf and \htmlrtf0 is dropped, and \'fc and \'df are cp1252 ü and ß.
        Assert.Equal("<html><body>Grüße</body></html>", RtfHtml.Extract(rtf));
        // RTF without the fromhtml marker yields null rather than text.
        Assert.Null(RtfHtml.Extract(Encoding.Latin1.GetBytes("{\\rtf1\\ansi Nur Text}")));
    }
}
