/*
 * Pulls HTML or plain text out of decompressed RTF in one pass over a Latin-1 string, so each
 * character is one input byte. Extract returns null unless \fromhtml occurs in the first 1024
 * characters. Run keeps a State per brace group on a stack and lets Visible decide what is output.
 * It gathers \'hh bytes in pending until Flush decodes them with the current code page.
 */
using System.Text;

namespace DALSARIO.Explorer.Core.Mail.Pst;

/// <summary>
/// Holt den HTML-Körper oder den Klartext aus einem entpackten RTF-Strom. Nach
/// [MS-OXRTFEX] tragen Nachrichten, die als HTML geschrieben wurden, den ursprünglichen
/// HTML-Text in {\*\htmltag}-Gruppen.
/// </summary>
public static class RtfHtml
{
    public static string? Extract(byte[] rtf)
    {
        var text = Encoding.Latin1.GetString(rtf);
        if (!(text.Length > 1024 ? text[..1024] : text).Contains(@"\fromhtml", StringComparison.Ordinal)) return null;
        return Run(text, html: true);
    }

    public static string PlainText(byte[] rtf) => Run(Encoding.Latin1.GetString(rtf), html: false);

    private static string Run(string rtf, bool html)
    {
        var output = new StringBuilder(rtf.Length / 2);
        // Hex-escaped bytes wait here so multi-byte characters, such as Shift-JIS pairs, decode
        // together.
        var pending = new List<byte>();
        var codepage = 1252;

        var state = new State();
        var stack = new Stack<State>();
        var skipChars = 0; // Nach \uN folgende Ersatzzeichen, die übersprungen werden.

        void Flush()
        {
            if (pending.Count == 0) return;
            output.Append(Decode(pending.ToArray(), codepage));
            pending.Clear();
        }
        // Skip wins over everything; for HTML an htmltag group shows even under \htmlrtf, for
        // plain text htmltag groups are hidden and \htmlrtf text shows.
        bool Visible() => !state.Skip && (html ? (state.HtmlTag || !state.Suppress) : !state.HtmlTag);
        void Emit(string value)
        {
            if (skipChars > 0) { skipChars--; return; }
            if (!Visible()) return;
            Flush();
            output.Append(value);
        }

        for (var i = 0; i < rtf.Length; i++)
        {
            var c = rtf[i];
            if (c is '\r' or '\n') continue; // [MS-OXRTFEX]: CR/LF sind bedeutungslos.

            // A group starts with a copy of the outer state. For a group opening with \*, the next
            // word is read past its backslash: {\*\htmltag64 <p>} becomes a visible HtmlTag group
            // even inside a skipped parent, and any other starred group is skipped.
            if (c == '{') { stack.Push(state); state = state.Copy(); if (i + 2 < rtf.Length && rtf[i + 1] == '\\' && rtf[i + 2] == '*') { var star = i + 3; while (star < rtf.Length && rtf[star] is ' ' or '\r' or '\n') star++; if (ReadWord(rtf, star + 1).StartsWith("htmltag", StringComparison.Ordinal)) { state.HtmlTag = true; state.Skip = false; } else state.Skip = true; } continue; }
            // Pending bytes are decoded before the state is restored; an unmatched brace yields a
            // fresh state.
            if (c == '}') { Flush(); state = stack.Count > 0 ? stack.Pop() : new State(); continue; }
            if (c != '\\') { if (skipChars > 0) skipChars--; else if (Visible()) { Flush(); output.Append(c); } continue; }

            // Steuerzeichen.
            if (i + 1 >= rtf.Length) continue;
            var t = rtf[i + 1];
            if (t is '\\' or '{' or '}') { Emit(t.ToString()); i++; continue; }
            // The index moves past both hex digits even when parsing fails.
            if (t == '\'') { if (i + 3 < rtf.Length && byte.TryParse(rtf.AsSpan(i + 2, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out var b)) { if (skipChars > 0) skipChars--; else if (Visible()) pending.Add(b); } i += 3; continue; }
            if (t == '*') { i++; continue; } // Die Gruppe wurde schon beim '{' eingeordnet.
            if (!char.IsAsciiLetter(t)) { if (t == '~') Emit("\u00A0"); i++; continue; }

            var start = i + 1;
            var end = start;
            while (end < rtf.Length && char.IsAsciiLetter(rtf[end])) end++;
            var word = rtf[start..end];
            var digits = end;
            if (end < rtf.Length && rtf[end] == '-') end++;
            while (end < rtf.Length && char.IsAsciiDigit(rtf[end])) end++;
            int? value = end > digits && int.TryParse(rtf.AsSpan(digits, end - digits), System.Globalization.NumberStyles.AllowLeadingSign, System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : null;
            if (end < rtf.Length && rtf[end] == ' ') end++;
            i = end - 1;

            switch (word)
            {
                // Flushing first decodes earlier bytes with the old code page.
                case "ansicpg": if (value is { }) { Flush(); codepage = value.Value; } break;
                // A bare \htmlrtf has a null value, which differs from 0, so it suppresses;
                // \htmlrtf0 ends that.
                case "htmlrtf": Flush(); state.Suppress = value != 0; break;
                case "fonttbl" or "colortbl" or "stylesheet" or "info" or "pict" or "listtable"
                     or "listoverridetable" or "object" or "header" or "footer": state.Skip = true; break;
                case "uc": if (value is { }) state.UnicodeSkip = value.Value; break;
                case "u": if (value is { } u) { var ch = (char)(u < 0 ? u + 65536 : u); Emit(ch.ToString()); skipChars = state.UnicodeSkip; } break;
                case "par" or "line": Emit(html ? "\r\n" : "\n"); break;
                case "tab": Emit("\t"); break;
            }
        }
        Flush();
        return output.ToString();
    }

    private static string ReadWord(string rtf, int start)
    {
        var end = start;
        while (end < rtf.Length && char.IsAsciiLetter(rtf[end])) end++;
        return rtf[start..end];
    }

    /// <summary>
    /// An unknown code page falls back to Latin-1 instead of failing.
    /// </summary>
    private static string Decode(byte[] bytes, int codepage)
    {
        try { return CodePages.Get(codepage).GetString(bytes); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException)
        { return Encoding.Latin1.GetString(bytes); }
    }

    /// <summary>
    /// Copied at each opening brace, so changes made inside a group end with its closing brace.
    /// </summary>
    private sealed class State
    {
        public bool Skip, Suppress, HtmlTag;
        public int UnicodeSkip = 1;
        public State Copy() => (State)MemberwiseClone();
    }
}
