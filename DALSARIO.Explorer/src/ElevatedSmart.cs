using System.Management;
using System.Text.Json;
using System.Windows;
using DALSARIO.Explorer.Core.Smart;

namespace DALSARIO.Explorer;

/// <summary>
/// Liest SMART in einem mit Administratorrechten gestarteten Hilfsprozess: die Berichte kommen
/// als JSON-Datei zurück.
/// </summary>
internal static class ElevatedSmart
{
    public const string Argument = "--smart-read";

    /// <summary>
    /// The reports, or <see langword="null"/> with Canceled set when the prompt was declined, and
    /// without it when the helper could not read them.
    /// </summary>
    public static async Task<(IReadOnlyList<SmartReport>? Reports, bool Canceled)> ReadAsync()
    {
        var resultFile = Path.Combine(Path.GetTempPath(), $"dalsario-smart-{Guid.NewGuid():N}.json");
        try
        {
            if (!await Elevation.RunElevatedAsync($"{Argument} \"{resultFile}\""))
            {
                return (null, true);
            }
            return (File.Exists(resultFile) ? ReadResult(resultFile) : null, false);
        }
        finally
        {
            File.Delete(resultFile);
        }
    }

    /// <summary>The elevated side: reads SMART, writes the reports and ends without a window.</summary>
    public static bool TryHandle(string[] args)
    {
        if (args.Length != 2 || args[0] != Argument)
        {
            return false;
        }

        try
        {
            WriteResult(args[1], SmartReader.Read());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ManagementException)
        {
            // No result file: the caller reports the read as failed.
        }
        Application.Current.Shutdown();
        return true;
    }

    internal static void WriteResult(string file, IReadOnlyList<SmartReport> reports) =>
        File.WriteAllText(file, JsonSerializer.Serialize(reports));

    internal static IReadOnlyList<SmartReport>? ReadResult(string file) =>
        JsonSerializer.Deserialize<List<SmartReport>>(File.ReadAllText(file));
}
