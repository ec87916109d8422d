/*
 * Gathers the folders a cleanup pass works on: the Windows folder, machine-wide application data,
 * and user profiles found beside the current home folder. The records describe a target and a
 * per-area result, and Current builds the paths once from the running environment.
 */
using System.Security.Principal;

namespace DALSARIO.Explorer.Core.Cleanup;

public sealed record CleanupTarget(string Path, string Pattern,
    bool Recursive, TimeSpan MinAge, bool SingleFile = false);

public sealed record CleanupResult(CleanupArea Area, long Bytes, int Files, int Skipped = 0);

public sealed record CleanupPaths(
    string Windows,
    string ProgramData,
    IReadOnlyList<string> Profiles)
{
    /// <summary>
    /// Names are compared case-insensitively, so "public" is skipped as well.
    /// </summary>
    private static readonly HashSet<string> SkippedProfiles = new(StringComparer.OrdinalIgnoreCase)
    {
        "Public",
        "Default",
        "Default User",
        "All Users",
        "defaultuser0",
        "WDAGUtilityAccount"
    };

    public static CleanupPaths Current()
    {
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        var programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // Parent of the home folder, e.g. C:\Users\name gives C:\Users; null when home has no
        // parent.
        var usersRoot = Path.GetDirectoryName(home);

        var profiles = new List<string>();
        try
        {
            if (usersRoot is not null)
            {
                // A folder counts as a profile only if it is not a reparse point, is not in the
                // skip list, and contains AppData\Local.
                profiles.AddRange(new DirectoryInfo(usersRoot).EnumerateDirectories()
                    .Where(d => !d.Attributes.HasFlag(FileAttributes.ReparsePoint)
                                && !SkippedProfiles.Contains(d.Name)
                                && Directory.Exists(Path.Combine(d.FullName,
                                    "AppData", "Local")))
                    .Select(d => d.FullName));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Users root unreachable; the current profile is still included.
        }

        // Adds home only when enumeration missed it or failed, so it appears exactly once.
        if (!profiles.Contains(home, StringComparer.OrdinalIgnoreCase))
        {
            profiles.Add(home);
        }

        return new CleanupPaths(windows, programData, profiles);
    }
}
