using System.IO;
using System.Text.Json;
using Dalsario.Design;

namespace DALSARIO.Explorer;

/// <summary>
/// Einstellungen, die bleiben sollen - als JSON im Benutzerordner. Eine
/// Datenbank für eine Handvoll Schalter wäre mehr Abhängigkeit als nötig.
/// </summary>
public sealed class UserSettings
{
    /// <summary>Kultur wie <c>de-DE</c>; leer: Betriebssystem.</summary>
    public string? Language { get; set; }

    /// <summary>
    /// Without a stored value, this is the enum's zero value.
    /// </summary>
    public DalsarioThemeMode Theme { get; set; }
    public bool ShowHidden { get; set; }
    public bool AllowChanges { get; set; }
    public string? AcceptedTerms { get; set; }
    public string? LastPath { get; set; }
    /// <summary>
    /// The true default applies both on first start and when an older file lacks this key.
    /// </summary>
    public bool ShowFolderSizes { get; set; } = true;
    public FileView FileView { get; set; } = FileView.Details;

    /// <summary>Schmale Spalte oder breite - für Bildschirm und Gewohnheit.</summary>
    public bool CompactList { get; set; } = true;

    /// <summary>Behaltene Duplikate ausblenden.</summary>
    public bool HideKeptDuplicates { get; set; } = true;
    public bool ShowPreview { get; set; } = true;

    /// <summary>Das Gelöschte nachprüfen.</summary>
    public bool WipeVerify { get; set; } = true;

    /// <summary>Den gelöschten Bereich kennzeichnen.</summary>
    public bool WipeMark { get; set; } = true;

    /// <summary>Etiketten mit ausdrucken.</summary>
    public bool WipePrintLabels { get; set; } = true;

    /// <summary>Wer zuletzt gelöscht hat - Vorgabe für den nächsten Durchgang.</summary>
    public string? WipeOperator { get; set; }

    /// <summary>Zielordner des letzten Durchgangs.</summary>
    public string? WipeFolder { get; set; }

    /// <summary>Zuletzt genutzter Drucker.</summary>
    public string? WipePrinter { get; set; }

    /// <summary>Welches Etikett zuletzt genutzt wurde.</summary>
    public string? WipeLabelFormat { get; set; }

    /// <summary>Ob das Kundenetikett mitdruckt.</summary>
    public bool WipeLabelCustomer { get; set; }

    /// <summary>Die zuletzt eingegebene Vorgangsnummer.</summary>
    public Guid? WipeJob { get; set; }

    public string? InventoryLabelFormat { get; set; }

    public string? InventoryPrinter { get; set; }

    /// <summary>
    /// The file is per user under ApplicationData, so each Windows account keeps its own settings,
    /// token included.
    /// </summary>
    static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "DALSARIO", "Explorer", "settings.json");

    public static UserSettings Load()
    {
        try
        {
            // A file holding only the JSON literal null deserializes to null, which ?? turns into
            // defaults. Keys missing from the file keep their initializer values.
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<UserSettings>(File.ReadAllText(FilePath)) ?? new()
                : new();
        }
        // Eine kaputte Datei zerstört nicht den ganzen Start.
        catch (Exception exception) when (
            exception is IOException or JsonException or UnauthorizedAccessException)
        {
            // Unreadable, unparsable or inaccessible files all give full defaults. Other exception
            // types still propagate.
            return new();
        }
    }

    public void Save()
    {
        try
        {
            // FilePath always has a directory part, so GetDirectoryName is not null.
            // CreateDirectory does nothing if the folder exists.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // The whole file is rewritten with every public property. On a caught failure, changes
            // stay only in memory for this session.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this));
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException)
        {
            // Einstellungen sind Komfort; der Start von ihnen abhängen zu lassen
            // wäre ein schlechterer Tausch.
        }
    }

    /// <summary>Der Endpunkt des Arbeitsplatz-Dienstes.</summary>
    public string? WorkEndpoint { get; set; }

    /// <summary>Der Name, unter dem zuletzt angemeldet wurde.</summary>
    public string? WorkUser { get; set; }

    /// <summary>Der Mandant, dem die letzte Anmeldung galt — wird Vorbelegung.</summary>
    public string? WorkMandant { get; set; }

    /// <summary>Bis wann die Anmeldung gilt.</summary>
    public DateTime? WorkTokenExpires { get; set; }

    /// <summary>Das Anmelde-Token, geschützt abgelegt.</summary>
    public string? WorkTokenProtected { get; set; }

    /// <summary>Die zuletzt gehakten Bereiche - semikolongetrennt; leer: alle.</summary>
    public string? CleanupAreas { get; set; }

    /// <summary>Der Haken "Freien Speicherplatz auffüllen".</summary>
    public bool CleanupFill { get; set; }

    /// <summary>Welcher Datenträger zuletzt aufgefüllt wurde.</summary>
    public string? CleanupFillDrive { get; set; }
}
