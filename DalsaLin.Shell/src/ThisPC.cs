using System.Diagnostics;
using Microsoft.Win32;

namespace DalsaLin.Shell;

/// <summary>The Windows version of this machine, and opening links in the default program.</summary>
internal static class ThisPC
{
	/// <summary>The Windows version down to its update build revision, which is read from the registry.</summary>
	public static Version WindowsVersion
	{
		get
		{
			var os = Environment.OSVersion.Version;
			var update = 0;
			try
			{
				using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
				// A missing or unreadable value leaves the revision at 0.
				if (key?.GetValue("UBR") is int ubr) update = ubr;
			}
			catch (Exception) { }
			return new Version(os.Major, os.Minor, Math.Max(os.Build, 0), update);
		}
	}

	/// <summary>Opens a web address or a <c>mailto:</c> in the default browser or mail program.</summary>
	public static void Open(Uri page)
	{
		// Other schemes are ignored without a message.
		if (page.Scheme != "https" && page.Scheme != "mailto") return;
		try { Process.Start(new ProcessStartInfo(page.AbsoluteUri) { UseShellExecute = true })?.Dispose(); }
		catch (Exception) { }
	}

	/// <summary>
	/// Throws for a string that isn't an absolute address.
	/// </summary>
	public static void Open(string page) => Open(new Uri(page));
}
