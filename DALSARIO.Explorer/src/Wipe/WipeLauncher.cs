using System.Diagnostics;

namespace DALSARIO.Explorer.Wipe;

/// Startet die Löschfunktion in einem eigenen, erhöhten Prozess, denn die
/// Löschung braucht Administratorrechte.
internal static class WipeLauncher
{
    /// Argument des Prozesses, der die Löschfunktion öffnet.
    public const string Argument = "--wipe-disks";
    /// Argument des Prozesses, der die Löschaufträge öffnet.
    public const string JobsArgument = "--wipe-jobs";
    /// Argument des Prozesses, der die Zeitstreifen-Fenster öffnet.
    public const string CaptureArgument = "--wipe-capture";

    /// Windows-Fehler 1223: die UAC-Abfrage wurde abgebrochen.
    private const int ErrorCancelled = 1223;

    /// Öffnet das Löschfenster im erhöhten Prozess; gibt false zurück,
    /// wenn die UAC-Abfrage abgelehnt wird.
    public static bool StartElevated(string argument = Argument)
    {
        // Only a cancelled prompt is caught; any other Win32 error reaches the caller.
        try
        {
            // The "runas" verb only takes effect with UseShellExecute set, and it is what raises
            // the UAC prompt.
            var start = new ProcessStartInfo
            {
                FileName = Environment.ProcessPath!,
                Arguments = argument,
                UseShellExecute = true,
                Verb = "runas" // löst die UAC-Abfrage aus
            };
            // The elevated process runs on its own. Only the handle is released, nothing waits for
            // it, and true comes back even when Start returns null.
            Process.Start(start)?.Dispose();
            return true;
        }
        catch (System.ComponentModel.Win32Exception exception)
               when (exception.NativeErrorCode == ErrorCancelled)
        {
            return false; // Abfrage verweigert
        }
    }

    /// Behandelt das Löschargument und gibt true zurück, wenn es gesetzt war.
    public static bool TryHandle(string[] args)
    {
        // Exactly one argument is recognised; any other count means a normal start.
        if (args.Length != 1) return false;
        switch (args[0])
        {
            case Argument:
                new WipeWindow().Show();
                return true;
            case JobsArgument:
                new JobsWindow().Show();
                return true;
            case CaptureArgument:
                new CaptureWindow().Show();
                return true;
            default:
                return false;
        }
    }
}
