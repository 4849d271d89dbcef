using System.Reflection;

namespace DalsaLin.Shell;

/// <summary>The app's name and version as its windows show them.</summary>
internal static class AppInfo
{
	/// <summary>The name Windows gives it in the taskbar, the Start menu and in window titles.</summary>
	public const string Name = "DalsaLin";

	/// <summary>The title shown in the window chrome.</summary>
	public static string ChromeName => Strings.Get("Title_Main");

	/// <summary>
	/// Build is -1 for a two-part version, so it is clamped. Version 1.0 shows as "1.0.0". The
	/// revision is never shown.
	/// </summary>
	static string Three(Version v) => $"{v.Major}.{v.Minor}.{Math.Max(v.Build, 0)}";

	/// <summary>The version of this build, like "1.0.3".</summary>
	public static string Version { get; } = Three(typeof(AppInfo).Assembly.GetName().Version ?? new(1, 0, 0));
}
