/*
 * Sorts files from a copied source tree into transfer reasons, and then into Keep, Unsure or Skip
 * decisions. DetectLayout tells a Windows install, a phone or a plain folder apart by the root's
 * folders. Classify splits each relative path into folders and a name, then runs a fixed order of
 * checks: recycle bin, junk names, system-only areas, AppData, thumbnail and cache folders,
 * messenger folders, and finally the file's kind by extension. DecisionOf relies on the numeric
 * order of TransferReason values, so that order decides which reasons are skipped.
 */
namespace DALSARIO.Explorer.Core.Transfer;

/// <summary>
/// What is worth taking across and what is not, judged from a file's folders, name and size.
/// A system image's operating-system files are let go.
/// </summary>
public static class TransferRules
{
    /// <summary>Photographs under this are counted as thumbnails.</summary>
    public const long SmallImageLimit = 10 * 1024;

    /// <summary>
    /// Maps an ending with its leading dot to a kind, ignoring case; it is built once when the
    /// class is first used.
    /// </summary>
    static readonly Dictionary<string, FileKind> Kinds = Build();

    static Dictionary<string, FileKind> Build()
    {
        // If an ending appeared in two lists, the later Add call would overwrite the earlier one.
        var map = new Dictionary<string, FileKind>(StringComparer.OrdinalIgnoreCase);

        void Add(FileKind kind, string list)
        {
            // Each ending gets a dot so keys match Path.GetExtension output, such as ".jpg" for
            // "a.JPG".
            foreach (var name in list.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                map["." + name] = kind;
        }

        Add(FileKind.Photo, "jpg jpeg jpe jfif heic heif png gif bmp tif tiff webp psd cr2 cr3 nef nrw arw srf sr2 orf rw2 dng raf pef srw x3f");
        Add(FileKind.Video, "mp4 m4v mov avi mkv wmv mpg mpeg mts m2ts mod tod vob 3gp 3g2 flv webm asf");
        Add(FileKind.Music, "mp3 m4a aac flac wav wma ogg oga opus aif aiff mid midi amr");
        Add(FileKind.Document, "doc docx docm dot dotx rtf odt ott xls xlsx xlsm xlsb ods csv ppt pptx pptm pps ppsx odp pdf txt md pages numbers key vsd vsdx one pub xps oxps epub mobi dwg dxf skp tex html htm xml json kdbx");
        Add(FileKind.Mail, "pst ost eml msg mbox mbx dbx nsf vcf ics");
        Add(FileKind.Database, "mdb accdb mde accde sqlite sqlite3 db db3 mdf ldf ndf fdb gdb dbf sdf myd ibd frm");
        Add(FileKind.Archive, "zip rar 7z tar gz tgz bz2 xz cab iso img vhd vhdx vmdk wim");
        Add(FileKind.Program, "exe msi msix msixbundle appx appxbundle dll sys ocx com bat cmd ps1 vbs scr apk");

        return map;
    }

    /// <summary>What kind of object a file by its ending is.</summary>
    public static FileKind KindOf(string extension) =>
        Kinds.TryGetValue(extension, out var kind) ? kind : FileKind.Other;

    /// <summary>Keep, Unsure or Skip for a reason the classification produces.</summary>
    public static TransferDecision DecisionOf(TransferReason reason) => reason switch
    {
        > TransferReason.OutlookOffline => TransferDecision.Skip,
        >= TransferReason.Unsure => TransferDecision.Unsure,
        _ => TransferDecision.Keep,
    };

    /// <summary>
    /// What sort of tree this is. A system image is recognised by the folders that cannot exist
    /// anywhere else, not by its drive letter.
    /// </summary>
    public static SourceLayout DetectLayout(string root)
    {
        // Names may hold a backslash, so nested folders such as Windows\System32 are checked under
        // root.
        bool Has(string name) => Directory.Exists(Path.Combine(root, name));

        // System32 alone is not enough; a profiles folder must sit beside it.
        if (Has("Windows\\System32") && (Has("Users") || Has("Documents and Settings")))
            return SourceLayout.WindowsInstall;

        // DCIM alone marks a phone, but an Android folder needs one of the companion folders too.
        if (Has("DCIM") || (Has("Android") && (Has("Download") || Has("Pictures") || Has("WhatsApp"))))
            return SourceLayout.Phone;

        return SourceLayout.Folder;
    }

    /// <summary>
    /// Why one file from a general record is or is not work. relativePath runs without a leading
    /// separator and names the file as its last part.
    /// </summary>
    public static TransferReason Classify(string relativePath, long length, bool systemRoot)
    {
        // Empty entries are dropped, so a doubled separator adds no empty folder name.
        var parts = relativePath.Split('\\', StringSplitOptions.RemoveEmptyEntries);
        // An empty path, or one made only of separators, is kept as the user's own file.
        if (parts.Length == 0) return TransferReason.OwnFiles;

        var name = parts[^1];
        var folders = parts[..^1];
        // An empty extension has no table entry, so it yields FileKind.Other.
        var extension = Path.GetExtension(name);
        var kind = KindOf(extension);

        // The recycle bin goes away everywhere.
        if (Any(folders, "$recycle.bin", "recycler", "recycled"))
            return TransferReason.RecycleBin;

        // Junk is tested before the system areas, so a junk name anywhere returns Junk rather than
        // System.
        if (IsJunk(name, extension))
            return TransferReason.Junk;

        if (systemRoot)
        {
            // An empty string matches none of the folder names below, so root-level files reach
            // only the page-file check.
            var first = folders.Length > 0 ? folders[0] : "";

            // Pagefile, hiberfil, the boot sectors.
            if (folders.Length == 0 &&
                Is(name, "pagefile.sys", "hiberfil.sys", "swapfile.sys", "bootmgr", "bootnxt", "dumpstack.log.tmp"))
                return TransferReason.System;

            if (Is(first, "windows", "windows.old", "$windows.~bt", "$windows.~ws", "$winreagent", "$sysreset",
                        "system volume information", "recovery", "boot", "efi", "perflogs", "msocache",
                        "config.msi", "intel", "amd", "nvidia", "drivers", "$getcurrent", "onedrivetemp"))
                return TransferReason.System;

            if (Is(first, "program files", "program files (x86)", "programme", "programdata"))
                return ProgramArea(kind, extension, folders);

            // A file lying directly in Users has no profile folder and falls through to the
            // general checks.
            if (Is(first, "users", "documents and settings", "benutzer") && folders.Length >= 2)
            {
                var user = folders[1];

                // The default profiles hold nothing anyone made.
                if (Is(user, "default", "default user", "all users", "defaultapppool"))
                    return TransferReason.System;

                // Only ntuser files directly in the profile folder count here, such as
                // Users\me\NTUSER.DAT.
                if (folders.Length == 2 && name.StartsWith("ntuser", StringComparison.OrdinalIgnoreCase))
                    return TransferReason.System;

                // For Users\me\AppData\Roaming\x.pst, rest is AppData and Roaming, and AppData
                // returns Mail.
                var rest = folders[2..];
                if (rest.Length > 0 && Is(rest[0], "appdata", "local settings", "application data", "anwendungsdaten", "lokale einstellungen"))
                    return AppData(kind, extension, name, rest);
            }
        }
        else if (folders.Length > 0 && Is(folders[0], "appdata"))
        {
            // Without a system root, only an AppData folder at the top is handled as AppData.
            return AppData(kind, extension, name, folders);
        }

        // A thumbnail folder only matters for photos; other kinds keep going.
        if (Any(folders, ".thumbnails", ".thumbs", ".thumbcache", "thumbnails") && kind == FileKind.Photo)
            return TransferReason.Thumbnails;

        // A match on any folder level counts, so Music\temp\a.mp3 returns Caches.
        if (Any(folders, "cache", ".cache", "caches", "temp", "tmp", ".tmp", ".trash", ".trashed",
                "node_modules", "__pycache__", "lost.dir"))
            return TransferReason.Caches;

        // Pair needs the two names adjacent and in order, as in Android\data\app\file.
        if (Pair(folders, "android", "data") || Pair(folders, "android", "obb"))
            return TransferReason.ProgramData;

        // In messenger folders a sent folder wins over the junk folders; when nothing matches, the
        // file falls through to ByKind.
        if (Any(folders, "whatsapp", "com.whatsapp", "telegram", "signal"))
        {
            if (Any(folders, "sent")) return TransferReason.SentCopies;
            if (Any(folders, ".statuses", ".shared", "whatsapp stickers", ".stickers", "stickers", "wallpaper", ".links",
                            "whatsapp profile photos"))
                return TransferReason.Junk;
            if (Any(folders, "databases", "backups") || kind == FileKind.Database) return TransferReason.Databases;
        }

        return ByKind(kind, extension, length);
    }

    /// <summary>
    /// Photos under 10240 bytes count as thumbnails: 8000 bytes gives Thumbnails, and 10240 gives
    /// Photos. Unknown endings are Unsure unless they are .url or .website.
    /// </summary>
    static TransferReason ByKind(FileKind kind, string extension, long length) => kind switch
    {
        FileKind.Photo => length < SmallImageLimit ? TransferReason.Thumbnails : TransferReason.Photos,
        FileKind.Video => TransferReason.Videos,
        FileKind.Music => TransferReason.Music,
        FileKind.Document => TransferReason.Documents,
        FileKind.Mail => Is(extension, ".ost") ? TransferReason.OutlookOffline : TransferReason.Mail,
        FileKind.Database => TransferReason.Databases,
        FileKind.Archive => TransferReason.Archives,
        FileKind.Program => TransferReason.Programs,
        _ => Is(extension, ".url", ".website") ? TransferReason.Bookmarks : TransferReason.Unsure,
    };

    /// <summary>A program's own area: its mail store and its databases are work, the rest is not.</summary>
    static TransferReason ProgramArea(FileKind kind, string extension, ReadOnlySpan<string> folders)
    {
        // A .pst is kept as mail wherever it lies among program files.
        if (Is(extension, ".pst")) return TransferReason.Mail;
        if (IsBusinessDatabase(extension))
        {
            // Databases under vendor or package folders are treated as installed files, not work.
            if (!Any(folders, "microsoft", "windows", "package cache", "packages"))
                return TransferReason.Databases;
        }
        return TransferReason.System;
    }

    /// <summary>What lies under AppData. Mail, bookmarks and databases under it are work.</summary>
    static TransferReason AppData(FileKind kind, string extension, string name, ReadOnlySpan<string> folders)
    {
        // Mail endings are tested first, so a .pst inside a cache folder still counts as Mail.
        if (Is(extension, ".pst", ".eml", ".dbx", ".mbx")) return TransferReason.Mail;
        // A duplicate store beside the real one.
        if (Is(extension, ".ost")) return TransferReason.OutlookOffline;

        // Thunderbird files count only inside its mail folders or as the named address-book and
        // history files; .msf indexes become MailCache.
        if (Any(folders, "thunderbird") &&
            (Any(folders, "mail", "imapmail") || Is(name, "abook.sqlite", "abook.mab", "history.sqlite")))
        {
            if (!Is(extension, ".msf"))
                return TransferReason.Mail;
            return TransferReason.MailCache;
        }

        // A file named bookmarks counts only when some folder above it is named user data.
        if (Is(name, "bookmarks") && Any(folders, "user data")) return TransferReason.Bookmarks;
        if (Is(name, "places.sqlite") && Any(folders, "firefox")) return TransferReason.Bookmarks;
        if (Is(name, "favorites.json") || (Any(folders, "favorites", "favoriten") && Is(extension, ".url")))
            return TransferReason.Bookmarks;

        // These cache folders are checked after mail and bookmarks, so those still win inside
        // them.
        if (Any(folders, "cache", "cache2", "code cache", "gpucache", "inetcache", "temporary internet files",
                "temp", "crashdumps", "crashpad", "thumbcache", "d3dscache", "packages", "webcache", "logs",
                "service worker"))
            return TransferReason.Caches;

        // Only the endings in IsBusinessDatabase count here; a .sqlite or .db file under AppData
        // becomes ProgramData.
        if (IsBusinessDatabase(extension)) return TransferReason.Databases;

        // Anything else under AppData is treated as program data.
        return TransferReason.ProgramData;
    }

    /// <summary>
    /// A narrower list than FileKind.Database: it holds none of sqlite, db or the other general
    /// endings.
    /// </summary>
    static bool IsBusinessDatabase(string extension) =>
        Is(extension, ".mdb", ".accdb", ".mde", ".accde", ".fdb", ".gdb", ".mdf", ".ldf", ".ndf", ".dbf");

    static bool IsJunk(string name, string extension)
    {
        // The "~$" and "._" prefixes are compared by exact case.
        if (Is(name, "thumbs.db", "ehthumbs.db", "ehthumbs_vista.db", "desktop.ini", ".ds_store", ".nomedia",
                "iconcache.db", ".localized") ||
            name.StartsWith("~$", StringComparison.Ordinal) ||
            name.StartsWith("._", StringComparison.Ordinal))
            return true;
        return Is(extension, ".tmp", ".temp", ".lnk", ".log", ".etl", ".dmp", ".crdownload", ".part", ".partial");
    }

    /// <summary>
    /// Comparison ignores case; with no names given the result is false.
    /// </summary>
    static bool Is(string value, params ReadOnlySpan<string> names)
    {
        foreach (var name in names)
            if (value.Equals(name, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>
    /// Returns true when any folder matches any name; with no folders the result is false.
    /// </summary>
    static bool Any(ReadOnlySpan<string> folders, params ReadOnlySpan<string> names)
    {
        foreach (var folder in folders)
            if (Is(folder, names)) return true;
        return false;
    }

    static bool Pair(ReadOnlySpan<string> folders, string first, string second)
    {
        // The i + 1 bound means fewer than two folders always give false.
        for (var i = 0; i + 1 < folders.Length; i++)
            if (Is(folders[i], first) && Is(folders[i + 1], second)) return true;
        return false;
    }
}
