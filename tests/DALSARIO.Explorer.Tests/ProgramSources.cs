using System.Text.RegularExpressions;

namespace DALSARIO.Explorer.Tests;

/// <summary>
/// The program's source files that its project compiles: every .cs and .xaml under
/// DALSARIO.Explorer/src but those its <c>Compile Remove</c>/<c>Page Remove</c> items leave out.
/// Read as text, so checks over them need no WPF at run time.
/// </summary>
public static class ProgramSources
{
    public static string Root { get; } = FindRoot();

    public static string ProgramFolder => Path.Combine(Root, "DALSARIO.Explorer");

    /// <summary>Paths relative to the program's folder, with forward slashes.</summary>
    public static IReadOnlyList<string> Files(string extension)
    {
        var project = File.ReadAllText(Path.Combine(ProgramFolder, "DALSARIO.Explorer.csproj"));
        var item = extension == ".xaml" ? "Page" : "Compile";
        var removed = Regex.Matches(project, $"<{item} Remove=\"([^\"]+)\"")
            .SelectMany(m => m.Groups[1].Value.Split(';'))
            .Where(p => !p.EndsWith("App.xaml", StringComparison.Ordinal))
            .Select(Glob)
            .ToList();
        return Directory.EnumerateFiles(Path.Combine(ProgramFolder, "src"), "*" + extension, SearchOption.AllDirectories)
            .Select(p => Path.GetRelativePath(ProgramFolder, p).Replace('\\', '/'))
            .Where(p => !removed.Any(r => r.IsMatch(p)))
            .Order(StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>The file's text without its <c>#if false</c> blocks (kept as empty lines), as the compiler sees it.</summary>
    public static string Read(string relative) => Regex.Replace(
        File.ReadAllText(Path.Combine(ProgramFolder, relative)), @"^#if false\b.*?^#endif\b",
        m => new string('\n', m.Value.Count(c => c == '\n')), RegexOptions.Singleline | RegexOptions.Multiline);

    private static Regex Glob(string pattern) => new(
        "^" + Regex.Escape(pattern.Trim().Replace('\\', '/'))
            .Replace(@"\*\*/", "(.*/)?").Replace(@"\*\*", ".*").Replace(@"\*", "[^/]*") + "$");

    private static string FindRoot()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
        {
            if (File.Exists(Path.Combine(dir.FullName, "DALSARIOExplorer.sln"))) return dir.FullName;
        }
        throw new DirectoryNotFoundException("DALSARIOExplorer.sln not found above the test folder.");
    }
}
