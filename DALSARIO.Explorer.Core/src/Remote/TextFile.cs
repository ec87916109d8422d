using System.Text;

namespace DALSARIO.Explorer.Core.Remote;

#if false // second copies; RemoteConnection.cs holds the ones in use
/// <summary>
/// Utf8 means no BOM was present; Utf8Bom writes the three BOM bytes back on save.
/// </summary>
public enum TextEncoding { Utf8, Utf8Bom, Utf16Le, Utf16Be, Latin1 }
public enum LineEnding { Lf, CrLf, Mixed }
#endif

public sealed record TextFile(string Text, TextEncoding Encoding, LineEnding LineEnding)
{
    public const int MaxBytes = 8 * 1024 * 1024;

    static readonly HashSet<string> TextExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".txt", ".log", ".md", ".csv", ".tsv", ".json", ".xml", ".config", ".ini", ".yml", ".yaml",
        ".toml", ".conf", ".cfg", ".cnf", ".env", ".service", ".timer", ".socket", ".rules", ".list",
        ".properties", ".sh", ".bash", ".zsh", ".py", ".pl", ".rb", ".php", ".js", ".mjs", ".ts", ".css",
        ".scss", ".html", ".htm", ".sql", ".cs", ".csproj", ".go", ".rs", ".java", ".lua", ".tf", ".j2",
        ".tpl", ".tmpl", ".htaccess", ".gitignore", ".editorconfig", ".ps1", ".bat", ".cmd", ".crt", ".pem",
        ".pub", ".caddy", ".nginx"
    };

    public static bool LooksLikeTextName(string name)
    {
        var ext = Path.GetExtension(name);
        // A name with no extension, or one starting with a dot, counts as text even when its
        // extension is not in the list.
        return ext.Length == 0 || name.StartsWith('.') || TextExtensions.Contains(ext);
    }

    /// <summary>
    /// Throws on invalid byte sequences, so non-UTF-8 input falls through to Latin-1 instead of
    /// gaining replacement characters.
    /// </summary>
    static readonly UTF8Encoding StrictUtf8 = new(false, true);

    public static TextFile? Decode(byte[] bytes)
    {
        TextEncoding enc;
        string text;
        // BOMs are checked before the NUL sniff because UTF-16 text is full of zero bytes.
        if (bytes.AsSpan().StartsWith(new byte[]{0xEF,0xBB,0xBF}))
        {
            enc = TextEncoding.Utf8Bom;
            text = System.Text.Encoding.UTF8.GetString(bytes, 3, bytes.Length - 3);
        }
        else if (bytes.AsSpan().StartsWith(new byte[]{0xFF,0xFE}))
        {
            enc = TextEncoding.Utf16Le;
            text = System.Text.Encoding.Unicode.GetString(bytes, 2, bytes.Length - 2);
        }
        else if (bytes.AsSpan().StartsWith(new byte[]{0xFE,0xFF}))
        {
            enc = TextEncoding.Utf16Be;
            text = System.Text.Encoding.BigEndianUnicode.GetString(bytes, 2, bytes.Length - 2);
        }
        else
        {
            // Binary sniff: NUL in the first 8KB without a BOM.
            var span = bytes.AsSpan(0, Math.Min(bytes.Length, 8192));
            // Only files with no BOM reach this test; a NUL in the first 8192 bytes means binary,
            // and the caller gets null.
            if (span.Contains((byte)0)) return null;
            try { text = StrictUtf8.GetString(bytes); enc = TextEncoding.Utf8; }
            catch (DecoderFallbackException) { text = System.Text.Encoding.Latin1.GetString(bytes); enc = TextEncoding.Latin1; }
        }
        // The BOM is not part of Text; Encode adds it again.
        return new TextFile(text, enc, DetectLineEnding(text));
    }

    /// Round-trip: bytes → Decode → Encode should equal the original bytes.
    public byte[] Encode(string text)
    {
        // Normalize line endings to match detected style (unless mixed).
        if (LineEnding == LineEnding.Lf) text = text.Replace("\r\n", "\n");
        else if (LineEnding == LineEnding.CrLf) text = text.Replace("\r\n", "\n").Replace("\n", "\r\n");

        byte[] Join(byte[] preamble, byte[] body)
        {
            var r = new byte[preamble.Length + body.Length];
            preamble.CopyTo(r, 0);
            body.CopyTo(r, preamble.Length);
            return r;
        }
        return Encoding switch
        {
            TextEncoding.Utf8Bom => Join(new byte[]{0xEF,0xBB,0xBF}, System.Text.Encoding.UTF8.GetBytes(text)),
            TextEncoding.Utf16Le => Join(new byte[]{0xFF,0xFE}, System.Text.Encoding.Unicode.GetBytes(text)),
            TextEncoding.Utf16Be => Join(new byte[]{0xFE,0xFF}, System.Text.Encoding.BigEndianUnicode.GetBytes(text)),
            TextEncoding.Latin1 => System.Text.Encoding.Latin1.GetBytes(text),
            _ => System.Text.Encoding.UTF8.GetBytes(text),
        };
    }

    /// True if `text` has no characters the encoding can't represent (Latin-1 only).
    public bool CanEncode(string text) =>
        Encoding != TextEncoding.Latin1 || text.All(c => c <= 255);

    /// <summary>
    /// Zero newlines counts as Lf. Example: "a\r\nb\nc" has one CRLF and one LF, so it is Mixed.
    /// </summary>
    public static LineEnding DetectLineEnding(string text)
    {
        int crlf = 0, lf = 0;
        for (int i = 0; i < text.Length; i++)
            if (text[i] == '\n') { if (i > 0 && text[i-1] == '\r') crlf++; else lf++; }
        return (crlf, lf) switch { (0, _) => LineEnding.Lf, (_, 0) => LineEnding.CrLf, _ => LineEnding.Mixed };
    }
}
