using System.Windows;

namespace DalsaLin.Shell;

/// <summary>Bringing one of the shells own windows to the front without making a fuss about it.</summary>
internal static class WindowHelpers
{
	public static void Present(Window window)
	{
		if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
		window.Show();
		window.Activate();
		// Setting Topmost and clearing it again raises the window without leaving it pinned on
		// top.
		window.Topmost = true;
		window.Topmost = false;
	}
}
