using ICSharpCode.AvalonEdit.Highlighting;

namespace DALSARIO.Explorer.Remote;

/// <summary>
/// Die Syntaxfaerbung fuer eine Datei: nach der Endung, bei Skripten ohne Endung nach der #!-Zeile.
/// </summary>
internal static class EditorHighlighting
{
    public static IHighlightingDefinition? For(string name, string text, bool isDark)
    {
        // The built-in definitions are drawn for a light background; their dark blues and greens
        // are unreadable on the dark theme, which therefore shows plain text in its own colours.
        if (isDark)
            return null;

        string extension = Path.GetExtension(name);
        if (extension.Length == 0 && text.StartsWith("#!", StringComparison.Ordinal))
        {
            string shebang = text.Split('\n', 2)[0];
            extension = shebang.Contains("python") ? ".py"
                : shebang.Contains("php") ? ".php"
                : shebang.Contains("pwsh") ? ".ps1"
                : shebang.Contains("node") ? ".js"
                : "";
        }
        return extension.Length > 0 ? HighlightingManager.Instance.GetDefinitionByExtension(extension) : null;
    }
}
