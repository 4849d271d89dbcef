namespace DalsaLin.Windows;

/// The accent the app's chrome is drawn in, one ramp for a dark and one for a light apps theme, as
/// 0xRRGGBB: the fill of an accent button, its hover and pressed fills, accent text on the window
/// background, and text on the fill. Windows' default blue, so the app looks at home before the user
/// has chosen an accent of his own.
public static class AccentPalette
{
    public readonly record struct Shades(uint Fill, uint Hover, uint Pressed, uint Text, uint OnFill);

    /// On a dark background the ramp steps lighter, and the fill carries black text.
    public static readonly Shades Dark = new(Fill: 0x60CDFF, Hover: 0x5AB9E6, Pressed: 0x52A5CD, Text: 0x99EBFF, OnFill: 0x000000);

    /// On a light background the ramp steps darker, and the fill carries white text.
    public static readonly Shades Light = new(Fill: 0x005FB8, Hover: 0x1A6FBF, Pressed: 0x3380C6, Text: 0x003E92, OnFill: 0xFFFFFF);
}
