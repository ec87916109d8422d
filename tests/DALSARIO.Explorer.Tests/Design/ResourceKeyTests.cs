using System.Text.RegularExpressions;

namespace DALSARIO.Explorer.Tests.Design;

/// <summary>
/// Every resource key that a compiled XAML file or its code looks up is defined, in App.xaml, its
/// theme dictionaries or that window itself: FindResource throws on a missing key, and a missing
/// StaticResource stops a window from opening.
/// </summary>
public class ResourceKeyTests
{
    private static readonly Regex XamlUse = new(@"\{(?:Static|Dynamic)Resource (?:ResourceKey=)?(?:([^}{\s,]+)|\{x:Type\s+(?:\w+:)?(?<type>\w+)\})\}|ResourceKey=""([^""]+)""");
    private static readonly Regex CodeUse = new(
        @"(?:FindResource|TryFindResource)\(""([^""]+)""\)|SetResourceReference\([^,]+,\s*""([^""]+)""\)|""((?:Dalsario\.(?!Design\b|Ui\b)|Explorer\.)[A-Z][A-Za-z.]*)""");
    private static readonly Regex Defined = new(@"x:Key=""([^""]+)""|Resources\[""([^""]+)""\]\s*=|Resources\.Add\(""([^""]+)""");
    private static readonly Regex ImplicitStyle = new(@"<Style\s+TargetType=""(?:\{x:Type\s+)?(?:\w+:)?(\w+)\}?""\s*>");
    private static readonly List<string> Sources = [.. ProgramSources.Files(".cs"), .. ProgramSources.Files(".xaml")];

    [Fact]
    public void EveryKeyThatIsLookedUpIsDefined()
    {
        var shared = new HashSet<string>(StringComparer.Ordinal);
        foreach (var file in new[] { "src/App.xaml", "src/Themes/Light.xaml", "src/Themes/Dark.xaml" })
        {
            var text = ProgramSources.Read(file);
            AddDefined(shared, text);
            foreach (Match m in ImplicitStyle.Matches(text)) shared.Add("{x:Type " + m.Groups[1].Value);
        }

        // DalsarioTheme swaps one for the other: both hold the same keys.
        Assert.Equal(ThemeKeys("Light"), ThemeKeys("Dark"));

        var missing = new List<string>();
        foreach (var xaml in ProgramSources.Files(".xaml"))
        {
            var text = ProgramSources.Read(xaml);
            var own = new HashSet<string>(shared, StringComparer.Ordinal);
            AddDefined(own, Siblings(xaml));
            foreach (Match m in XamlUse.Matches(text))
            {
                var key = m.Groups["type"].Success ? "{x:Type " + First(m) : First(m);
                if (key.StartsWith("{x:Static", StringComparison.Ordinal)) continue;
                if (!own.Contains(key)) missing.Add($"{xaml}: {key}");
            }
        }
        foreach (var cs in ProgramSources.Files(".cs"))
        {
            var text = ProgramSources.Read(cs);
            var own = new HashSet<string>(shared, StringComparer.Ordinal);
            AddDefined(own, Siblings(cs));
            foreach (Match m in CodeUse.Matches(text))
            {
                var key = First(m);
                if (!own.Contains(key)) missing.Add($"{cs}: {key}");
            }
        }
        Assert.Empty(missing);
    }

    /// The window's own files: its XAML and code, its partial files (MainWindow.Actions.cs) and its
    /// dictionaries (MainWindow.Templates.xaml), all named after the window in the same folder.
    private static string Siblings(string file) => string.Concat(Sources
        .Where(f => Path.GetDirectoryName(f) == Path.GetDirectoryName(file)
                    && Path.GetFileName(f).Split('.')[0] == Path.GetFileName(file).Split('.')[0])
        .Select(ProgramSources.Read));

    private static IEnumerable<string> ThemeKeys(string theme) =>
        Defined.Matches(ProgramSources.Read($"src/Themes/{theme}.xaml")).Select(First).Order(StringComparer.Ordinal);

    private static void AddDefined(HashSet<string> keys, string text)
    {
        foreach (Match m in Defined.Matches(text)) keys.Add(First(m));
    }

    private static string First(Match m) => m.Groups.Cast<Group>().Skip(1).First(g => g.Success).Value;
}
