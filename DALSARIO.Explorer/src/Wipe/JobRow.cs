using System.Windows;
using System.Windows.Controls;
using DALSARIO.Explorer.Core.Wipe;
using Dalsario.Design;

namespace DALSARIO.Explorer.Wipe;

/// <summary>Zeile der Auftragsliste mit Kunde, Anzahl der Artikel und übersetztem Status.</summary>
public sealed record JobRow(WipeJob Job, string Customer, int Count)
{
    /// <summary>
    /// Translated on every read; the key is the prefix plus Job.Status as text.
    /// </summary>
    public string Status => DalsarioTexts.Instance["Auftrag.Status." + Job.Status];
}
