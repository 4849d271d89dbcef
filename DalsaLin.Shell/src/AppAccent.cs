using System.Windows;
using System.Windows.Media;

namespace DalsaLin.Shell;

/// <summary>Fills the app's accent resources from the accent palette.</summary>
internal static class AppAccent
{
	/// <summary>Sets the accent colour ramp and the accent brushes the theme uses, for a dark or a light theme.</summary>
	public static void Apply(bool dark)
	{
		// Without a running application, such as in a designer, nothing is set.
		if (Application.Current?.Resources is not { } resources) return;

		var shades = dark ? DalsaLin.Windows.AccentPalette.Dark : DalsaLin.Windows.AccentPalette.Light;
		// SystemAccentColor and the three steps either side of it.
		resources["SystemAccentColor"] = C(shades.Fill);
		// A dark theme steps lighter towards Hover and Text, a light one darker towards Hover and
		// Pressed. The other side repeats Fill.
		resources["SystemAccentColorLight1"] = C(dark ? shades.Hover : shades.Fill);
		resources["SystemAccentColorLight2"] = C(dark ? shades.Text : shades.Fill);
		resources["SystemAccentColorLight3"] = C(dark ? shades.Text : shades.Fill);
		resources["SystemAccentColorDark1"] = C(dark ? shades.Fill : shades.Hover);
		resources["SystemAccentColorDark2"] = C(dark ? shades.Fill : shades.Pressed);
		resources["SystemAccentColorDark3"] = C(dark ? shades.Fill : shades.Pressed);

		// New frozen brushes replace the entries, so anything using them as dynamic resources
		// picks up the change.
		resources["AccentFillColorDefaultBrush"] = Brush(shades.Fill);
		resources["AccentFillColorSecondaryBrush"] = Brush(shades.Hover);
		resources["AccentFillColorTertiaryBrush"] = Brush(shades.Pressed);
		resources["AccentTextFillColorPrimaryBrush"] = Brush(shades.Text);
		resources["AccentTextFillColorSecondaryBrush"] = Brush(shades.Text);
		resources["AccentTextFillColorTertiaryBrush"] = Brush(shades.Text);
		resources["TextOnAccentFillColorPrimaryBrush"] = Brush(shades.OnFill);
		resources["TextOnAccentFillColorSecondaryBrush"] = Brush(shades.OnFill);

		resources["AccentFillColorSelectedTextBackgroundBrush"] = Brush(shades.Fill);
		resources["SystemControlHighlightAccentBrush"] = Brush(shades.Fill);
	}

	static SolidColorBrush Brush(uint rgb)
	{
		var brush = new SolidColorBrush(C(rgb));
		brush.Freeze();
		return brush;
	}

	/// <summary>The accent colour the current apps theme reads as.</summary>
	public static Color Current => C(AppIcons.AppsAreDark ? DalsaLin.Windows.AccentPalette.Dark.Fill : DalsaLin.Windows.AccentPalette.Light.Fill);

	/// <summary>
	/// Expects 0xRRGGBB. The top byte is ignored and alpha is always opaque: 0x123456 gives R 0x12,
	/// G 0x34, B 0x56.
	/// </summary>
	static Color C(uint rgb) => Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
}
