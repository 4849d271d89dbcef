/*
 * Keeps a shared set of windows whose close has been queued: CloseSafely adds a window and posts
 * its Close to the dispatcher, while IsClosingOrClosed, Owner and ShowSingle check that set so a
 * closing window is neither owned nor reused.
 */
using System.Windows;

namespace DalsaLin.Shell;

internal static class WindowClosing
{
	public static void CloseSafely(Window window)
	{
		// A window already in the set has a close queued, so repeat calls do nothing.
		if (!Closing.Add(window)) return;
		window.Closed += (_, _) => Closing.Remove(window);
		window.Dispatcher.BeginInvoke(() =>
		{
			// If Close throws, the window leaves the set so a later call can try again.
			try { window.Close(); }
			catch (InvalidOperationException) { Closing.Remove(window); }
		});
	}

	/// <summary>
	/// A window that has loaded but lost its presentation source also counts as closed.
	/// </summary>
	public static bool IsClosingOrClosed(Window window)
		=> Closing.Contains(window) || (PresentationSource.FromVisual(window) == null && window.IsLoaded);

	public static Window? Owner(Window? window)
	{
		if (window is not { IsVisible: true } || IsClosingOrClosed(window) || window.WindowState == WindowState.Minimized)
			return null;
		return window;
	}

	/// <summary>Presents the app's window of the given kind if it is still open, or a newly created one.</summary>
	public static void ShowSingle<T>(Func<T?> current, Func<T> create, Action<T> present) where T : Window
	{
		if (current() is { } window && !IsClosingOrClosed(window)) present(window);
		else present(create());
	}

	static readonly HashSet<Window> Closing = [];
}
