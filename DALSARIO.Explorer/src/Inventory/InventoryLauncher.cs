/*
 * Relaunches the running executable with the inventory argument through the shell's elevation
 * verb, and recognizes that argument on startup to show the inventory window. StartElevated
 * returns false only when the elevation prompt is declined.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;

namespace DALSARIO.Explorer.Inventory;

internal static class InventoryLauncher
{
    public const string Argument = "--inventory";

    /// <summary>
    /// Win32 error code reported when the user declines the elevation prompt.
    /// </summary>
    private const int ErrorCancelled = 1223;

    public static bool StartElevated()
    {
        try
        {
            ProcessStartInfo startInfo = new(Environment.ProcessPath, Argument)
            {
                UseShellExecute = true,
                Verb = "runas"
            };

            using Process? _ = Process.Start(startInfo);
            return true;
        }
        catch (Win32Exception exception) when (exception.NativeErrorCode == ErrorCancelled)
        {
            // Other Win32Exception codes are not caught here and propagate to the caller.
            return false;
        }
    }

    public static bool TryHandle(string[] args)
    {
        // Any extra argument also fails the match, so "--inventory x" returns false.
        if (args.Length != 1 || args[0] != Argument)
        {
            return false;
        }

        new InventoryWindow().Show();
        return true;
    }
}
