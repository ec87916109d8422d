using System.Windows.Media;

namespace DALSARIO.Explorer;

/// <summary>
/// Ein Eintrag im Navigationsbereich, gruppiert nach <paramref name="Group"/>. Ohne Symbol der Shell
/// zeigt er <paramref name="Glyph"/>.
/// </summary>
public sealed record NavigationItem(NavigationKind Kind, string Group, string Title, string? Path,
    string Glyph, ImageSource? Icon, string? Connection);
