/*
 * Starts this same executable again with administrator rights and the disk-test argument,
 * optionally followed by a disk number. On startup, TryHandle recognises that argument and opens
 * the disk-test window.
 */
using System.ComponentModel;
using System.Diagnostics;

namespace DALSARIO.Explorer.DiskTest;

internal static class DiskTestLauncher
{
	public const string Argument = "--disk-test";

	private const int ErrorCancelled = 1223;

	public static bool StartElevated(int? diskNumber = null)
	{
		try
		{
			string arguments = diskNumber is { } number ? $"{Argument} {number}" : Argument;
			using Process? process = Process.Start(new ProcessStartInfo(Environment.ProcessPath!, arguments)
			{
				UseShellExecute = true,
				Verb = "runas",
			});
			return true;
		}
		catch (Win32Exception exception) when (exception.NativeErrorCode == ErrorCancelled)
		{
			return false;
		}
	}

	public static bool TryHandle(string[] args)
	{
		if (args.Length is < 1 or > 2 || args[0] != Argument) return false;
		// A second argument that is not an integer is ignored, so "--disk-test abc" still opens
		// the window with no preselected disk.
		int? diskNumber = args.Length == 2 && int.TryParse(args[1], out int number) ? number : null;
		new DiskTestWindow(diskNumber).Show();
		return true;
	}
}
