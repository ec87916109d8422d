using System.Globalization;
using System.Windows;
using DALSARIO.Explorer.Core.Smart;
using Dalsario.Design;

namespace DALSARIO.Explorer;

/// <summary>
/// Eine Zeile im SMART-Fenster - der Wert, die Grenze und der Roh-Wert
/// getrennt, damit das Fenster sie in Spalten ausrichten kann.
/// </summary>
public sealed record SmartAttributeRow(SmartAttribute Attribute)
{
    /// <summary>Der Name des Attributs; unter der Grenze mit Warnzeichen davor.</summary>
    public string Name
    {
        get
        {
            // Invariant culture keeps the key culture-independent, for example
            // "Smart.Attribut.194".
            var key = "Smart.Attribut." + Attribute.Id.ToString(CultureInfo.InvariantCulture);
            var name = DalsarioTexts.Instance[key];
            // A lookup that returns the key in brackets counts as a missing text. An unknown ID
            // then shows the generic text with its number instead of the raw key.
            var known = name != "[" + key + "]";

            var text = known ? name : DalsarioTexts.Instance.Format("Smart.AttributUnbekannt", Attribute.Id);

            // Only rows below the threshold get the warning sign, so the sign stays rare enough to
            // notice.
            return Attribute.BelowThreshold ? "⚠ " + text : text;
        }
    }

    public string IdText => Attribute.Id.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Der Normalisierte Wert, der schlechteste je gemessene, und was der
    /// Hersteller mindestens noch als gesund gilt.
    /// </summary>
    public string Values => Attribute.Threshold is { } threshold
        ? $"{Attribute.Current} / {Attribute.Worst} / {threshold}"
        : $"{Attribute.Current} / {Attribute.Worst}";

    /// <summary>
    /// Betriebsstunden und Temperatur werden aus dem Rohfeld gedeutet.
    /// Alle anderen bleiben rohe Zahl.
    /// </summary>
    public string RawText => Attribute.Id switch
    {
        9 when Attribute.Raw is > 0 and < 1_000_000
            => DalsarioTexts.Instance.Format("Smart.Stunden", Attribute.Raw, Attribute.Raw / 24.0 / 365.25),
        190 or 194
            => DalsarioTexts.Instance.Format("Smart.Temperatur", Attribute.Raw & 0xFF),
        _ => Attribute.Raw.ToString("N0", CultureInfo.CurrentCulture),
    };

    /// <summary>
    /// Was unter der Grenze greift, springt ins Auge.
    /// </summary>
    public FontWeight Weight => Attribute.BelowThreshold ? FontWeights.SemiBold : FontWeights.Normal;
}
