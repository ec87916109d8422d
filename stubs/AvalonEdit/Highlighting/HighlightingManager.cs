// Stand-in for AvalonEdit's highlighting definitions: a definition is its language name, found by
// file extension. The TextBox-based editor (see TextEditor.cs) keeps it but cannot colour.
namespace ICSharpCode.AvalonEdit.Highlighting;

public interface IHighlightingDefinition
{
    string Name { get; }
}

public sealed class HighlightingManager
{
    private sealed record Definition(string Name) : IHighlightingDefinition;

    private static readonly (string Name, string[] Extensions)[] Languages =
    [
        ("C#", [".cs"]), ("JavaScript", [".js", ".mjs"]), ("HTML", [".htm", ".html"]),
        ("CSS", [".css"]), ("C++", [".c", ".h", ".cc", ".cpp", ".hpp"]), ("Java", [".java"]),
        ("Patch", [".patch", ".diff"]), ("PowerShell", [".ps1", ".psm1", ".psd1"]), ("PHP", [".php"]),
        ("Python", [".py", ".pyw"]), ("TeX", [".tex"]), ("TSQL", [".sql"]), ("VB", [".vb"]),
        ("XML", [".xml", ".xsd", ".xsl", ".xslt", ".config", ".csproj", ".props", ".targets", ".xaml", ".svg", ".resx"]),
        ("MarkDown", [".md"]), ("Json", [".json"]),
    ];

    public static HighlightingManager Instance { get; } = new();

    /// <summary>
    /// Each call builds a new definition with only a name, where AvalonEdit returns its one
    /// registered definition with colouring rules.
    /// </summary>
    public IHighlightingDefinition? GetDefinitionByExtension(string extension) =>
        Languages.FirstOrDefault(l => l.Extensions.Contains(extension, StringComparer.OrdinalIgnoreCase)).Name is { } name
            ? new Definition(name)
            : null;
}
