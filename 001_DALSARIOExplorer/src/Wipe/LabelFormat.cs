using System.Globalization;

namespace DALSARIO.Explorer.Wipe;

/// <summary>Ein Etikettenformat: Schlüssel, Maße, ob es auf A4-Bögen gedruckt wird und ob es
/// sich nach der Plattengröße richtet (<see cref="Auto"/>).</summary>
public sealed record LabelFormat(string Key, double WidthMm, double HeightMm, bool OnPaper = false, bool Auto = false)
{
    /// <summary>Anzeigetext in der Formatauswahl: Bogen oder Rolle mit den Maßen; das automatische
    /// Format nennt die Plattengrößen, nach denen es wählt.</summary>
    public override string ToString() => (OnPaper ? "A4 · " : "")
        + (Auto ? "2,5″ / 3,5″" : string.Create(CultureInfo.CurrentCulture, $"{WidthMm:0.#} × {HeightMm:0.#} mm"));
}

/// <summary>Was auf die Etiketten kommt.</summary>
/// <param name="ShowCustomer">Den Auftraggeber mit aufdrucken.</param>
/// <param name="StartAt">Erster freier Platz auf dem Bogen (ab 1), damit ein angebrochener Bogen
/// weiter verwendet werden kann.</param>
public sealed record LabelOptions(bool ShowCustomer, int StartAt = 1);
