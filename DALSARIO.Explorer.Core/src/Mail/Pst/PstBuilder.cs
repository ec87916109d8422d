/*
 * Creates a new Unicode PST file. It hands out node IDs from per-type counters and keeps the
 * folder tree and message rows in memory until Complete writes the store's fixed nodes. The
 * constructor creates the root and three standard folders, and AddFolder, NewNid and AddMessage
 * grow the store while message content goes through the shared PstNdbWriter. Complete walks the
 * folders parent-first, writes each folder's property context and its three tables, then the spam
 * search folder, search queues, hierarchy map, receive-folder table, outgoing queue and empty
 * template tables. Last, it passes the counters to the NDB writer, and after that every builder
 * call that checks the completed flag throws.
 */
using System.Text;

namespace DALSARIO.Explorer.Core.Mail.Pst;

/// <summary>Localised names of the store's standard folders.</summary>
public sealed record PstBuilderNames(
    string TopOfStore,
    string SearchRoot,
    string DeletedItems)
{
    /// <summary>
    /// Used by Create whenever no names are passed.
    /// </summary>
    public static PstBuilderNames German { get; } = new(
        "Oberste Ebene der Outlook-Datendatei", "Suchpfad", "Gelöschte Elemente");

    public static PstBuilderNames English { get; } = new(
        "Top of Outlook data file", "Search Root", "Deleted Items");
}

/// <summary>
/// Fresh Unicode PST writer (MS-PST): the message store, folders, messages
/// and the store's fixed nodes. The node and block B-trees are written when
/// <see cref="Complete"/> is called.
/// </summary>
public sealed class PstBuilder : IDisposable
{
    // Canonical Unicode NIDs.
    private const uint NidMessageStore = 0x21, NidNameToIdMap = 0x61, NidRootFolder = 0x122;
    private const uint NidSearchManagementQueue = 0x1E1, NidSearchActivityList = 0x201;
    private const uint NidReceiveFolderTable = 0x62B, NidOutgoingQueue = 0x64C;
    private const uint NidHierarchyMap = 0xC01, NidSearchQueue = 0xEC1, NidSpamSearchFolder = 0x2223;

    private readonly PstNdbWriter _ndb;
    private readonly string _displayName;
    private readonly Guid _storeId = Guid.NewGuid();
    /// <summary>
    /// One counter per node type, 32 slots for the 5-bit type field. NextNid pre-increments a slot,
    /// so a counter holds the last index it issued. Complete passes the whole array to the NDB
    /// writer.
    /// </summary>
    private readonly uint[] _highWater = new uint[32];
    private readonly PstBuilderFolder _topOfStore;
    private readonly PstBuilderFolder _searchRoot;
    private readonly PstBuilderFolder _deletedItems;
    /// <summary>Folder that receives arriving mail (default: root folder).</summary>
    private PstBuilderFolder? _receiveFolder;
    private bool _completed;

    private PstBuilder(string path, string displayName, PstBuilderNames names)
    {
        _ndb = new PstNdbWriter(path);
        _displayName = displayName;
        // With 1024 as the start value, the first NID of an ordinary type gets index 1025.
        Array.Fill(_highWater, 1024u);
        // These node types start in reserved, higher index ranges.
        _highWater[3] = _highWater[6] = _highWater[7] = _highWater[16] = 0x4000u;
        // NextNid pre-increments, so type 8 starts issuing at index 0x8001 and type 4 at 0x10001.
        _highWater[8] = 0x8000u;
        _highWater[4] = 0x10000u;
        // The root uses the fixed NID 0x122 instead of NextNid, so it advances no counter and has
        // no parent.
        Root = new PstBuilderFolder(NidRootFolder, "", null, null);
        // Folder NIDs come out in call order. With the default counters, TopOfStore gets index
        // 1025, which is (1025 << 5) | 2 = 0x8022, SearchRoot gets 0x8042 and DeletedItems gets
        // 0x8062.
        _topOfStore = NewFolder(names.TopOfStore, null, Root);
        _searchRoot = NewFolder(names.SearchRoot, null, Root);
        _deletedItems = NewFolder(names.DeletedItems, null, _topOfStore);
    }

    /// <param name="names">Localised top/search/deleted folder names (PR_DISPLAY_NAME).</param>
    public static PstBuilder Create(string path, string displayName, PstBuilderNames? names = null)
        => new(path, displayName, names ?? PstBuilderNames.German);

    /// <summary>Virtual account root (empty name; invisible in folder lists).</summary>
    public PstBuilderFolder Root { get; }

    /// <summary>Actual top-level folder ("Top of ... Data File").</summary>
    public PstBuilderFolder TopOfStore => _topOfStore;
    public PstBuilderFolder SearchRoot => _searchRoot;
    public PstBuilderFolder DeletedItems => _deletedItems;

    /// <summary>Folder that receives arriving mail (default: root folder).</summary>
    public PstBuilderFolder? ReceiveFolder { get => _receiveFolder; set => _receiveFolder = value; }

    public void Dispose() => _ndb.Dispose();

    internal PstNdbWriter Ndb => _ndb;

    /// <summary>Current file size in bytes (grows as messages are added).</summary>
    public long Length => _ndb.Length;

    /// <summary>
    /// Properties of the name-to-ID map; an empty map is written when null.
    /// </summary>
    internal List<PstProp>? NameMap { get; set; }

    internal uint NewNid(int type)
    {
        // IDs issued after Complete would fall outside the counters already handed to the NDB
        // writer, so this throws instead.
        ObjectDisposedException.ThrowIf(_completed, this);
        return NextNid(type);
    }

    internal void AddMessage(PstBuilderFolder folder, uint nid,
        (ulong Data, ulong SubNode) content,
        IReadOnlyList<PstProp> contentRow, bool unread)
    {
        ObjectDisposedException.ThrowIf(_completed, this);
        // Registers the message node under the folder's NID. Its row is only collected here, and
        // Complete writes it into the folder's contents table. The Unread counter becomes the
        // folder's 0x3603 value.
        Node(nid, content, folder.Nid);
        folder.ContentRows.Add(contentRow);
        if (unread) folder.Unread++;
    }

    private uint NextNid(int type)
    {
        // The index is shifted past the 5 type bits and the type is ORed in. Type 2 at counter
        // 1024 gives index 1025 and NID 0x8022.
        var index = ++_highWater[type];
        return (index << 5) | (uint)type;
    }

    private PstBuilderFolder NewFolder(string name, string? containerClass, PstBuilderFolder parent)
    {
        // Hierarchy, contents and associated contents table indexes
        // align with the folder's index.
        var nid = NextNid(0x02);
        // The three table types are pinned to the folder counter. Table derives their NIDs from
        // each folder NID, so the high-water values passed on cover those table NIDs.
        _highWater[0x0D] =
        _highWater[0x0E] =
        _highWater[0x0F] = _highWater[0x02];
        return new PstBuilderFolder(nid, name, containerClass, parent);
    }

    /// <summary>
    /// Adds a subfolder below <paramref name="parent"/>.
    /// </summary>
    public PstBuilderFolder AddFolder(PstBuilderFolder parent, string name, string? containerClass = null)
    {
        ObjectDisposedException.ThrowIf(_completed, this);
        return NewFolder(name, containerClass, parent);
    }

    /// <summary>
    /// Bytes 0 to 3 stay zero, bytes 4 to 19 hold the store GUID and bytes 20 to 23 the NID in the
    /// machine's byte order.
    /// </summary>
    private byte[] EntryId(uint nid)
    {
        // EntryID: flags (4) + store UID (16) + NID (4).
        var id = new byte[24];
        _storeId.ToByteArray().CopyTo(id, 4);
        BitConverter.GetBytes(nid).CopyTo(id, 20);
        return id;
    }

    // ------------------------------------------------------------------ nodes

    private void Node(uint nid, (ulong Data, ulong SubNode) content, uint parent = 0)
        => _ndb.AddNode(nid, content.Data, content.SubNode, parent);

    /// <summary>
    /// Clears the low 5 type bits and puts in the given type. Folder 0x8022 with type 0x0D gives
    /// 0x802D.
    /// </summary>
    private static uint Table(uint folderNid, int type) => (folderNid & ~0x1Fu) | (uint)type;

    // ------------------------------------------------------------------ write

    public void Complete()
    {
        ObjectDisposedException.ThrowIf(_completed, this);
        // The flag is set before anything is written, so a second call throws even if this one
        // fails partway.
        _completed = true;

        // Message store.
        Node(NidMessageStore, PstLtpWriter.PropertyContext(_ndb,
        [
            // 01 00 00 00 + random GUID + 01 00 00 00.
            PstProp.Binary(0x0E34, [0x01, 0x00, 0x00, 0x00, .. Guid.NewGuid().ToByteArray(),
                0x01, 0x00, 0x00, 0x00]),
            PstProp.Binary(0x0FF9, _storeId.ToByteArray()),
            PstProp.Text(0x3001, _displayName),
            PstProp.Int32(0x35DF, 0x89),
            PstProp.Binary(0x35E0, EntryId(_topOfStore.Nid)),
            PstProp.Binary(0x35E3, EntryId(_deletedItems.Nid)),
            PstProp.Binary(0x35E7, EntryId(_searchRoot.Nid)),
            PstProp.Int32(0x67FF, 0),
        ]));
        // A null NameMap gets a minimal default map: 0x0001 set to 0xFB and three empty binaries.
        Node(NidNameToIdMap, PstLtpWriter.PropertyContext(_ndb, NameMap ??
        [
            PstProp.Int32(0x0001, 0xFB),
            PstProp.Binary(0x0002, []),
            PstProp.Binary(0x0003, []),
            PstProp.Binary(0x0004, []),
        ]));

        // Descendants yields Root first and each folder before its children.
        foreach (var folder in Descendants(Root))
        {
            var properties = new List<PstProp>
            {
                PstProp.Text(0x3001, folder.Name),
                PstProp.Int32(0x3602, folder.ContentRows.Count),
                PstProp.Int32(0x3603, folder.Unread),
                PstProp.Bool(0x360A, folder.Children.Count > 0),
            };
            if (folder.ContainerClass is not null)
                properties.Add(PstProp.Text(0x3613, folder.ContainerClass));
            if (folder.AssociatedRows.Count > 0)
                properties.Add(PstProp.Int32(0x3617, folder.AssociatedRows.Count));
            properties.AddRange(folder.Extra);
            // Root has no parent, so it is written with its own NID as parent.
            Node(folder.Nid, PstLtpWriter.PropertyContext(_ndb, properties), folder.Parent?.Nid ?? folder.Nid);
            // Each child row repeats that child's counts and flags, taken from the builder's
            // in-memory state at this point.
            var folderRows = folder.Children.Select<PstBuilderFolder, IReadOnlyList<PstProp>>(HierarchyRow).ToList();
            if (ReferenceEquals(folder, Root))
                // The root's hierarchy table also lists the spam search folder.
                folderRows.Add(SpamHierarchyRow());
            Node(Table(folder.Nid, 0x0D),
                PstLtpWriter.Table(_ndb, PstTableSchema.Hierarchy, folderRows));
            Node(Table(folder.Nid, 0x0E),
                PstLtpWriter.Table(_ndb, PstTableSchema.Contents, folder.ContentRows));
            Node(Table(folder.Nid, 0x0F),
                PstLtpWriter.Table(_ndb, PstTableSchema.AssociatedContents, folder.AssociatedRows));
        }

        // Spam search folder with an empty update queue, a criteria object
        // and an empty search contents table.
        Node(NidSpamSearchFolder, PstLtpWriter.PropertyContext(_ndb, SpamProperties()), NidRootFolder);
        // Zero data and subnode IDs register the node with no content.
        Node(Table(NidSpamSearchFolder, 0x06), (0, 0));
        Node(Table(NidSpamSearchFolder, 0x07),
            PstLtpWriter.PropertyContext(_ndb,
                [PstProp.Int32(0x660B, 0)]));
        Node(Table(NidSpamSearchFolder, 0x10),
            PstLtpWriter.Table(_ndb, PstTableSchema.SearchContents, []));

        // Search queues stay empty; the activity list names the spam search folder.
        Node(NidSearchManagementQueue, (0, 0));
        // The data block holds only the 4-byte spam folder NID.
        Node(NidSearchActivityList, (_ndb.WriteData(BitConverter.GetBytes(NidSpamSearchFolder)), 0));
        Node(NidSearchQueue, (0, 0));

        // Hierarchy map at 0xC01: empty folder-id map node.
        var hierarchyMap = new PstHeapBuilder(_ndb, 0x9C);
        // A 4-byte slot is reserved first, then overwritten with the ID returned by Tree for an
        // empty B-tree with 16-byte keys and 4-byte values. That slot becomes the heap's user
        // root.
        var rootMap = hierarchyMap.Allocate([0x00, 0x00, 0x00, 0x00]);
        hierarchyMap.Replace(rootMap, BitConverter.GetBytes(hierarchyMap.Tree(
            keySize: 0x10, dataSize: 0x04, records: [])));
        hierarchyMap.UserRoot = rootMap;
        Node(NidHierarchyMap, hierarchyMap.Write());

        // Receive folder table at 0x62B.
        Node(NidReceiveFolderTable, PstLtpWriter.Table(_ndb, PstTableSchema.ReceiveFolders, ReceiveFolderRows()));

        // Outgoing queue 0x64C.
        Node(NidOutgoingQueue, PstLtpWriter.Table(_ndb, PstTableSchema.OutgoingQueue, []));

        // Template tables 0x60D-0x6F8, all empty.
        Node(0x60D, PstLtpWriter.Table(_ndb, PstTableSchema.Hierarchy, []));
        Node(0x60E, PstLtpWriter.Table(_ndb, PstTableSchema.Contents, []));
        Node(0x60F, PstLtpWriter.Table(_ndb, PstTableSchema.AssociatedContents, []));
        Node(0x610, PstLtpWriter.Table(_ndb, PstTableSchema.SearchContents, []));
        Node(0x671, PstLtpWriter.Table(_ndb, PstTableSchema.Attachments, []));
        Node(0x692, PstLtpWriter.Table(_ndb, PstTableSchema.Recipients, []));
        Node(0x6B6, PstLtpWriter.Table(_ndb, PstTableSchema.ChangeHistory, []));
        Node(0x6D7, PstLtpWriter.Table(_ndb, PstTableSchema.Tombstones, []));
        Node(0x6F8, PstLtpWriter.Table(_ndb, PstTableSchema.TombstoneDates, []));

        // Must run last: the NDB writer gets the final counters only after every node above is
        // registered.
        _ndb.Complete(_highWater);
    }

    private List<IReadOnlyList<PstProp>> ReceiveFolderRows()
    {
        // Rows point at the receive folder, or at the root when none is set.
        var target = (int)(_receiveFolder ?? Root).Nid;
        // With no receive folder there is one row with an empty class. Otherwise there are three
        // rows for "", "IPM" and "Report.IPM", numbered 1 to 3 by i + 1.
        var rows = (_receiveFolder is null ? new[] { "" } : new[] { "", "IPM", "Report.IPM" })
            .Select((c, i) => (IReadOnlyList<PstProp>)new[]
            {
                PstProp.Int32(0x67F2, i + 1),
                PstProp.Int32(0x67F3, 1),
                PstProp.Int32(0x6605, target),
                PstProp.Text(0x001A, c),
            })
            .ToList();
        // Gets the next number after the rows above, so 4.
        if (_receiveFolder is not null)
            // IPC messages go to the root folder.
            rows.Add(new[]
            {
                PstProp.Int32(0x67F2, rows.Count + 1),
                PstProp.Int32(0x67F3, 1),
                PstProp.Int32(0x6605, (int)Root.Nid),
                PstProp.Text(0x001A, "IPC"),
            });
        return rows;
    }

    /// <summary>
    /// Recursive, depth-first and parent-first, following each folder's Children list.
    /// </summary>
    private static IEnumerable<PstBuilderFolder> Descendants(PstBuilderFolder folder)
    {
        yield return folder;
        foreach (var child in folder.Children)
            foreach (var nested in Descendants(child))
                yield return nested;
    }

    /// <summary>
    /// The row key 0x67F2 is the folder's NID. The rest repeats the core properties Complete puts
    /// in the folder's own property context, without the associated-row count or Extra.
    /// </summary>
    private static List<PstProp> HierarchyRow(PstBuilderFolder folder)
    {
        var properties = new List<PstProp>
        {
            PstProp.Int32(0x67F2, (int)folder.Nid),
            PstProp.Int32(0x67F3, 1),
            PstProp.Text(0x3001, folder.Name),
            PstProp.Int32(0x3602, folder.ContentRows.Count),
            PstProp.Int32(0x3603, folder.Unread),
            PstProp.Bool(0x360A, folder.Children.Count > 0),
        };
        if (folder.ContainerClass is not null)
            properties.Add(PstProp.Text(0x3613, folder.ContainerClass));
        return properties;
    }

    /// <summary>
    /// Shared with SpamHierarchyRow so the root's hierarchy row matches the spam folder's property
    /// context.
    /// </summary>
    private static List<PstProp> SpamProperties() =>
    [
        PstProp.Text(0x3001, "SPAM Search Folder 2"),
        PstProp.Int32(0x3602, 0),
        PstProp.Int32(0x3603, 0),
        PstProp.Bool(0x360A, false),
    ];

    private static List<PstProp> SpamHierarchyRow() =>
    [
        PstProp.Int32(0x67F2, (int)NidSpamSearchFolder),
        PstProp.Int32(0x67F3, 1),
        .. SpamProperties(),
    ];
}
