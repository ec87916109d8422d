/*
 * Relaunches the current executable elevated with a marker argument; in the relaunched process,
 * TryHandle recognizes that argument and opens the setup media window.
 */
using System.Diagnostics;

namespace DALSARIO.Explorer.Setup;

internal static class SetupMediaLauncher
{
	public const string Argument = "--setup-media";
	/// <summary>
	/// Error code for a declined elevation prompt; StartElevated returns false for it.
	/// </summary>
	private const int ErrorCancelled = 1223;

	public static bool StartElevated()
	{
		try
		{
			var info = new ProcessStartInfo(Environment.ProcessPath!, Argument)
			{
				UseShellExecute = true,
				Verb = "runas"
			};
			Process.Start(info)?.Dispose();
			return true;
		}
		catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == ErrorCancelled)
		{
			return false;
		}
	}

	public static bool TryHandle(string[] args)
	{
		if (args.Length != 1 || args[0] != Argument)
		{
			return false;
		}

		new SetupMediaWindow().Show();
		return true;
	}
}
