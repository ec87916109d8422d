using Dalsario.Design;

namespace DALSARIO.Explorer.Wipe;

/// <summary>Ein Etikettenformat: Schlüssel, Maße, ob es auf A4-Bögen gedruckt wird und ob es
/// sich nach der Plattengröße richtet (<see cref="Auto"/>).</summary>
public sealed record LabelFormat(string Key, double WidthMm, double HeightMm, bool OnPaper = false, bool Auto = false)
{
    /// <summary>Anzeigetext in der Formatauswahl, aus den Texten unter "Loeschen.Format." + Key.</summary>
    public override string ToString() => DalsarioTexts.Instance["Loeschen.Format." + Key];
}

/// <summary>Was auf die Etiketten kommt.</summary>
/// <param name="ShowCustomer">Den Auftraggeber mit aufdrucken.</param>
/// <param name="StartAt">Erster freier Platz auf dem Bogen (ab 1), damit ein angebrochener Bogen
/// weiter verwendet werden kann.</param>
public sealed record LabelOptions(bool ShowCustomer, int StartAt = 1);
