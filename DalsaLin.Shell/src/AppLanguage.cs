using System.Globalization;
using DalsaLin.Direct;

namespace DalsaLin.Shell;

/// <summary>The language code the site's pages are asked for in, taken from the user interface culture.</summary>
internal static class AppLanguage
{
	/// <summary>
	/// Read anew on each use, so it follows changes to the UI culture.
	/// </summary>
	public static string Code => Website.Language(CultureInfo.CurrentUICulture);
}
