using System.Globalization;
using System.Resources;

namespace DalsaLin.Shell;

/// <summary>The shell's texts, read from Strings.resx; its neutral texts are English.</summary>
internal static class Strings
{
	static readonly ResourceManager Manager = new(typeof(Strings));

	/// <summary>The text in the current UI language, falling back to English.</summary>
	public static string Get(string name) => Manager.GetString(name, CultureInfo.CurrentUICulture) ?? name;

	/// <summary>The English text whatever the UI language, for what is written where English is expected.</summary>
	public static string English(string name) => Manager.GetString(name, CultureInfo.InvariantCulture) ?? name;

	/// <summary><see cref="Get"/>, with its placeholders filled in the current culture.</summary>
	public static string Format(string name, params object[] args) => string.Format(CultureInfo.CurrentCulture, Get(name), args);
}
