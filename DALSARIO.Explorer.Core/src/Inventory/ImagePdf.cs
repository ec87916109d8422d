/*
 * Builds a complete single-page PDF in memory around one JPEG. It writes six numbered objects in
 * order: catalog, page tree, page, image, content stream and info dictionary. Begin records each
 * object's byte offset just before it is written, and the cross-reference table and trailer are
 * then built from those offsets.
 */
using System.Globalization;

namespace DALSARIO.Explorer.Core.Inventory;

/// <summary>
/// Bettet ein einzelnes JPEG 1:1 in eine PDF-Seite ein (DCTDecode).
/// JPEG-Daten sind bereits komprimiert; FlateDecode brächte keinen Gewinn.
/// </summary>
public static class ImagePdf
{
    /// <param name="pageWidthPt">Seitenbreite in PDF-Punkten (1/72 Zoll).</param>
    public static byte[] SinglePage(byte[] jpeg, int pixelWidth, int pixelHeight,
        double pageWidthPt, double pageHeightPt, string title)
    {
        ArgumentNullException.ThrowIfNull(jpeg);
        var inv = CultureInfo.InvariantCulture;
        // Page sizes are written with at most two decimals and no trailing zeros, in invariant
        // culture so the separator is always a dot: 595.275 becomes "595.28", 842.0 becomes "842".
        string w = pageWidthPt.ToString("0.##", inv), h = pageHeightPt.ToString("0.##", inv);
        // The cm matrix scales the image's unit square to the full page, so the image always fills
        // the MediaBox whatever its pixel aspect ratio.
        string content = $"q {w} 0 0 {h} 0 0 cm /Im0 Do Q";

        var offsets = new List<long>();
        using var pdf = new MemoryStream();

        void Text(string s)
        {
            pdf.Write(System.Text.Encoding.ASCII.GetBytes(s));
        }

        // Each Begin must run right before its object's text, because the xref entries are emitted
        // in list order and must match object numbers 1 to 6.
        void Begin() => offsets.Add(pdf.Position);

        Text("%PDF-1.4\n");
        // Binär-Marker, damit Transferprogramme die Datei als Binärdatei erkennen.
        pdf.Write([0x25, 0xE2, 0xE3, 0xCF, 0xD3, 0x0A]);

        Begin();
        Text("1 0 obj\n<< /Type /Catalog /Pages 2 0 R >>\nendobj\n");

        Begin();
        Text("2 0 obj\n<< /Type /Pages /Kids [3 0 R] /Count 1 >>\nendobj\n");

        Begin();
        Text($"3 0 obj\n<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {w} {h}] " +
             $"/Resources << /XObject << /Im0 4 0 R >> >> /Contents 5 0 R >>\nendobj\n");

        Begin();
        Text($"4 0 obj\n<< /Type /XObject /Subtype /Image /Width {pixelWidth} /Height {pixelHeight} " +
             $"/ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode /Length {jpeg.Length} >>\nstream\n");
        pdf.Write(jpeg);
        Text("\nendstream\nendobj\n");

        Begin();
        // The content is pure ASCII, so its character count equals its byte count and can serve as
        // /Length.
        Text($"5 0 obj\n<< /Length {content.Length} >>\nstream\n{content}\nendstream\nendobj\n");

        Begin();
        Text("6 0 obj\n<< /Title " + Literal(title) + " /Producer (DALSARIO.Explorer) >>\nendobj\n");

        long startXref = pdf.Position;
        var xref = new System.Text.StringBuilder();
        // The size is one more than the object count because entry 0 is the free-list head; here
        // it gives 7.
        xref.Append(inv, $"xref\n0 {offsets.Count + 1}\n0000000000 65535 f \n");
        // Each entry is a 10-digit zero-padded byte offset: 15 becomes "0000000015 00000 n ".
        foreach (long o in offsets) xref.Append(inv, $"{o:0000000000} 00000 n \n");
        xref.Append(inv, $"trailer\n<< /Size {offsets.Count + 1} /Root 1 0 R /Info 6 0 R >>\nstartxref\n{startXref}\n%%EOF\n");
        Text(xref.ToString());

        return pdf.ToArray();
    }

    /// <summary>UTF-16BE-Text als hexadezimale String-Darstellung (ASCII-sicher).</summary>
    private static string Literal(string text)
    {
        // UTF-16BE
        var bytes = System.Text.Encoding.BigEndianUnicode.GetPreamble()
            .Concat(System.Text.Encoding.BigEndianUnicode.GetBytes(text));
        // The BOM preamble comes first, so "A" becomes <FEFF0041>.
        return "<" + string.Concat(bytes.Select(b => b.ToString("X2", CultureInfo.InvariantCulture))) + ">";
    }
}
