using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DalsaLin.Shell;

/// <summary>Helpers the app's own windows share: the accent colour, secondary text and menu items.</summary>
internal static class Ui
{
	/// <summary>The user's own accent colour: the same one the app's chrome is in.</summary>
	public static Color Accent => AppAccent.Current;

	/// <summary>The accent colour, frozen for a window's button to be drawn with on whatever thread it asks.</summary>
	public static SolidColorBrush AccentBrush
	{
		get
		{
			// A new brush on every read, in the accent of the theme current at that moment.
			var brush = new SolidColorBrush(Accent);
			brush.Freeze();
			return brush;
		}
	}

	/// <summary>One of a window's secondary lines of text, somewhere below its first one or beside it.</summary>
	public static TextBlock Secondary(string text, double top = 0)
	{
		var line = new TextBlock { Text = text, FontSize = 12, Margin = new Thickness(0, top, 0, 0), TextWrapping = TextWrapping.Wrap };
		// A resource reference, so the colour follows theme changes.
		line.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
		return line;
	}

	/// <summary>The icon glyphs' own typeface, so that a menu item can stand one of them in front of its text.</summary>
	public static readonly FontFamily IconFont = new("Segoe Fluent Icons, Segoe MDL2 Assets");

	/// <summary>A menu item with its label, the action run when it is clicked, and an optional shortcut text.</summary>
	public static MenuItem MenuItem(string header, Action action, string? gesture = null, bool enabled = true)
	{
		// The gesture is display text only; no key binding is made.
		var item = new MenuItem { Header = header, InputGestureText = gesture ?? "", IsEnabled = enabled };
		item.Click += (_, _) => action();
		return item;
	}
}
