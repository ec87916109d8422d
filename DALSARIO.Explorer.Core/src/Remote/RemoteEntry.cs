namespace DALSARIO.Explorer.Core.Remote;

/// <summary>
/// One entry of a remote directory. Permissions are formatted from the raw mode.
/// </summary>
public sealed record RemoteEntry(
    string Name,
    string FullPath,
    bool IsDirectory,
    bool IsLink,
    long Size,
    DateTimeOffset ModifiedAt,
    int Mode,
    int UserId,
    int GroupId,
    string? Owner = null)
{
    public bool IsHidden => Name.StartsWith('.');

    public string Permissions => UnixMode.Format(Mode, IsDirectory, IsLink);
}

/// <summary>
/// POSIX file mode as the ten classic characters, as octal text and as flags.
/// </summary>
public static class UnixMode
{
    public static string Format(int mode, bool isDirectory, bool isLink)
    {
        const string rwx = "rwxrwxrwx";
        Span<char> text = stackalloc char[10];
        text[0] = isLink ? 'l' : isDirectory ? 'd' : '-';
        for (var i = 0; i < 9; i++)
            text[i + 1] = (mode & (1 << (8 - i))) != 0 ? rwx[i] : '-';
        return new string(text);
    }

    /// <summary>644 or 0644 is chmod 0644, anything else is nothing.</summary>
    public static int? ParseOctal(string text)
    {
        var digits = text.Trim();
        // A leading zero is accepted only before three digits: "0644" passes, while "00644" and
        // "64" give null.
        if (digits.Length == 4 && digits[0] == '0') digits = digits[1..];
        return digits.Length == 3 && digits.All(c => c is >= '0' and <= '7') ? Convert.ToInt32(digits, 8) : null;
    }

    /// <summary>
    /// The mask keeps only the permission bits and drops type and special bits; padding keeps three
    /// digits, so 7 gives "007".
    /// </summary>
    public static string ToOctal(int mode) => Convert.ToString(mode & 511, 8).PadLeft(3, '0');

    public static int FromFlags(bool ur, bool uw, bool ux, bool gr, bool gw, bool gx, bool or, bool ow, bool ox) =>
        (ur ? 256 : 0) | (uw ? 128 : 0) | (ux ? 64 : 0)
        | (gr ? 32 : 0) | (gw ? 16 : 0) | (gx ? 8 : 0)
        | (or ? 4 : 0) | (ow ? 2 : 0) | (ox ? 1 : 0);
}

/// <summary>
/// Disk usage of the filesystem holding a path.
/// </summary>
public sealed record RemoteSpace(long Total, long Free)
{
    /// <summary>
    /// Clamped so that a Free larger than Total never shows negative use.
    /// </summary>
    public long Used => Math.Max(0, Total - Free);

    public double UsedPercent => Total > 0 ? 100.0 * Used / Total : 0;

    public bool IsAlmostFull => UsedPercent >= 90;
}

/// <summary>Absolute POSIX paths with "/" as the separator, whatever the client's OS is.</summary>
public static class RemotePath
{
    public static string Combine(string folder, string name) =>
        name.StartsWith('/') ? Normalize(name) : Normalize(folder.TrimEnd('/') + "/" + name);

    public static string? Parent(string path)
    {
        var normalized = Normalize(path);
        if (normalized is "/") return null;
        var slash = normalized.LastIndexOf('/');
        return slash <= 0 ? "/" : normalized[..slash];
    }

    public static string Name(string path)
    {
        var normalized = Normalize(path);
        return normalized is "/" ? "/" : normalized[(normalized.LastIndexOf('/') + 1)..];
    }

    /// <summary>One leading slash, no trailing slash, no "." or ".." segments.</summary>
    public static string Normalize(string path)
    {
        var segments = new List<string>();
        foreach (var part in path.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            if (part == ".") continue;
            if (part == "..")
            {
                // A ".." at the root is dropped, so "/../x" gives "/x".
                if (segments.Count > 0) segments.RemoveAt(segments.Count - 1);
                continue;
            }
            segments.Add(part);
        }
        return "/" + string.Join('/', segments);
    }

    public static bool IsValidName(string name) =>
        name.Length > 0 && name.Length <= 255 && name is not "." and not ".." &&
        !name.Contains('/') && !name.Contains('\0');

    /// <summary>The root and its direct children.</summary>
    public static bool IsProtected(string path) => Normalize(path).Count(c => c == '/') <= 1;

    /// <summary>A single file name as Windows will accept it, for saving a remote file to disk.</summary>
    public static string LocalName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Trailing spaces and dots are trimmed because Windows does not keep them, so "a." becomes
        // "a".
        var safe = new string(name.Select(c => Array.IndexOf(invalid, c) >= 0 ? '_' : c).ToArray()).TrimEnd(' ', '.');
        // A name of only dots or spaces, such as "..", trims to nothing and becomes "_".
        return safe.Length == 0 ? "_" : safe;
    }
}
