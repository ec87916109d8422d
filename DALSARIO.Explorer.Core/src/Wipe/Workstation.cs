/*
 * Keeps this workstation's letter in a small JSON file at the given path: Save validates and
 * writes it, Letter reads it back, and IsSet only checks whether the file exists.
 */
using System.IO;
using System.Text.Json;

namespace DALSARIO.Explorer.Core.Wipe;

/// <summary>
/// Die Kennung des diesen Arbeitsplatzes. In jeder Liste der
/// Löschprotokolle steht sie – nur sie schützt davor, daß zwei PCs
/// die gleiche lückenlose Reihe erhalten.
/// </summary>
public sealed class Workstation(string path)
{
    public static string DefaultPath { get; } = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "DALSARIO", "Explorer", "arbeitsplatz.json");

    public string Path { get; } = path;

    public char Letter
    {
        get
        {
            try
            {
                // A missing file raises FileNotFoundException, an IOException, so Letter returns
                // the default letter instead of failing; JSON null or an invalid letter also yield
                // it.
                var data = JsonSerializer.Deserialize<Data>(File.ReadAllText(Path));
                return data is not null && WipeNumbers.IsValidLetter(data.Letter)
                    ? data.Letter
                    : WipeNumbers.DefaultLetter;
            }
            catch (Exception ex) when (
                ex is IOException or UnauthorizedAccessException or JsonException)
            {
                return WipeNumbers.DefaultLetter;
            }
        }
    }

    /// <summary>
    /// True even when the file holds an invalid letter, in which case Letter still returns the
    /// default.
    /// </summary>
    public bool IsSet => File.Exists(Path);

    public void Save(char letter)
    {
        letter = char.ToUpperInvariant(letter);
        if (!WipeNumbers.IsValidLetter(letter))
            throw new ArgumentOutOfRangeException(nameof(letter));

        // Creates any missing parent folders first, so the write does not fail on a first save.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);

        File.WriteAllText(Path, JsonSerializer.Serialize(new Data(letter)));
    }

    private sealed record Data(char Letter);
}
