using System.Windows;
using DALSARIO.Explorer.Core.Storage;

namespace DALSARIO.Explorer;

/// <summary>
/// Führt eine Partitionsaufgabe in einem mit Administratorrechten gestarteten Hilfsprozess aus:
/// der Auftrag geht als Argument hinüber, das Ergebnis kommt über eine Datei zurück.
/// </summary>
internal static class ElevatedStorage
{
    public const string Argument = "--storage-task";

    /// <summary>The helper's result; <see langword="null"/> when the elevation prompt is declined.</summary>
    public static async Task<StorageTaskResult?> RunAsync(StorageTask task)
    {
        var resultFile = Path.Combine(Path.GetTempPath(), $"dalsario-storage-{Guid.NewGuid():N}.json");
        try
        {
            if (!await Elevation.RunElevatedAsync($"{Argument} {StorageTaskCodec.Encode(task)} \"{resultFile}\""))
            {
                return null;
            }
            // A helper that ended without writing its result leaves the cause unknown.
            return File.Exists(resultFile)
                ? StorageTaskCodec.DecodeResult(await File.ReadAllTextAsync(resultFile))
                : StorageTaskResult.Fail(StorageError.Unknown);
        }
        finally
        {
            File.Delete(resultFile);
        }
    }

    /// <summary>The elevated side: runs the task, writes the result and ends without a window.</summary>
    public static bool TryHandle(string[] args)
    {
        if (args.Length != 3 || args[0] != Argument)
        {
            return false;
        }

        StorageTaskResult result;
        try
        {
            result = StorageAdmin.Execute(StorageTaskCodec.Decode(args[1]));
        }
        catch (FormatException ex)
        {
            result = StorageTaskResult.Fail(StorageError.InvalidInput, 0, ex.Message);
        }
        File.WriteAllText(args[2], StorageTaskCodec.EncodeResult(result));
        Application.Current.Shutdown();
        return true;
    }
}
