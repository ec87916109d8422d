/*
 * Reads the program's C# sources with a small scanner that blanks comments and string contents and
 * records each string literal with its position. Literals shaped like keys become uses, carrying
 * the argument count of a Format call they open and any suffix literals appended after a family
 * prefix. XAML files add uses from markup extensions and bindings. Families expand through Values
 * into one key per enum member, constant, property or listed value. Every key is then checked
 * against both JSON tables, along with its placeholder indexes, and all problems are reported
 * together in one assertion.
 */
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DALSARIO.Explorer.Tests.Design;

/// <summary>
/// Every text key the compiled program looks up stands in both tables (de.json, en.json), and each
/// Format text has as many placeholders as its caller passes arguments. Keys are read from the
/// program's compiled C# and XAML as text; a family ("Speicher.Fehler." + error) stands for one key
/// per member of its enum, read through reflection, so renaming a member names the entry to rename.
/// </summary>
public class TextKeyTests
{
    /// <summary>
    /// A capital, then a lowercase letter, then at least one dotted segment: "Ueber.Schliessen"
    /// matches, while "OK.Text" (second letter not lowercase) and "Ueber" (no dot) do not.
    /// </summary>
    private const string Key = @"[A-Z][a-z][A-Za-z0-9]*(?:\.[A-Za-z0-9]+)+";
    /// <summary>
    /// Anchored, so the whole literal must be a key, a key with a trailing dot ("Umzug.Grund."), or
    /// a single word with a trailing dot ("Befehl."); a sentence that merely contains a key is not
    /// taken.
    /// </summary>
    private static readonly Regex KeyLiteral = new("^(?:" + Key + @"\.?|[A-Z][a-z][A-Za-z0-9]*\.)$");
    /// <summary>
    /// Three forms, each with its own group: a prefixed T or Text markup extension followed by a
    /// key, Path=[key], and {Binding [key]}.
    /// </summary>
    private static readonly Regex XamlKey = new(@"\{\w+:T(?:ext)?\s+(" + Key + @")\s*\}|Path=\[(" + Key + @")\]|\{Binding\s+\[(" + Key + @")\]");
    /// <summary>
    /// A plain Content="Key" attribute; it only counts in files that mention Content.Translate.
    /// </summary>
    private static readonly Regex TranslatedContent = new(@"\sContent=""(" + Key + @")""");
    /// <summary>
    /// Matches "{0}", "{1,5}" and "{0:N1}"; the lookbehind skips a brace that follows "{", so the
    /// escaped "{{0}}" is not counted as a placeholder.
    /// </summary>
    private static readonly Regex Placeholder = new(@"(?<!\{)\{(\d+)(?:[,:][^}]*)?\}");

    /// <summary>
    /// A key literal right after an indexer on t, texts, text or Instance, as in
    /// texts["Ueber.Schliessen"], or as the first argument of Format(. It is used only to gather
    /// the prefixes.
    /// </summary>
    private static readonly Regex LookedUp = new(@"(?:\b(?:t|texts|text|Instance)\s*\[|\bFormat\()\s*""(" + Key + @"\.?)""");

    // What the code appends to each family: the members of an enum (by its name, found in the
    // library or the program; "-X" leaves out a member the caller never appends), the constants or
    // static properties of a class ("Type.Prefix*"), or values the caller lists itself ("=X").
    private static readonly Dictionary<string, string[]> Families = new()
    {
        ["Aufraeumen.Bereich."] = ["CleanupArea"],
        ["Auftrag.Status."] = ["WipeJobStatus"],
        ["Befehl."] = ["ExplorerCommands.*"],
        ["Bildpruefung.Problem."] = ["ImageProblem", "-None"],
        ["Bildpruefung.Urteil."] = ["ImageVerdict"],
        ["Duplikate.Grund."] = ["DeleteFailureReason"],
        ["Editor.Kodierung."] = ["TextEncoding"],
        ["Editor.Zeilenende."] = ["LineEnding"],
        ["Erfassen.Urteil."] = ["WipeCheckVerdict"],
        ["Erfassen.UrteilText."] = ["WipeCheckVerdict"],
        ["Inventur.Abschnitt."] = ["=System", "=Mainboard", "=Windows", "=Prozessor", "=Speicher", "=Laufwerke",
            "=Grafik", "=Bildschirme", "=Akku", "=Netzwerk", "=Geraete", "=Hinweise"],
        ["Inventur.Band."] = ["InventoryFinding", "-None"],
        ["Inventur.Format."] = ["=a4", "=rolle62"],
        ["Inventur.Geraet."] = ["=Audio", "=Laufwerk", "=Kamera", "=Fingerabdruck", "=Kartenleser", "=Smartcard", "=Bluetooth"],
        ["Klon.Sperre."] = ["CloneBlock", "-None"],
        ["Klon.Vss."] = ["=6", "=11", "=12"],
        ["Laufwerk.Art."] = ["DriveKind"],
        ["Loeschen.Ergebnis."] = ["WipeResult"],
        ["Loeschen.Format."] = ["=a4-auto", "=a4-25", "=a4-35", "=62x40", "=90x29", "=62x29", "=a4", "=rolle62"],
        ["Loeschen.Gesperrt."] = ["WipeBlock", "-None"],
        ["Loeschen.Liste.Spalte."] = ["=Datum", "=Modell", "=Seriennummer", "=Groesse", "=Stunden", "=Smart", "=Ergebnis", "=Referenz"],
        ["Netz.Fehler."] = ["RemoteError"],
        ["Netz.Protokoll."] = ["RemoteProtocol", "-Unknown"],
        ["Partition.Rolle."] = ["PartitionRole"],
        ["Plattentest.Klasse."] = ["ReadClass"],
        ["Plattentest.Test."] = ["BenchmarkTest"],
        ["Rettung.Zustand."] = ["RecoveryCondition"],
        ["Setup.Phase."] = ["SetupPhase"],
        ["Smart.Attribut."] = ["SmartRules.Attribute*"],
        ["Smart.Befund."] = ["SmartFinding", "-Unknown"],
        ["Smart.Bewertung."] = ["SmartAssessment"],
        ["Speicher.Aktion."] = ["StorageTaskKind", "-Unknown"],
        ["Speicher.Erledigt."] = ["StorageTaskKind", "-Unknown"],
        ["Speicher.Fehler."] = ["StorageError"],
        ["Speicher.Rueckfrage."] = ["StorageTaskKind", "-Unknown"],
        ["Umzug.Ablage."] = ["PlacementMode"],
        ["Umzug.Art."] = ["FileKind"],
        ["Umzug.DatumAus."] = ["MediaDateSource"],
        ["Umzug.Entscheidung."] = ["TransferDecision"],
        ["Umzug.Grund."] = ["TransferReason"],
        ["Umzug.Quelle."] = ["SourceLayout"],
        ["Zustand."] = ["DiskHealth"],
    };

    /// <summary>
    /// Collects the uses, expands each family into full keys, and then, for each language, reports
    /// missing keys and placeholder counts that do not fit.
    /// </summary>
    [Fact]
    public void EveryKeyTheProgramUsesStandsInBothTables()
    {
        // Beside lookups and Format calls, a string of the key shape counts as a key (a ternary in a
        // lookup, a helper's argument, a switch arm) when it starts like the keys in the tables or
        // the lookups do; resource keys and binding paths share the shape but not the start.
        var code = ProgramSources.Files(".cs").Select(f => (File: f, Text: ProgramSources.Read(f))).ToList();
        // Each key is cut after its first dot, so "Ueber.Schliessen" gives "Ueber."; CollectCode
        // ignores any key-shaped literal whose start is not in this set.
        var prefixes = Table("de").Keys.Concat(Table("en").Keys)
            .Concat(code.SelectMany(c => LookedUp.Matches(c.Text).Select(m => m.Groups[1].Value)))
            .Select(k => k[..(k.IndexOf('.') + 1)]).ToHashSet();
        var uses = new List<Use>();
        foreach (var (file, text) in code) CollectCode(file, text, uses, prefixes);
        foreach (var file in ProgramSources.Files(".xaml")) CollectXaml(file, ProgramSources.Read(file), uses);
        // Ensures the test cannot pass when the scanners find no uses at all.
        Assert.NotEmpty(uses);

        var problems = new List<string>();
        var keys = new List<(string Key, Use Use)>();
        // A family's members may leave arguments out, but none may ask for more than its callers pass.
        var familyArguments = uses.Where(u => u.Key.EndsWith('.') && u.Arguments is not null)
            .GroupBy(u => u.Key).ToDictionary(g => g.Key, g => g.Max(u => u.Arguments!.Value));
        // A key that the program also formats by its own name is checked at that call.
        var direct = uses.Where(u => !u.Key.EndsWith('.') && u.Arguments is not null).Select(u => u.Key).ToHashSet();
        // Plain keys go straight to the list. A family needs an entry in Families and expands to
        // prefix + value + each suffix, or to prefix + value when it has no suffix.
        foreach (var use in uses)
        {
            if (!use.Key.EndsWith('.')) { keys.Add((use.Key, use)); continue; }
            if (!Families.TryGetValue(use.Key, out var spec)) { problems.Add($"{use.Where}: family {use.Key} has no enum in this test"); continue; }
            var values = Values(spec);
            // No values means the names in Families matched no enum, type or listed value in the
            // searched assemblies.
            if (values.Count == 0) problems.Add($"{use.Where}: no members found for {use.Key} ({string.Join(", ", spec)})");
            // For "Umzug.Grund." used with the suffix ".Text", a member M gives the key
            // "Umzug.Grund.M.Text".
            foreach (var value in values)
            foreach (var suffix in use.Suffixes.DefaultIfEmpty(""))
                keys.Add((use.Key + value + suffix, use));
        }

        foreach (var language in new[] { "de", "en" })
        {
            var table = Table(language);
            // DistinctBy reports each missing key once per language, naming the first use that
            // needs it.
            foreach (var (key, use) in keys.DistinctBy(k => k.Key).Where(k => !table.ContainsKey(k.Key)))
                problems.Add($"{language}.json lacks {key} ({use.Where})");
            foreach (var (key, use) in keys)
            {
                // Only uses that open a readable Format call carry a count; keys missing from the
                // table were already reported above.
                if (use.Arguments is not { } count || !table.TryGetValue(key, out var text)) continue;
                // Distinct lets "{0} ... {0}" count as one index.
                var indexes = Placeholder.Matches(text).Select(m => int.Parse(m.Groups[1].Value)).Distinct().ToList();
                // A direct call with 2 arguments needs exactly the indexes {0,1}: "{0} {1}" fits,
                // while "{0}" or "{0} {2}" do not. A family key fits when each index is below the
                // most arguments any caller of that prefix passes, or when the same key is also
                // formatted by name and is checked at that call.
                var fits = use.Key.EndsWith('.')
                    ? direct.Contains(key) || indexes.All(i => i < familyArguments[use.Key])
                    : indexes.Count == count && indexes.All(i => i < count);
                if (!fits) problems.Add($"{language}.json {key}: placeholders {{{string.Join("},{", indexes.Order())}}} for {count} argument(s) ({use.Where})");
            }
        }
        // Repeated messages are shown once.
        Assert.True(problems.Count == 0, string.Join("\n", problems.Distinct()));
    }

    /// <summary>
    /// Key is a full key or a family prefix ending in '.'; Where is "file:line"; Arguments stays
    /// null unless the literal opens a readable Format call; Suffixes holds the literals appended
    /// after a family prefix.
    /// </summary>
    private sealed record Use(string Key, string Where, int? Arguments, IReadOnlyList<string> Suffixes);

    private static void CollectCode(string file, string code, List<Use> uses, HashSet<string> prefixes)
    {
        var (masked, literals) = Scan(code);
        var formats = Formats(masked, literals);
        foreach (var literal in literals)
        {
            // Skips literals that are not shaped like keys and those whose start matches no known
            // prefix, such as resource keys and binding paths.
            if (!KeyLiteral.IsMatch(literal.Value) || !prefixes.Contains(literal.Value[..(literal.Value.IndexOf('.') + 1)])) continue;
            // The line number is the count of newlines before the literal's opening quote, plus
            // one.
            var where = $"{file}:{code.AsSpan(0, literal.Start).Count('\n') + 1}";
            // A literal that opens no Format call leaves arguments null, the default of int?.
            formats.TryGetValue(literal.Start, out var arguments);
            var suffixes = new List<string>();
            if (literal.Value.EndsWith('.'))
            {
                // "Umzug.Grund." + reason + ".Text": the literals after it in the same expression.
                if (!Regex.IsMatch(masked[literal.End..], @"^\s*\+")) continue;
                var end = ExpressionEnd(masked, literal.End);
                // Only literals starting with '.' between the prefix and the end of its expression
                // count as suffixes, such as the ".Text" in + reason + ".Text".
                suffixes.AddRange(literals.Where(l => l.Start > literal.End && l.Start < end && l.Value.StartsWith('.')).Select(l => l.Value));
            }
            uses.Add(new Use(literal.Value, where, arguments, suffixes));
        }
    }

    private static void CollectXaml(string file, string xaml, List<Use> uses)
    {
        var matches = XamlKey.Matches(xaml).AsEnumerable();
        if (xaml.Contains("Content.Translate", StringComparison.Ordinal)) matches = matches.Concat(TranslatedContent.Matches(xaml));
        foreach (var m in matches)
        {
            var key = m.Groups.Cast<Group>().Skip(1).First(g => g.Success).Value;
            // XAML uses carry no argument count, so they are checked only for being present in
            // both tables.
            uses.Add(new Use(key, $"{file}:{xaml.AsSpan(0, m.Index).Count('\n') + 1}", null, []));
        }
    }

    /// <summary>For each key literal that is (or ends in a ternary that is) the first argument of a
    /// Format call, the number of arguments after it, where the call can be read.</summary>
    private static Dictionary<int, int?> Formats(string masked, List<Literal> literals)
    {
        var result = new Dictionary<int, int?>();
        // String contents are blanked in masked, so a ".Format(" written inside a string is not
        // found.
        foreach (Match m in Regex.Matches(masked, @"\.Format\("))
        {
            var commas = new List<int>();
            var depth = 0;
            var i = m.Index + m.Length;
            // Walks to the call's closing parenthesis, counting only commas at depth 0. Commas
            // inside nested calls, indexers or braces sit deeper, so t.Format("A.B", x, f(y, z))
            // counts 2 arguments.
            for (; i < masked.Length; i++)
            {
                var c = masked[i];
                if (c is '(' or '[' or '{') depth++;
                else if (c is ')' or ']' or '}') { if (depth-- == 0) break; }
                else if (c == ',' && depth == 0) commas.Add(i);
            }
            // The first argument ends at the first top-level comma, or at the closing parenthesis
            // when there is none.
            var firstEnd = commas.Count > 0 ? commas[0] : i;
            // Every literal inside the first argument gets the count, so both branches of c ?
            // "A.B" : "A.C" are checked.
            foreach (var literal in literals.Where(l => l.Start >= m.Index + m.Length && l.End <= firstEnd))
                result[literal.Start] = commas.Count;
        }
        return result;
    }

    /// <summary>
    /// Stops at the first top-level ',', ';', '?' or ':', or at an unmatched closing bracket. For
    /// "A." + x + ".Text", y it ends before ", y".
    /// </summary>
    private static int ExpressionEnd(string masked, int from)
    {
        var depth = 0;
        for (var i = from; i < masked.Length; i++)
        {
            var c = masked[i];
            if (c is '(' or '[' or '{') depth++;
            else if (c is ')' or ']' or '}') { if (depth-- == 0) return i; }
            else if ((c is ',' or ';' or '?' or ':') && depth == 0) return i;
        }
        return masked.Length;
    }

    private sealed record Literal(int Start, int End, string Value);

    /// <summary>The code with comments and string contents blanked, and the string literals
    /// (including those inside interpolation holes) with their places.</summary>
    private static (string Masked, List<Literal> Literals) Scan(string code)
    {
        // masked starts as a copy of the code and is blanked in place, so its indexes stay aligned
        // with the code's.
        var masked = new StringBuilder(code);
        var literals = new List<Literal>();
        var i = 0;
        ScanCode(code, masked, literals, ref i, stopAtBrace: false);
        // Sorting is needed because literals inside an interpolation hole are recorded before the
        // string that encloses them.
        return (masked.ToString(), literals.OrderBy(l => l.Start).ToList());
    }

    /// <summary>
    /// With stopAtBrace set, this scans an interpolation hole and returns with i on the '}' that
    /// closes it; the braces inside are counted by depth.
    /// </summary>
    private static void ScanCode(string s, StringBuilder masked, List<Literal> literals, ref int i, bool stopAtBrace)
    {
        var depth = 0;
        while (i < s.Length)
        {
            var c = s[i];
            // The line comment is blanked up to its newline, which stays so that line numbers
            // still match.
            if (c == '/' && i + 1 < s.Length && s[i + 1] == '/')
            {
                while (i < s.Length && s[i] != '\n') masked[i++] = ' ';
            }
            else if (c == '/' && i + 1 < s.Length && s[i + 1] == '*')
            {
                // An unterminated block comment is blanked to the end of the text; its newlines
                // are kept.
                var end = s.IndexOf("*/", i + 2, StringComparison.Ordinal);
                end = end < 0 ? s.Length : end + 2;
                for (; i < end; i++) if (s[i] != '\n') masked[i] = ' ';
            }
            else if (c == '\'')
            {
                // A char literal has its content blanked, so '"' or '{' is not read as the start
                // of a string; backslash escapes are skipped two characters at a time.
                var start = i++;
                while (i < s.Length && s[i] != '\'') i += s[i] == '\\' ? 2 : 1;
                for (var k = start + 1; k < i && k < s.Length; k++) masked[k] = ' ';
                i++;
            }
            else if (c == '"' || (c is '$' or '@' && i + 1 < s.Length && s[i + 1] is '"' or '$' or '@'))
            {
                // The prefix characters up to the quote decide whether the string is interpolated,
                // verbatim or both; ScanString starts with i on the quote.
                var prefix = i;
                while (s[i] != '"') i++;
                var flags = s[prefix..i];
                ScanString(s, masked, literals, ref i, flags.Contains('$'), flags.Contains('@'));
            }
            else if (stopAtBrace && c == '{') { depth++; i++; }
            else if (stopAtBrace && c == '}')
            {
                // depth 0 here means this '}' closes the hole itself; it returns without stepping
                // past it.
                if (depth-- == 0) return;
                i++;
            }
            else i++;
        }
    }

    private static void ScanString(string s, StringBuilder masked, List<Literal> literals, ref int i, bool interpolated, bool verbatim)
    {
        // i moves past the opening quote, so start is the first content character.
        var start = ++i;
        var value = new StringBuilder();
        while (i < s.Length)
        {
            var c = s[i];
            if (c == '"')
            {
                // In a verbatim string, "" is one quote character, not the end of the string.
                if (verbatim && i + 1 < s.Length && s[i + 1] == '"') { value.Append('"'); i += 2; continue; }
                break;
            }
            // Escape pairs are copied as written, two characters at a time.
            if (!verbatim && c == '\\') { value.Append(s, i, Math.Min(2, s.Length - i)); i += 2; continue; }
            if (interpolated && c == '{')
            {
                if (i + 1 < s.Length && s[i + 1] == '{') { value.Append('{'); i += 2; continue; }
                i++;
                ScanCode(s, masked, literals, ref i, stopAtBrace: true);
                i++;
                value.Append('\u0001');
                continue;
            }
            if (interpolated && c == '}' && i + 1 < s.Length && s[i + 1] == '}') { value.Append('}'); i += 2; continue; }
            // The content is blanked and its newlines are kept.
            masked[i] = c == '\n' ? '\n' : ' ';
            value.Append(c);
            i++;
        }
        // Start is the quote index, start - 1. End is clamped to the text length when the string
        // has no closing quote.
        literals.Add(new Literal(start - 1, Math.Min(i + 1, s.Length), value.ToString()));
        i++;
    }

    /// <summary>
    /// Each spec item is "=X" (a literal value), "Type.Prefix*" (read through reflection), "-X" (an
    /// exclusion) or an enum name.
    /// </summary>
    private static List<string> Values(string[] spec)
    {
        var values = new List<string>();
        foreach (var item in spec.Where(v => !v.StartsWith('-')))
        {
            if (item.StartsWith('=')) values.Add(item[1..]);
            else if (item.EndsWith('*'))
            {
                // "SmartRules.Attribute*" gives type "SmartRules" and prefix "Attribute";
                // "ExplorerCommands.*" gives an empty prefix, which matches every member.
                var (type, prefix) = (item[..item.IndexOf('.')], item[(item.IndexOf('.') + 1)..^1]);
                // Constants give their values (SmartRules.Attribute*), properties their names
                // (ExplorerCommands.*, whose command names are the property names).
                foreach (var t in Types().Where(t => t.Name == type))
                    values.AddRange(t.GetFields(BindingFlags.Public | BindingFlags.Static)
                        .Where(f => f.IsLiteral && f.Name.StartsWith(prefix, StringComparison.Ordinal))
                        .Select(f => Convert.ToString(f.GetRawConstantValue(), System.Globalization.CultureInfo.InvariantCulture)!)
                        .Concat(t.GetProperties(BindingFlags.Public | BindingFlags.Static)
                            .Where(p => p.Name.StartsWith(prefix, StringComparison.Ordinal)).Select(p => p.Name)));
            }
            else values.AddRange(Types().Where(t => t.IsEnum && t.Name == item).SelectMany(Enum.GetNames));
        }
        // Removes the "-X" exclusions and then the duplicates: ["ImageProblem", "-None"] gives
        // every ImageProblem name except None.
        return values.Except(spec.Where(v => v.StartsWith('-')).Select(v => v[1..])).Distinct().ToList();
    }

    /// <summary>
    /// Searches the Core assembly, loaded by name, and the assembly that holds DalsarioTexts.
    /// </summary>
    private static IEnumerable<Type> Types() =>
        new[] { Assembly.Load("DALSARIO.Explorer.Core"), typeof(Dalsario.Design.DalsarioTexts).Assembly }
            .SelectMany(a =>
            {
                // On ReflectionTypeLoadException the types that did load are kept; OfType drops
                // the null entries.
                try { return a.GetTypes(); }
                catch (ReflectionTypeLoadException e) { return e.Types.OfType<Type>().ToArray(); }
            });

    /// <summary>
    /// Reads src/Texts/{language}.json under the program folder as a flat map from key to text.
    /// </summary>
    private static Dictionary<string, string> Table(string language) =>
        JsonSerializer.Deserialize<Dictionary<string, string>>(
            File.ReadAllText(Path.Combine(ProgramSources.ProgramFolder, "src", "Texts", language + ".json")))!;
}
