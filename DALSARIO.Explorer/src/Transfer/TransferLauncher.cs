using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;

namespace DALSARIO.Explorer.Transfer;

/// <summary>
/// Der »Zusammenräumen«-Start des Programms selbst.
/// </summary>
internal static class TransferLauncher
{
    public const string Argument = "--zusammenraeumen";

    private const int ErrorCancelled = 1223;

    /// <summary>
    /// Startet das Programm mit der Heraushebung. <see langword="false"/> bei
    /// Nichtzustimmung.
    /// </summary>
    public static bool StartElevated(string source, string target)
    {
        // Only the refusal code below is caught; any other Win32Exception reaches the caller.
        try
        {
            // Each path is quoted separately so that spaces survive, and TryHandle reads the paths
            // back as args[1] and args[2].
            string arguments = $"{Argument} {Quote(source)} {Quote(target)}";
            // Shell execution must be on for the runas verb to take effect.
            ProcessStartInfo info = new(
                Environment.ProcessPath!,
                arguments)
            {
                                UseShellExecute = true,
                                Verb = "runas",
            };
            // Start can return null. The handle is released at once, and the new process is not
            // awaited.
            Process.Start(info)?.Dispose();
            return true;
        }
        catch (Win32Exception exception)
            when (exception.NativeErrorCode == ErrorCancelled)
        {
            // Der Nutzer hat die Bestätigung abgelehnt.
            return false;
        }
    }

    /// <summary>
    /// Setzt den Pfad in Anführungszeichen.
    /// </summary>
    /// <remarks>
    /// Bei einem Laufwerksziel endet die Form auf <c>\</c>; der Schlussbackslash
    /// wird verdoppelt, damit er das schließende Anführungszeichen nicht maskiert.
    /// </remarks>
    private static string Quote(string path) =>
        "\"" + (path.EndsWith('\\') ? path + "\\" : path) + "\"";

    /// <summary>
    /// Erkennt den Elternaufruf. Fehlen Quelle oder Ziel, öffnet sich das
    /// Fenster ohne sie.
    /// </summary>
    public static bool TryHandle(string[] args)
    {
                                // The flag must be the first argument and match exactly; otherwise
                                // this returns false and the window is not shown.
                                if (args.Length == 0 || args[0] != Argument)
        {
            return false;
        }

        // An empty quoted argument counts as missing, so the window opens without that path.
        string? source = args.Length > 1 && args[1].Length > 0 ? args[1] : null;
        string? target = args.Length > 2 && args[2].Length > 0 ? args[2] : null;

        TransferWindow window = new(source, target);
        window.Show();
        return true;
                                                        }
}
