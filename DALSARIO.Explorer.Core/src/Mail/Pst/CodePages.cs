using System.Text;

namespace DALSARIO.Explorer.Core.Mail.Pst;

/// <summary>
/// Auflösen einer Windows-Zeichensatznummer. Ohne den CodePages-Anbieter kennt .NET nur
/// Unicode-Kodierungen, ASCII und Latin-1; ein PST enthält aber auch Zeichensätze wie
/// Windows-1252 oder Shift-JIS.
/// </summary>
public static class CodePages
{
    /// <summary>
    /// Registers the provider once before the first Get; the registration applies to the whole
    /// process.
    /// </summary>
    static CodePages() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    /// <summary>Der Zeichensatz; unbekannte Nummern werfen eine Ausnahme.</summary>
    public static Encoding Get(int codepage) => Encoding.GetEncoding(codepage);
}
