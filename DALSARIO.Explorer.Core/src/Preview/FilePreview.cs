using System.Text;
using System.Text.Unicode;

namespace DALSARIO.Explorer.Core.Preview;

/// <summary>
/// Welche Vorschau zu einer Datei gehört: Text, Bild oder Symbol des Betriebssystems.
/// </summary>
public static partial class FilePreview
{
    /// <summary>Längste Textvorschau, die gelesen wird.</summary>
    public const int MaxTextBytes = 64 * 1024;

    /// <summary>
    /// Bilder und Texte werden an der Endung erkannt, Dateien ohne Endung am Inhalt;
    /// alles andere zeigt das Symbol des Betriebssystems.
    /// </summary>
    public static PreviewKind KindOf(string path)
    {
        var extension = Path.GetExtension(path);
        if (ImageExtensions.Contains(extension)) return PreviewKind.Image;
        if (TextExtensions.Contains(extension) ||
            (extension.Length == 0 && LooksLikeText(path))) return PreviewKind.Text;
        return PreviewKind.Thumbnail;
    }

    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".jpe", ".png", ".gif", ".bmp", ".tif", ".tiff", ".ico", ".webp",
        ".heic", ".jxr", ".wdp",
    };

    /// <summary>
    /// A file named .gitignore has its whole name as extension, which is why such names are listed.
    /// </summary>
    private static readonly HashSet<string> TextExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".txt", ".log", ".md", ".csv", ".tsv", ".json", ".xml", ".xaml", ".config", ".ini",
        ".inf", ".yml", ".yaml", ".cs", ".vb", ".csproj", ".vbproj", ".sln", ".slnx", ".props", ".targets",
        ".sql", ".ps1", ".psm1", ".bat", ".cmd", ".sh", ".py", ".js", ".ts", ".css", ".html",
        ".htm", ".resx", ".editorconfig", ".gitignore", ".reg",
    };

    /// <summary>
    /// Liest höchstens <see cref="MaxTextBytes"/> Bytes der Datei als Text. Die Kodierung
    /// folgt einem Byte-Order-Mark, sonst UTF-8 oder Latin-1. Null, wenn die Datei binär ist.
    /// </summary>
    public static TextPreview? ReadText(string path)
    {
        byte[] buffer = new byte[MaxTextBytes];
        int read;
        bool truncated;
        using (var file = new FileStream(path, FileMode.Open, FileAccess.Read,
                   FileShare.ReadWrite | FileShare.Delete))
        {
            // Stops when the buffer is full or the file ends; an empty file gives empty text.
            read = file.ReadAtLeast(buffer, buffer.Length, throwOnEndOfStream: false);
            // When truncated, the UTF-8 check ignores the last 3 bytes: a character has at most 4,
            // so a cut one leaves at most 3.
            truncated = file.Length > read;
        }
        var content = buffer.AsSpan(0, read);

        var offset = 0;
        Encoding encoding;
        // Byte-order marks are tested before the zero-byte check, because UTF-16 text is full of
        // zero bytes.
        if (content.StartsWith(Encoding.UTF8.Preamble)) { encoding = Encoding.UTF8; offset = 3; }
        else if (content.StartsWith(Encoding.Unicode.Preamble)) { encoding = Encoding.Unicode; offset = 2; }
        else if (content.StartsWith(Encoding.BigEndianUnicode.Preamble)) { encoding = Encoding.BigEndianUnicode; offset = 2; }
        else if (content.Contains((byte)0)) return null; // binär ist kein Text
        else encoding = IsValidUtf8(content, truncated) ? Encoding.UTF8 : Encoding.Latin1;

        // Latin-1 maps every byte to a character, so that fallback never fails.
        var text = encoding.GetString(content[offset..]);
        // Ein am Ende abgeschnittenes Zeichen wird als Ersatzzeichen dekodiert.
        if (truncated) text = text.TrimEnd('�');
        return new TextPreview(text, truncated, encoding.WebName);
    }

    /// <summary>True, wenn <see cref="ReadText"/> die Datei als Text liest.</summary>
    private static bool LooksLikeText(string path) => ReadText(path) is not null;

    /// <summary>
    /// True, wenn die vollständigen Zeichen vor dem eventuell angebrochenen Endzeichen
    /// UTF-8 sind.
    /// </summary>
    private static bool IsValidUtf8(ReadOnlySpan<byte> bytes, bool truncated) =>
        Utf8.IsValid(truncated && bytes.Length > 3 ? bytes[..^3] : bytes);
}

/// <param name="IsTruncated">Der Text ist länger als die gelesenen 64 KiB.</param>
public sealed record TextPreview(string Text, bool IsTruncated, string EncodingName);
