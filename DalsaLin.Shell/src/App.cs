using System.IO;
using System.Windows;
using DalsaLin.Windows;

namespace DalsaLin.Shell;

/// <summary>The start: one running shell per user, the theme, the main window and the direct channel.</summary>
internal sealed class App : Application
{
	/// <summary>Where the direct channel keeps its settings.</summary>
	static string SettingsFile => Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalsaLin", "direct.json");

	readonly string[] _args;

	App(string[] args)
	{
		_args = args;
		// SelfUpdate quits by closing the main window.
		ShutdownMode = ShutdownMode.OnMainWindowClose;
		// The Fluent theme holds the brushes and styles the windows look up. WPF still marks it
		// as under evaluation.
#pragma warning disable WPF0001
		ThemeMode = ThemeMode.System;
#pragma warning restore WPF0001
		// StarRating looks the icon font up by this key.
		Resources["IconFont"] = Ui.IconFont;
		AppAccent.Apply(AppIcons.AppsAreDark);
		MenuPlacement.UseStandardAlignment();
	}

	[STAThread]
	public static void Main(string[] args)
	{
		using var instance = new SingleInstance();
		// A later launch hands its arguments to the running shell and ends. When that fails, the
		// first may be on its way out: it goes on only once the first has gone.
		if (!instance.IsFirst && (instance.Signal(args) || !instance.WaitForFirstToExit(TimeSpan.FromSeconds(10))))
			return;

		DirectApp.Init(SettingsFile);
		var app = new App(args);
		// The listener runs on a pool thread; the window is brought forward on the UI thread.
		instance.Listen(_ => app.Dispatcher.BeginInvoke(() =>
		{
			if (app.MainWindow is { } window) WindowHelpers.Present(window);
		}));
		app.Run();
	}

	protected override void OnStartup(StartupEventArgs e)
	{
		base.OnStartup(e);
		MainWindow = new MainWindow(Origin(_args));
		MainWindow.Show();
		// Started by the updater, the shell installs the release it finds at once.
		DirectApp.Start(installUpdateNow: _args.Contains("--install-update"));
	}

	protected override void OnExit(ExitEventArgs e)
	{
		DirectApp.Stop();
		base.OnExit(e);
	}

	/// <summary>The page's origin, given as <c>--origin URL</c>; null without one, or for one that is not an absolute address.</summary>
	static string? Origin(string[] args)
	{
		var at = Array.IndexOf(args, "--origin");
		return at >= 0 && at + 1 < args.Length && Uri.TryCreate(args[at + 1], UriKind.Absolute, out var origin)
			? origin.GetLeftPart(UriPartial.Authority) : null;
	}
}
