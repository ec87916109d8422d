/*
 * Reads an Outlook data file through PstFile's node index. Open walks all nodes once, builds a
 * folder tree from folder nodes, files message node ids under their parent folders, and chooses a
 * mailbox folder. ReadSummary and ReadMessage then decode single message nodes through a PstHeap
 * and PstPropertyContext. ReadMessage also reads recipient and attachment tables from the
 * message's subnodes, and recurses into embedded messages down to a fixed depth. The store owns
 * the opened PstFile and disposes it.
 */
using System.Text;

namespace DALSARIO.Explorer.Core.Mail.Pst;

/// <summary>Vorschauzeile einer Nachricht aus dem Nachrichtenheader.</summary>
public sealed record PstSummary(
    uint Nid,
    string Subject,
    string Sender,
    DateTime? Date,
    int Size,
    bool HasAttachments,
    string MessageClass);

/// <summary>Dekodierte Anlage.</summary>
public sealed class PstAttachment
{
    public required string FileName { get; init; }
    public string? MimeType { get; init; }
    /// <summary>
    /// Stays empty when the attachment was decoded as an embedded message, in which case Embedded
    /// holds the content instead.
    /// </summary>
    public byte[] Data { get; init; } = [];
    public string? ContentId { get; init; }
    public bool Inline { get; init; }

    /// <summary>Eingebettete Nachricht (E-Mail im Anhang oder S/MIME).</summary>
    public PstMessage? Embedded { get; init; }
}

/// <summary>Vollständig gelesene Nachricht.</summary>
public sealed class PstMessage
{
    /// <summary>
    /// The full decoded property context of the message, for values beyond the mapped fields.
    /// </summary>
    public required PstProperties Properties { get; init; }
    public string Subject { get; init; } = "";
    public string MessageClass { get; init; } = "IPM.Note";
    public string? SenderName { get; init; }
    public string? SenderAddress { get; init; }
    public DateTime? Date { get; init; }

    /// <summary>Klartext-Rumpf.</summary>
    public string? Body { get; init; }

    /// <summary>HTML-Rumpf in seiner eigenen Zeichenkodierung.</summary>
    public byte[]? Html { get; init; }
    /// <summary>
    /// Set from InternetCodepage, or UTF-8 when that is missing or when the HTML was converted from
    /// RTF.
    /// </summary>
    public int HtmlCodepage { get; init; } = 65001;
    public string? TransportHeaders { get; init; }
    public string? MessageId { get; init; }
    public string? InReplyTo { get; init; }
    public string? References { get; init; }
    /// <summary>
    /// Set from bit 0x8 of MessageFlags.
    /// </summary>
    public bool Unsent { get; init; }
    public List<PstRecipient> Recipients { get; init; } = [];
    public List<PstAttachment> Attachments { get; init; } = [];
}

/// <summary>Eine geöffnete Outlook-Datendatei.</summary>
public sealed class PstStore : IDisposable
{
    private const ushort DisplayName = 0x3001;
    private const ushort ContainerClass = 0x3613;
    private const ushort SubjectId = 0x0037;
    private const ushort MessageClassId = 0x001A;
    private const ushort SenderNameId = 0x0C1A;
    private const ushort SenderEmail = 0x0C1F;
    private const ushort SenderAddressType = 0x0C1E;
    private const ushort SenderSmtp = 0x5D01;
    private const ushort SentRepresentingName = 0x0042;
    private const ushort SentRepresentingEmail = 0x0065;
    private const ushort SentRepresentingSmtp = 0x5D02;
    private const ushort ClientSubmitTime = 0x0039;
    private const ushort DeliveryTime = 0x0E06;
    private const ushort CreationTime = 0x3007;
    private const ushort BodyId = 0x1000;
    private const ushort HtmlId = 0x1013;
    private const ushort RtfCompressed = 0x1009;
    private const ushort InternetCodepage = 0x3FDE;
    private const ushort TransportHeadersId = 0x007D;
    private const ushort InternetMessageId = 0x1035;
    private const ushort InReplyToId = 0x1042;
    private const ushort ReferencesId = 0x1039;
    private const ushort MessageFlags = 0x0E07;
    private const ushort MessageSizeId = 0x0E08;
    private const ushort HasAttachmentsId = 0x0E1B;
    private const ushort IpmSubtreeEntryId = 0x35E0;
    private const ushort RecipientType = 0x0C15;
    private const ushort EmailAddress = 0x3003;
    private const ushort AddressType = 0x3002;
    private const ushort SmtpAddress = 0x39FE;
    private const ushort LtpRowId = 0x67F2;
    private const ushort AttachData = 0x3701;
    private const ushort AttachFilename = 0x3704;
    private const ushort AttachLongFilename = 0x3707;
    private const ushort AttachMethod = 0x3705;
    private const ushort AttachMime = 0x370E;
    private const ushort AttachContentId = 0x3712;
    private const ushort AttachFlags = 0x3714;
    private const ushort AttachmentHidden = 0x7FFE;
    /// <summary>
    /// Node ids of the recipient table and attachment table within a message's own subnodes.
    /// </summary>
    private const uint RecipientTableNid = 0x692;
    private const uint AttachmentTableNid = 0x671;
    /// <summary>
    /// Node read by Open for the store name and the IPM subtree entry id.
    /// </summary>
    private const uint MessageStoreNid = 0x21;
    private const uint RootFolderNid = 0x122;
    /// <summary>
    /// Node types that Open sorts into folders and messages; all other types are ignored.
    /// </summary>
    private const int FolderNodeType = 2;
    private const int MessageNodeType = 4;
    /// <summary>
    /// Properties returns null for any heap whose client signature differs from this value.
    /// </summary>
    private const byte PropertyContextSignature = 0xBC;
    /// <summary>
    /// A missing AttachMethod is treated as AttachByValue.
    /// </summary>
    private const int AttachByValue = 1;
    private const int AttachEmbeddedMessage = 5;
    private const int CpUtf8 = 65001;

    /// <summary>
    /// Instances are created only through Open.
    /// </summary>
    private PstStore(PstFile file, string name, PstFolder root, PstFolder mailbox)
    {
        File = file;
        Name = name;
        Root = root;
        Mailbox = mailbox;
    }

    /// <summary>
    /// Owned by the store: Dispose closes it.
    /// </summary>
    public PstFile File { get; }
    public string Name { get; }

    /// <summary>Informationsspeicher-Wurzel (Ordner 0x122).</summary>
    public PstFolder Root { get; }

    /// <summary>Briefkasten mit den Nachrichten: IPM_SUBTREE.</summary>
    public PstFolder Mailbox { get; }

    // ------------------------------------------------------------------ Öffnen

    public static PstStore Open(string path)
    {
        var file = PstFile.Open(path);
        // If building the store throws, the file is closed before rethrowing. On success,
        // ownership passes to the store. The file name without its extension, such as "archive"
        // for "archive.pst", becomes the fallback name.
        try { return Open(file, Path.GetFileNameWithoutExtension(path)); }
        catch { file.Dispose(); throw; }
    }

    public static PstStore Open(PstFile file, string fallbackName)
    {
        string name = fallbackName;
        uint? rootFolder = null;
        // The store node supplies the name and the mailbox folder id. If it is missing or
        // unreadable, the fallback name is kept and the mailbox is searched by name instead.
        if (file.FindNode(MessageStoreNid) is { } storeNode)
        {
            var props = Properties(file, storeNode);
            if (props is not null)
            {
                string? display = props.GetString(DisplayName);
                if (!string.IsNullOrEmpty(display)) name = display;
                byte[]? entryId = props.GetBinary(IpmSubtreeEntryId);
                // The entry id must hold at least 24 bytes. The 4 bytes at offset 20 are taken as
                // the node id of the mailbox folder.
                if (entryId is { Length: >= 24 })
                    rootFolder = BitConverter.ToUInt32(entryId, 20);
            }
        }

        // Ordnerknoten (Typ 2) und Nachrichtenknoten (Typ 4) einsammeln.
        var folderNodes = new Dictionary<uint, PstFolder>();
        // Child nid to parent nid, filled for every folder node and used once all folders are
        // known.
        var parent = new Dictionary<uint, uint>();
        var messageNodes = new List<PstNode>();

        foreach (var node in file.AllNodes())
        {
            if (node.Type == FolderNodeType)
            {
                string display;
                string? container = null;
                // Only InvalidDataException is caught. Such a folder still appears, with a
                // generated name such as "Ordner 8022" for nid 0x8022.
                try
                {
                    var props = Properties(file, node);
                    display = props?.GetString(DisplayName) ?? "";
                    container = props?.GetString(ContainerClass);
                }
                catch (InvalidDataException)
                {
                    display = "";
                }

                folderNodes[node.Nid] = new PstFolder(node.Nid,
                    display.Length > 0 ? display : $"Ordner {node.Nid:X}", container);
                parent[node.Nid] = node.ParentNid;
            }
            else if (node.Type == MessageNodeType)
            {
                messageNodes.Add(node);
            }
        }

        // Baum bauen.
        var top = folderNodes.GetValueOrDefault(RootFolderNid) is { } existingRoot
            ? existingRoot
            : new PstFolder(RootFolderNid, name, null);

        foreach (var folder in folderNodes.Values)
        {
            if (folder == top) continue;
            if (!parent.TryGetValue(folder.Nid, out uint pnid)) continue;
            // A folder whose parent is not a known folder, or that names itself as parent, is
            // attached to the root. This keeps the self-parented folder from becoming its own
            // child.
            var p = folderNodes.GetValueOrDefault(pnid) ?? top;
            if (p == folder) p = top;
            folder.Parent = p;
            p.Children.Add(folder);
        }

        // Messages whose parent is not a known folder end up in no folder.
        foreach (var msg in messageNodes)
            if (folderNodes.TryGetValue(msg.ParentNid, out var f)) f.Messages.Add(msg.Nid);

        // Each child list is sorted by name, case-insensitively in the current culture, so
        // Descendants yields siblings alphabetically.
        foreach (var f in folderNodes.Values)
            f.Children.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase));

        PstFolder? mailbox = null;
        // Mailbox choice: first the folder named by the store's entry id. Next, among folders
        // named "IPM_SUBTREE", the one with the highest TotalMessages, then the most children.
        // Last, the root.
        if (rootFolder != null && folderNodes.TryGetValue(rootFolder.Value, out var configured))
            mailbox = configured;
        mailbox ??= folderNodes.Values
            .Where(f => f.Name == "IPM_SUBTREE")
            .OrderByDescending(f => f.TotalMessages)
            .ThenByDescending(f => f.Children.Count)
            .FirstOrDefault()
            ?? top;

        return new PstStore(file, name, top, mailbox);
    }

    /// <summary>
    /// Closes the underlying file; the store's folders and Read methods are unusable afterwards.
    /// </summary>
    public void Dispose() => File.Dispose();

    /// <summary>Alle Ordner in darstellungsfreundlicher Durchlaufreihenfolge.</summary>
    public static IEnumerable<PstFolder> Descendants(PstFolder folder)
    {
        // Pre-order depth-first walk: a folder comes before its children, each subtree in
        // child-list order.
        yield return folder;
        foreach (var c in folder.Children)
            foreach (var d in Descendants(c)) yield return d;
    }

    // ------------------------------------------------------------------ Nachrichten

    private static PstPropertyContext? Properties(PstFile file, PstNode node)
    {
        // Returns null for a node without a data block or whose heap is not a property context;
        // Open then treats the node as having no properties.
        if (node.DataBid == 0) return null;
        var heap = new PstHeap(file.ReadDataBlocks(node.DataBid), new PstSubnodes(file, file.ReadSubnodes(node.SubBid)), file.Is4K);
        if (heap.ClientSignature != PropertyContextSignature) return null;
        return new PstPropertyContext(heap);
    }

    /// <summary>Liest die Vorschauwerte eines Nachrichtenknotens.</summary>
    public PstSummary ReadSummary(uint nid)
    {
        // Unlike Properties, this does not check the heap signature, so a non-message node fails
        // inside the decoders.
        var node = File.FindNode(nid) ?? throw new InvalidDataException($"Element {nid:X} fehlt.");
        var heap = new PstHeap(File.ReadDataBlocks(node.DataBid), new PstSubnodes(File, File.ReadSubnodes(node.SubBid)), File.Is4K);
        var props = new PstPropertyContext(heap);

        string subject = props.GetString(SubjectId) ?? "";
        // Ein führendes 0x01 mit folgendem Längenzeichen des Präfixes wird nicht angezeigt.
        if (subject.Length >= 2 && subject[0] == 0x01) subject = subject[2..];

        // Sender display falls back from sender name to represented name to sender SMTP address,
        // then to an empty string.
        string? sender = props.GetString(SenderNameId)
                         ?? props.GetString(SentRepresentingName)
                         ?? props.GetString(SenderSmtp)
                         ?? "";

        // The date prefers submit time, then delivery time, then creation time; it is null if none
        // is present.
        DateTime? date = props.GetTime(ClientSubmitTime)
                         ?? props.GetTime(DeliveryTime)
                         ?? props.GetTime(CreationTime);

        return new PstSummary(nid, subject, sender, date,
            props.GetInt32(MessageSizeId) ?? 0,
            props.GetBool(HasAttachmentsId),
            props.GetString(MessageClassId) ?? "IPM.Note");
    }

    /// <summary>Liest Nachricht, Empfänger und Anhänge vollständig.</summary>
    public PstMessage ReadMessage(uint nid)
    {
        var node = File.FindNode(nid) ?? throw new InvalidDataException($"Element {nid:X} fehlt.");
        var subnodes = new PstSubnodes(File, File.ReadSubnodes(node.SubBid));
        // Top-level messages start at depth 0; each embedded message adds one level.
        return ReadMessage(File.ReadDataBlocks(node.DataBid), subnodes, depth: 0);
    }

    private PstMessage ReadMessage(List<byte[]> blocks, PstSubnodes subnodes, int depth)
    {
        // Takes raw blocks and subnodes rather than a nid, so embedded messages located inside
        // attachment subnodes go through the same code.
        var heap = new PstHeap(blocks, subnodes, File.Is4K);
        var props = new PstPropertyContext(heap);

        string subject = props.GetString(SubjectId) ?? "";
        if (subject.Length >= 2 && subject[0] == 0x01) subject = subject[2..];

        // Absenderadresse: SMTP-Adressen bevorzugt, Exchange-Adressen (EX) erst zuletzt.
        // Sender = Absender der Nachricht, SentRepresenting = im Auftrag von.
        string? senderType = props.GetString(SenderAddressType);
        // With type "EX" and no SMTP properties, the chain skips SenderEmail (an Exchange
        // address), tries SentRepresentingEmail, and only then falls back to SenderEmail.
        string? senderEmail = props.GetString(SenderSmtp)
                               ?? props.GetString(SentRepresentingSmtp)
                               ?? (senderType == "EX" ? null : props.GetString(SenderEmail))
                               ?? props.GetString(SentRepresentingEmail)
                               ?? props.GetString(SenderEmail)
                               ?? "";

        // HTML-Rumpf: Property 0x1013 bevorzugt, sonst den komprimierten RTF-Rumpf entpacken.
        byte[]? html = props.GetBinary(HtmlId);
        // The declared codepage goes with the raw HTML bytes, which are not converted.
        int htmlCodepage = props.GetInt32(InternetCodepage) ?? CpUtf8;
        string? body = props.GetString(BodyId);

        // RTF is read only when there is no HTML property. HTML from RTF is re-encoded as UTF-8,
        // so htmlCodepage is reset to match. RTF without HTML fills Body only if Body is empty. A
        // decompression error leaves both Html and Body unchanged.
        if (html is null && props.GetBinary(RtfCompressed) is { } rtf)
        {
            try
            {
                var raw = CompressedRtf.Decompress(rtf);
                string? fromRtf = RtfHtml.Extract(raw);
                if (fromRtf is not null) { html = Encoding.UTF8.GetBytes(fromRtf); htmlCodepage = CpUtf8; }
                else body ??= RtfHtml.PlainText(raw);
            }
            catch (InvalidDataException) { /* optionaler Rumpf, nicht fatal */ }
        }

        // Attachments are read only below depth 4, so an embedded message four levels down gets an
        // empty list; recipients are read at every depth.
        return new PstMessage
        {
            Properties = props,
            Subject = subject,
            MessageClass = props.GetString(MessageClassId) ?? "IPM.Note",
            SenderName = props.GetString(SenderNameId) ?? props.GetString(SentRepresentingName),
            SenderAddress = senderEmail,
            Date = props.GetTime(ClientSubmitTime)
                   ?? props.GetTime(DeliveryTime)
                   ?? props.GetTime(CreationTime),
            Body = body,
            Html = html,
            HtmlCodepage = htmlCodepage,
            TransportHeaders = props.GetString(TransportHeadersId),
            MessageId = props.GetString(InternetMessageId),
            InReplyTo = props.GetString(InReplyToId),
            References = props.GetString(ReferencesId),
            Unsent = ((props.GetInt32(MessageFlags) ?? 0) & 0x8) != 0,
            Recipients = ReadRecipients(subnodes),
            Attachments = depth < 4 ? ReadAttachments(subnodes, depth) : [],
        };
    }

    private List<PstRecipient> ReadRecipients(PstSubnodes subnodes)
    {
        var list = new List<PstRecipient>();
        // A message without a recipient table yields an empty list.
        if (!subnodes.Contains(RecipientTableNid)) return list;
        // On InvalidDataException the rows already added are kept, so the list may be partial.
        try
        {
            var rows = PstTable.Read(new PstHeap(subnodes.ReadBlocks(RecipientTableNid),
                subnodes.Children(RecipientTableNid), File.Is4K));
            foreach (var r in rows)
            {
                string? addrType = r.GetString(AddressType);
                // Bei AddressType "EX" enthält PidTagEmailAddress eine X.500-Adresse; die SMTP-Adresse wird bevorzugt.
                string? email = r.GetString(SmtpAddress)
                                ?? (addrType == "EX" ? null : r.GetString(EmailAddress))
                                ?? r.GetString(EmailAddress) ?? "";
                // The display name falls back to the address; a missing RecipientType counts as
                // To.
                list.Add(new PstRecipient(r.GetString(DisplayName) ?? email, email, r.GetInt32(RecipientType) ?? PstRecipientType.To));
            }
        }
        catch (InvalidDataException) { }
        return list;
    }

    private List<PstAttachment> ReadAttachments(PstSubnodes subnodes, int depth)
    {
        var list = new List<PstAttachment>();
        if (!subnodes.Contains(AttachmentTableNid)) return list;

        List<PstRow> rows;
        try
        {
            // If the attachment table cannot be read, no attachments are returned.
            rows = PstTable.Read(new PstHeap(subnodes.ReadBlocks(AttachmentTableNid),
                subnodes.Children(AttachmentTableNid), File.Is4K));
        }
        catch (InvalidDataException) { return list; }

        int i = 0;
        foreach (var r in rows)
        {
            // Counted before any skip, so an unnamed third row becomes "Anhang 3" even if earlier
            // rows were skipped.
            i++;
            int? subNid = r.GetInt32(LtpRowId);
            // Rows without a row id, or whose id is not among the message's subnodes, are skipped.
            if (!subNid.HasValue || !subnodes.Contains((uint)subNid.Value)) continue;

            PstPropertyContext attach;
            PstSubnodes attachSubs;
            // An InvalidDataException drops only this attachment; the remaining rows are still
            // read.
            try
            {
                attachSubs = subnodes.Children((uint)subNid.Value);
                attach = new PstPropertyContext(new PstHeap(subnodes.ReadBlocks((uint)subNid.Value), attachSubs, File.Is4K));

                int method = attach.GetInt32(AttachMethod) ?? AttachByValue;
                string? name = attach.GetString(AttachLongFilename)
                               ?? attach.GetString(AttachFilename)
                               ?? attach.GetString(DisplayName);

                PstMessage? embedded = null;
                byte[] data = [];
                // An embedded message is read only when the method is 5, AttachData holds an
                // object nid, and that nid is found among the attachment's subnodes. If any of
                // these fails, AttachData is read as binary, or left empty if it is absent. Item1
                // locates the data blocks and Item2 the subnode blocks.
                if (method == AttachEmbeddedMessage && attach.GetObjectNid(AttachData) is { } embNid
                    && attachSubs.Get(embNid) is { } location)
                {
                    embedded = ReadMessage(File.ReadDataBlocks(location.Item1), new PstSubnodes(File, File.ReadSubnodes(location.Item2)), depth + 1);
                    // A nameless embedded attachment takes its message's subject as its name.
                    name ??= embedded.Subject;
                }
                else
                {
                    data = attach.GetBinary(AttachData) ?? [];
                }

                list.Add(new PstAttachment
                {
                    FileName = string.IsNullOrWhiteSpace(name) ? $"Anhang {i}" : name,
                    MimeType = attach.GetString(AttachMime),
                    Data = data,
                    ContentId = attach.GetString(AttachContentId),
                    Inline = attach.GetBool(AttachmentHidden)
                             || ((attach.GetInt32(AttachFlags) ?? 0) & 0x4) != 0,
                    Embedded = embedded,
                });
            }
            catch (InvalidDataException) { }
        }
        return list;
    }
}
