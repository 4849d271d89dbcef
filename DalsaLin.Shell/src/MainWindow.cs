using System.Diagnostics;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using DalsaLin.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Win32;

namespace DalsaLin.Shell;

/// <summary>The shell's window: the title bar with the Help menu, and the page below it.</summary>
internal sealed class MainWindow : Window
{
	/// <summary>The page's origin, or null for an empty page.</summary>
	readonly string? _origin;
	/// <summary>The one Settings window, while it is open.</summary>
	Window? _settings;

	public MainWindow(string? origin)
	{
		_origin = origin;
		SetResourceReference(StyleProperty, typeof(Window));
		Title = AppInfo.Name;
		Width = 1280;
		Height = 800;
		WindowStartupLocation = WindowStartupLocation.CenterScreen;

		var help = new MenuItem { Header = Strings.Get("Menu_Help") };
		DirectApp.FillHelpMenu(help, ShowAbout);
		var menu = new Menu();
		menu.Items.Add(help);

		// The bar sits inside the content, so a maximised window's inset covers both.
		var content = new DockPanel();
		var bar = new CompactTitleBar(this, menu, content);
		DockPanel.SetDock(bar, Dock.Top);
		content.Children.Add(bar);
		content.Children.Add(Page(this, origin));
		Content = content;

		// Windows raises General when its apps theme changes; the accent and the bar's icon follow it.
		UserPreferenceChangedEventHandler themeChanged = (_, e) =>
		{
			if (e.Category == UserPreferenceCategory.General)
				Dispatcher.BeginInvoke(() => { AppAccent.Apply(AppIcons.AppsAreDark); bar.UpdateIcon(); });
		};
		SystemEvents.UserPreferenceChanged += themeChanged;
		// The event is static: it would keep the window alive.
		Closed += (_, _) => SystemEvents.UserPreferenceChanged -= themeChanged;
	}

	async void ShowAbout()
		=> await new AlertDialog(Strings.Format("About_Title", AppInfo.ChromeName),
			AssemblyFacts.Informational ?? AppInfo.Version, [Strings.Get("Common_Close")], 0, 0).Present(this);

	/// <summary>
	/// A page for <paramref name="window"/>: its messages answered, its context menu trimmed, and
	/// keyboard focus handed to it on activation. Without a source it stays empty.
	/// </summary>
	/// <param name="script">Run before the page's own scripts, on every document.</param>
	/// <param name="confine">Where navigation may go; any other address is cancelled.</param>
	WebView2 Page(Window window, string? source, string? script = null, string? confine = null)
	{
		var web = new WebView2();
		window.Activated += (_, _) =>
		{
			if (PageFocus.ShouldFocusPage(web.CoreWebView2 is not null, web.IsKeyboardFocusWithin)) web.Focus();
		};
		if (source is not null) Load();
		return web;

		async void Load()
		{
			await web.EnsureCoreWebView2Async();
			var page = web.CoreWebView2;
			// Added before the first navigation, so the page finds it before its own scripts run.
			if (script is not null) await page.AddScriptToExecuteOnDocumentCreatedAsync(script);
			if (confine is not null)
				page.NavigationStarting += (_, e) => e.Cancel = !e.Uri.StartsWith(confine, StringComparison.Ordinal);
			page.ContextMenuRequested += (_, e) =>
			{
				var target = e.ContextMenuTarget;
				// Handled with no menu of the app's own: nothing opens.
				if (!ContextMenuPolicy.ShowMenu(target.IsEditable, target.HasSelection)) { e.Handled = true; return; }
				foreach (var item in e.MenuItems.Where(item => !ContextMenuPolicy.Keep(item.Name)).ToList())
					e.MenuItems.Remove(item);
			};
			page.WebMessageReceived += (_, e) => Receive(window, page, e.WebMessageAsJson);
			// The state is raised from async code, so it is posted from the UI thread.
			Action changed = () => window.Dispatcher.BeginInvoke(() => Post(page));
			DirectApp.StateChanged += changed;
			window.Closed += (_, _) => DirectApp.StateChanged -= changed;
			page.Navigate(source);
		}
	}

	static void Post(CoreWebView2 page) => page.PostWebMessageAsJson(JsonSerializer.Serialize(DirectApp.State()));

	/// <summary>
	/// Answers a message of a window's page: a JSON object whose <c>t</c> names its type. A type
	/// <see cref="ShellPage.Handles"/> refuses, or a message that is not an object, is ignored.
	/// open_logs, pick_folder and settings_changed have nothing behind them in this build.
	/// </summary>
	void Receive(Window window, CoreWebView2 page, string json)
	{
		using var message = JsonDocument.Parse(json);
		var root = message.RootElement;
		if (root.ValueKind != JsonValueKind.Object || !ShellPage.Handles(Text(root, "t"))) return;
		switch (Text(root, "t"))
		{
			case "get_direct": Post(page); break;
			case "set_direct": DirectApp.Set(Flag(root, "count_installation"), Flag(root, "check_updates")); break;
			case "check_updates": DirectApp.CheckFromSettings(); break;
			case "install_update": DirectApp.InstallAvailable(); break;
			case "write_review": ReviewWindow.ShowSingle(); break;
			// ThisPC.Open(string) throws on a relative address.
			case "open_external" when Uri.TryCreate(Text(root, "url"), UriKind.Absolute, out var url): ThisPC.Open(url); break;
			case "open_folder" when FolderToOpen.Check(Text(root, "path")) is { } folder:
				try { Process.Start(new ProcessStartInfo("explorer.exe") { ArgumentList = { folder } })?.Dispose(); }
				catch (Exception) { }
				break;
			case "open_settings_window": ShowSettings(Text(root, "section")); break;
			case "close_window": WindowClosing.CloseSafely(window); break;
			case "retry": page.Reload(); break;
		}
	}

	/// <summary>A string field, or null when it is missing or not a string.</summary>
	static string? Text(JsonElement message, string name)
		=> message.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

	/// <summary>A boolean field, or null when it is missing or not a boolean, so that setting is left alone.</summary>
	static bool? Flag(JsonElement message, string name)
		=> message.TryGetProperty(name, out var value) && value.ValueKind is JsonValueKind.True or JsonValueKind.False ? value.GetBoolean() : null;

	/// <summary>The Settings window, one at a time, on the page's Settings UI at the section asked for.</summary>
	void ShowSettings(string? section)
	{
		if (_origin is null) return;
		WindowClosing.ShowSingle(() => _settings, () => _settings = SettingsWindow(_origin, section), WindowHelpers.Present);
	}

	Window SettingsWindow(string origin, string? section)
	{
		var window = new Window { Title = AppInfo.Name, WindowStartupLocation = WindowStartupLocation.Manual };
		window.SetResourceReference(StyleProperty, typeof(Window));
		// Centred on this window, clamped to the work area; CenterOn takes its right and bottom edges.
		var work = SystemParameters.WorkArea;
		(window.Left, window.Top, window.Width, window.Height) = ChildPlacement.CenterOn(
			(Left, Top, ActualWidth, ActualHeight), 960, 680, (work.Left, work.Top, work.Right, work.Bottom));
		window.Content = Page(window, ShellPage.SettingsUrl(origin, section),
			ShellPage.InfoScript(AppInfo.Version, DirectApp.IsRelease), origin + ShellPage.SettingsPath);
		window.Closed += (_, _) => { if (ReferenceEquals(_settings, window)) _settings = null; };
		return window;
	}
}
