using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Text.Json;

namespace Dalsario.Design;

/// <summary>
/// Die Texte des Programms in der gewählten Sprache, aus den eingebetteten Tabellen
/// <c>Texts/de.json</c> und <c>Texts/en.json</c>. Ein fehlender Schlüssel zeigt sich als <c>[Schlüssel]</c>.
/// </summary>
public sealed class DalsarioTexts : INotifyPropertyChanged
{
    public static DalsarioTexts Instance { get; } = new();

    private readonly Dictionary<string, IReadOnlyDictionary<string, string>> _tables = new();
    private IReadOnlyDictionary<string, string> _current;

    private DalsarioTexts()
    {
        _current = Table("de");
    }

    /// <summary>"de" oder "en".</summary>
    public string Language { get; private set; } = "de";

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Nach jedem Sprachwechsel.</summary>
    public event EventHandler? Changed;

    public string this[string key] => _current.TryGetValue(key, out var text) ? text : $"[{key}]";

    public string Format(string key, params object?[] args) =>
        string.Format(CultureInfo.CurrentCulture, this[key], args);

    /// <summary>
    /// Nimmt "de", "en", einen Kulturnamen wie "de-DE" oder null für die Sprache des Systems;
    /// alles andere wird Deutsch.
    /// </summary>
    public void SetLanguage(string? language)
    {
        var name = language ?? CultureInfo.CurrentUICulture.Name;
        Language = name.StartsWith("en", StringComparison.OrdinalIgnoreCase) ? "en" : "de";
        _current = Table(Language);
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Language)));
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private IReadOnlyDictionary<string, string> Table(string language)
    {
        if (_tables.TryGetValue(language, out var table)) return table;
        var assembly = typeof(DalsarioTexts).Assembly;
        using var stream = assembly.GetManifestResourceStream($"Dalsario.Texts.{language}.json");
        table = stream is null
            ? new Dictionary<string, string>()
            : JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? new Dictionary<string, string>();
        _tables[language] = table;
        return table;
    }
}
