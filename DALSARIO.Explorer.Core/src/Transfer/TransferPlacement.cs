using System.Globalization;
using System.Text.RegularExpressions;

namespace DALSARIO.Explorer.Core.Transfer;

/// <summary>
/// Where files end up inside the destination folder. A source folder can
/// be <b>kept</b> as it is or <b>sorted</b> by each file's camera or date.
///
/// A setting covers everything in its folder and the folders beneath it,
/// unless a folder further down has a setting of its own.
/// </summary>
public sealed partial class TransferPlacement
{
    /// <summary>
    /// Folder names, relative to the source, with a new structure under them.
    /// The empty string is the source folder itself.
    /// </summary>
    private readonly Dictionary<string, FolderPlacement> _folders = new(StringComparer.OrdinalIgnoreCase);

    public IReadOnlyDictionary<string, FolderPlacement> Folders => _folders;

    /// <summary>Untouched would just copy the source.</summary>
    public bool IsDefault => _folders.Values.All(p => p.Mode == PlacementMode.Keep);

    /// <summary>
    /// The placement a newly scanned source is offered. A phone's own
    /// camera folders are sorted by their date instead of being copied
    /// along with their internal folder numbers.
    /// </summary>
    public static TransferPlacement For(TransferScan scan, PlacementNames? names = null)
    {
        var placement = new TransferPlacement { Names = names ?? PlacementNames.German };
        if (scan.Layout == SourceLayout.Phone)
        {
            // The prefix test already guarantees at least five characters, so [..4] is safe and
            // keeps the folder's own spelling of DCIM.
            var dcim = scan.Entries.FirstOrDefault(e => e.RelativePath.StartsWith(@"DCIM\", StringComparison.OrdinalIgnoreCase));
            if (dcim is not null)
                placement.Set(dcim.RelativePath[..4], new FolderPlacement(PlacementMode.ByDate, KeepFolderNames: true));
        }
        return placement;
    }

    /// <summary>
    /// Returns only a setting made on this exact folder, never an inherited one.
    /// </summary>
    public FolderPlacement? Get(string folder) => _folders.GetValueOrDefault(Normalize(folder));

    public void Set(string folder, FolderPlacement? placement)
    {
        // Removing a setting lets the folder inherit from its parent again.
        if (placement is null) _folders.Remove(Normalize(folder));
        else _folders[Normalize(folder)] = placement;
    }

    /// <summary>The setting a file takes, and where that setting is.</summary>
    public (string Folder, FolderPlacement Placement) Effective(string folder)
    {
        folder = Normalize(folder);
        while (true)
        {
            // Walks up one level at a time, so "DCIM\100ANDRO" tries "DCIM\100ANDRO", then "DCIM",
            // then "". The lookup comes before the empty check so that a setting on the source
            // folder itself is honoured.
            if (_folders.TryGetValue(folder, out var placement)) return (folder, placement);
            // With nothing set on any ancestor, the file is copied as it is.
            if (folder.Length == 0) return ("", FolderPlacement.Keep);
            var slash = folder.LastIndexOf('\\');
            folder = slash < 0 ? "" : folder[..slash];
        }
    }

    public static string FolderOf(TransferEntry entry) => Path.GetDirectoryName(entry.RelativePath) ?? "";

    public bool NeedsMedia(TransferEntry entry) => Effective(FolderOf(entry)).Placement.NeedsMedia;

    /// <summary>Files whose date or camera the destination depends on.</summary>
    public List<TransferEntry> MissingMedia(IEnumerable<TransferEntry> entries) =>
        entries.Where(e => e.Media is null && NeedsMedia(e)).ToList();

    /// <summary>
    /// Reads date and camera only for the files whose destination sorts
    /// by them.
    /// </summary>
    public void EnsureMedia(IEnumerable<TransferEntry> entries, IProgress<(int Done, int Total)>? progress, CancellationToken ct) =>
        ReadMedia(MissingMedia(entries), progress, ct);

    public static void ReadMedia(IReadOnlyList<TransferEntry> entries, IProgress<(int Done, int Total)>? progress, CancellationToken ct)
    {
        for (var i = 0; i < entries.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            // ??= keeps media that was read earlier.
            entries[i].Media ??= MediaInfoReader.Read(entries[i]);
            // Reports on the first file and every 25th after it.
            if (i % 25 == 0) progress?.Report((i, entries.Count));
        }
        // Always reports completion, even for an empty list as (0, 0).
        progress?.Report((entries.Count, entries.Count));
    }

    public TransferPlacement Clone()
    {
        var copy = new TransferPlacement { Names = Names };
        foreach (var (folder, placement) in _folders)
            copy._folders[folder] = placement;
        return copy;
    }

    /// <summary>
    /// Where a file lands beneath the destination.
    /// </summary>
    public string TargetRelative(TransferScan scan, TransferEntry entry)
    {
        var (folder, placement) = Effective(FolderOf(entry));
        if (placement.Mode == PlacementMode.Keep)
            return TransferCopier.TargetRelative(scan, entry);

        // Reads date and camera here when EnsureMedia did not, and stores them on the entry so
        // they are read only once.
        var media = placement.NeedsMedia ? entry.Media ?? (entry.Media = MediaInfoReader.Read(entry)) : null;
        var label = placement.KeepFolderNames ? FolderLabel(folder, FolderOf(entry)) : null;
        var parts = new List<string> { TransferCopier.KeepFolder(scan, folder) };
        switch (placement.Mode)
        {
            case PlacementMode.ByDate:
                AddDate();
                break;
            case PlacementMode.ByCamera:
                parts.Add(SafeName(media?.Camera) ?? Names.NoCamera);
                if (label is not null) parts.Add(label);
                break;
            case PlacementMode.ByCameraAndDate:
                parts.Add(SafeName(media?.Camera) ?? Names.NoCamera);
                AddDate();
                break;
            case PlacementMode.Flat:
                if (label is not null) parts.Add(label);
                break;
        }
        parts.Add(Path.GetFileName(entry.RelativePath));
        // Empty parts are dropped, for example when the kept folder is the source root.
        return Path.Join(parts.Where(p => p.Length > 0).ToArray());

        void AddDate()
        {
            if (media?.Date is not { } date)
            {
                // The kept folders carry their own names here too, and
                // without a date they could all collide in one.
                parts.Add(Names.NoDate);
                if (label is not null) parts.Add(label);
                return;
            }
            parts.Add(date.Year.ToString(CultureInfo.InvariantCulture));
            var month = date.ToString("yyyy-MM", CultureInfo.InvariantCulture);
            // A date in month MM of year YYYY becomes "YYYY\YYYY-MM label", so kept folders stay
            // apart within each month.
            parts.Add(label is null ? month : month + " " + label);
        }
    }

    /// <summary>
    /// The folders between the setting's folder and the file, joined into
    /// one label. Generic ones such as DCIM, Camera or numbered camera
    /// folders are left out.
    /// </summary>
    public static string? FolderLabel(string settingFolder, string fileFolder)
    {
        // Skips the setting folder and its backslash. With setting "DCIM" (length 4) the label
        // starts at index 5, so "DCIM\Urlaub" gives "Urlaub". An empty setting folder is the
        // source, so nothing is skipped.
        var labelStart = settingFolder.Length == 0 ? 0 : settingFolder.Length + 1;
        if (fileFolder.Length <= labelStart) return null;
        var names = fileFolder[labelStart..].Split('\\')
            .Where(n => !Generic().IsMatch(n))
            .Select(SafeName)
            .OfType<string>()
            .ToList();
        return names.Count > 0 ? string.Join(" – ", names) : null;
    }

    /// <summary>
    /// Drops names that say nothing about the content: common picture folder names and names made
    /// only of digits, spaces and separators.
    /// </summary>
    [GeneratedRegex(@"^(dcim|camera|kamera|pictures|bilder|eigene bilder|my pictures|photos|fotos|images|videos|eigene videos|my videos|neuer ordner|new folder|\d{3}[a-z0-9_]{5}|\d{3}_\d{4}|[\d\s._-]+)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex Generic();

    private static string? SafeName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        // Characters not allowed in file names become spaces. The next line collapses runs of
        // spaces and trims dots and spaces from both ends.
        var clean = new string(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? ' ' : c).ToArray());
        clean = string.Join(' ', clean.Split(' ', StringSplitOptions.RemoveEmptyEntries)).Trim('.', ' ');
        // Caps a label at 60 characters. A name left empty becomes null, so callers fall back to
        // their default.
        if (clean.Length > 60) clean = clean[..60].TrimEnd('.', ' ');
        return clean.Length > 0 ? clean : null;
    }

    private static string Normalize(string folder) => folder.Trim('\\');

    public PlacementNames Names { get; init; } = PlacementNames.German;
}
