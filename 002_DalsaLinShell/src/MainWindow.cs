using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Wpf;

namespace DalsaLin.Shell;

/// <summary>The shell's window: the title bar with the Help menu, and the page below it.</summary>
internal sealed class MainWindow : Window
{
	public MainWindow(string? origin)
	{
		SetResourceReference(StyleProperty, typeof(Window));
		Title = AppInfo.Name;
		Width = 1280;
		Height = 800;
		WindowStartupLocation = WindowStartupLocation.CenterScreen;

		var help = new MenuItem { Header = Strings.Get("Menu_Help") };
		DirectApp.FillHelpMenu(help, ShowAbout);
		var menu = new Menu();
		menu.Items.Add(help);

		// Without an origin the page stays empty.
		var page = new WebView2();
		if (origin is not null) page.Source = new Uri(origin);
		// The bar sits inside the content, so a maximised window's inset covers both.
		var content = new DockPanel();
		var bar = new CompactTitleBar(this, menu, content);
		DockPanel.SetDock(bar, Dock.Top);
		content.Children.Add(bar);
		content.Children.Add(page);
		Content = content;
	}

	async void ShowAbout()
		=> await new AlertDialog(Strings.Format("About_Title", AppInfo.ChromeName),
			AssemblyFacts.Informational ?? AppInfo.Version, [Strings.Get("Common_Close")], 0, 0).Present(this);
}
