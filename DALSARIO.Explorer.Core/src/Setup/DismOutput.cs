namespace DALSARIO.Explorer.Core.Setup;

using System.Globalization;
using System.Text.RegularExpressions;

/// <summary>
/// One edition of a wim, as <c>dism /get-wiminfo</c> describes it.
/// </summary>
/// <param name="Index">The number setup is pointed at, whatever the editions are called.</param>
/// <param name="Name">Home, Pro, ... The part a person recognises.</param>
/// <param name="Description">The edition's description.</param>
/// <param name="Size">In bytes.</param>
public sealed record WindowsImage(int Index, string Name, string Description, long Size);

/// <summary>
/// Reads the text DISM prints.
/// </summary>
/// <remarks>
/// This is output, not an interface: it has no contract, and it changes when the tool's locale or version
/// does. Everything here is parsing a snapshot of it.
/// </remarks>
public static partial class DismOutput
{
    /// <summary>
    /// How far through an operation <c>dism /add-driver</c> and the like are, in 0.0-1.0.
    /// </summary>
    /// <remarks>
    /// DISM draws its bar in place with carriage returns (<c>[======  15.1%   ]</c>), so
    /// reading lines naïvely reports none of it until the operation ends. The percentage inside the bar is what
    /// is read here.
    /// </remarks>
    public static double? Progress(string line)
    {
        var match = ProgressPattern().Match(line);
        // The bar may sit anywhere in the line. For example, "[====  15.1%  ]" gives 0.151, and
        // the clamp keeps anything past 100% at 1.0.
        return match.Success && double.TryParse(match.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var percent)
            ? Math.Clamp(percent / 100d, 0d, 1d)
            : null;
    }

    /// <summary>
    /// Which package the operation is on, through its count, as 0.0-1.0.
    /// </summary>
    /// <remarks>
    /// Some operations print no percentage at all, only a count of the form <c>Installing n of m</c>; this
    /// reads that count.
    /// </remarks>
    public static double? CountProgress(string line)
    {
        var match = CountPattern().Match(line);

        // total > 0 avoids dividing by zero. For example, "Installing 3 of 12" gives 0.25.
        return match.Success
            && int.TryParse(match.Groups[1].Value, CultureInfo.InvariantCulture, out var done)
            && int.TryParse(match.Groups[2].Value, CultureInfo.InvariantCulture, out var total)
            && total > 0
            ? Math.Clamp((double)done / total, 0d, 1d)
            : null;
    }

    /// <summary>
    /// <c>dism /get-wiminfo</c>, parsed.
    /// </summary>
    public static IReadOnlyList<WindowsImage> Images(string output)
    {
        var images = new List<WindowsImage>();
        int? index = null;
        var name = "";
        var description = "";
        var size = 0L;

        foreach (var line in output.Split('\n'))
        {
            // Splitting on '\n' leaves a trailing '\r' on each line, and Trim removes it.
            var trimmed = line.Trim();
            // Only " : " with spaces separates a key from its value, so a colon inside a path does
            // not split the line.
            var colon = trimmed.IndexOf(" : ", StringComparison.Ordinal);
            if (colon < 0)
            {
                continue;
            }

            var key = trimmed[..colon].Trim();
            var value = trimmed[(colon + 3)..].Trim();

            switch (key)
            {
                case "Index":
                    // Each Index line closes the previous edition. Fields seen before the first
                    // Index are discarded.
                    Flush();
                    // If the index fails to parse, the fields that follow it are dropped at the
                    // next Flush.
                    if (int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var parsed))
                    {
                        index = parsed;
                    }
                    break;
                case "Name":
                    name = value;
                    break;
                case "Description":
                    description = value;
                    break;
                case "Size":
                    // Thousands separators depend on the machine's locale.
                    long.TryParse(
                        new string(value.TakeWhile(c => char.IsDigit(c) || c == ',' || c == '.').Where(char.IsDigit).ToArray()),
                        NumberStyles.None,
                        CultureInfo.InvariantCulture,
                        out size);
                    break;
            }
        }

        // The last edition has no Index line after it, so it is emitted here.
        Flush();
        return images;

        void Flush()
        {
            if (index is not null)
            {
                images.Add(new WindowsImage(index.Value, name, description, size));
            }

            index = null;
            name = description = "";
            size = 0;
        }
    }

    /// <summary>
    /// The last thing <c>dism</c> said it could not do, out of the whole report.
    /// </summary>
    /// <remarks>
    /// The lines from the last <c>Error:</c> on, or the last three lines when there is none, without progress
    /// bars and without the pointer to the DISM log file.
    /// </remarks>
    public static string Error(string output)
    {
        // Blank lines and progress-bar lines are removed before the last lines are chosen.
        var lines = output.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0 && Progress(l) is null).ToList();
        var last = lines.FindLastIndex(l => l.StartsWith("Error:", StringComparison.OrdinalIgnoreCase));

        // The result is a single line joined with spaces. When there is no output at all, it is an
        // empty string.
        return string.Join(' ', (last >= 0 ? lines.Skip(last) : lines.TakeLast(3)).Where(l => !l.StartsWith("The DISM log file", StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Which device class a driver's INF claims.
    /// </summary>
    /// <remarks>
    /// The <c>[Version]</c> section's <c>Class=</c> is what Device Manager files the device under. An INF that
    /// drops the keyword falls out as null.
    /// </remarks>
    public static string? InfClass(IEnumerable<string> lines)
    {
        var inVersionSection = false;

        foreach (var raw in lines)
        {
            // Everything after the first ';' is treated as an INF comment.
            var line = raw.Split(';')[0].Trim();

            if (line.StartsWith('['))
            {
                if (inVersionSection)
                {
                    // A Class= further down belongs to another section.
                    return null;
                }

                inVersionSection = line.Equals("[Version]", StringComparison.OrdinalIgnoreCase);
                continue;
            }

            if (!inVersionSection)
            {
                continue;
            }

            var equals = line.IndexOf('=');
            // equals > 0 skips lines that begin with '='.
            if (equals > 0 && line[..equals].Trim().Equals("Class", StringComparison.OrdinalIgnoreCase))
            {
                // Surrounding quotes are stripped, so Class="HDC" gives HDC.
                return line[(equals + 1)..].Trim().Trim('"');
            }
        }

        return null;
    }

    /// <summary>
    /// The classes the offline image's tree needs before it will start from a disk it has never seen.
    /// </summary>
    public static bool IsStorageClass(string? infClass) =>
        infClass is not null && (infClass.Equals("SCSIAdapter", StringComparison.OrdinalIgnoreCase) || infClass.Equals("HDC", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The pattern is anchored and case-sensitive, so it matches only lines that begin exactly this
    /// way.
    /// </summary>
    [GeneratedRegex(@"^Installing (\d+) of (\d+)")]
    private static partial Regex CountPattern();

    /// <summary>
    /// It accepts up to three digits with at most one decimal, such as 100.0.
    /// </summary>
    [GeneratedRegex(@"\[[=\s]*(\d{1,3}(?:\.\d)?)%[=\s]*\]")]
    private static partial Regex ProgressPattern();
}
