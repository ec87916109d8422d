/*
 * Starts a second, elevated copy of the running executable with a clone argument and disk number,
 * and that copy recognises the argument at startup, reads the disks, picks the source disk by
 * number and shows the clone window. Parse and read errors show a message box and end the process
 * with exit code 1. Two records describe the target disks and split options offered to the user.
 */
namespace DALSARIO.Explorer.Cloning;

using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Dalsario.Design;
using DALSARIO.Explorer.Core.Cloning;
using DALSARIO.Explorer.Core.Storage;

/// <summary>Start des elevierten Klon-Assistenten in einem zweiten
/// DALSARIO-Prozess.</summary>
internal static class CloneLauncher
{
    public const string Argument = "--clone-disk";

    /// <summary>
    /// Windows error code raised when the user declines the elevation prompt.
    /// </summary>
    private const int ErrorCancelled = 1223;

    public static bool StartElevated(int diskNumber)
    {
        if (!Features.Clone) { return false; }
        try
        {
            // Disk 3 becomes "--clone-disk 3", which OpenAsync parses back with the same invariant
            // culture.
            var argument = string.Create(CultureInfo.InvariantCulture,
                $"{Argument} {diskNumber}");
            // The runas verb requests elevation and only works with UseShellExecute set to true.
            var startInfo = new ProcessStartInfo(Environment.ProcessPath!, argument)
            {
                UseShellExecute = true,
                Verb = "runas"
            };
            // The child process is not awaited, so true only means it was started.
            Process.Start(startInfo)?.Dispose();
            return true;
        }
        catch (Win32Exception exception) when (exception.NativeErrorCode == ErrorCancelled)
        {
            return false;
        }
    }

    public static bool TryHandle(string[] args)
    {
        // Both the switch and exactly one disk argument are required.
        if (args.Length != 2 || args[0] != Argument) { return false; }
        if (!Features.Clone)
        {
            Application.Current.Shutdown(1);
            return true;
        }

        // Not awaited, so TryHandle reports the arguments as handled before the window opens.
        _ = OpenAsync(args[1]);
        return true;
    }

    private static async Task OpenAsync(string number)
    {
        var texts = DalsarioTexts.Instance;
        try
        {
            var diskNumber = int.Parse(number, CultureInfo.InvariantCulture);
            var disks = await DiskReader.ReadAsync(CancellationToken.None);
            var source = disks.FirstOrDefault(d => d.Number == diskNumber)
                ?? throw new IOException(texts["Speicher.Fehler.NotFound"]);
            new CloneWindow(source, disks).Show();
        }
        catch (Exception exception) when (exception is IOException
            or UnauthorizedAccessException or FormatException or ManagementException)
        {
            _ = MessageBox.Show(exception.Message, texts["Klon.Titel"],
                MessageBoxButton.OK, MessageBoxImage.Error);
            Application.Current.Shutdown(1);
        }
    }
}

/// <summary>Ein Zielkandidat samt Block-Entscheidung.
/// <para>Blockierte Ziele sind zu sehen, aber nicht auswählbar.</para></summary>
public sealed record TargetChoice(DiskInfo Disk, CloneBlock Block, string Display)
{
    public bool IsAllowed => Block == CloneBlock.None;
}

/// <summary>Eine Split-Wahl für das Ziel.</summary>
public sealed record SplitChoice(long SegmentSize, string Display)
{
    /// <summary>
    /// List controls show Display rather than the record text.
    /// </summary>
    public override string ToString() => Display;
}
