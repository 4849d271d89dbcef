using System.Reflection;
using System.Windows;

namespace DalsaLin.Shell;

/// <summary>Restores menus opening beneath their top-level item and aligning with its left edge.</summary>
internal static class MenuPlacement
{
	/// <summary>The framework's private cache of the menu drop alignment; <see langword="null"/> on a framework without it, which keeps the user's preference.</summary>
	static readonly FieldInfo? Field = typeof(SystemParameters)
		.GetField("_menuDropAlignment", BindingFlags.Static | BindingFlags.NonPublic);

	/// <summary>Whether this framework still has the private field the override is made through.</summary>
	public static bool Supported => Field != null;

	/// <summary>Applies the standard alignment now and whenever the system parameters change.</summary>
	public static void UseStandardAlignment()
	{
		// Applied on every call, while the event is hooked only once.
		Apply();
		if (_hooked) return;
		_hooked = true;
		// A change in system parameters may bring the user's setting back, so it is applied again
		// on every change.
		SystemParameters.StaticPropertyChanged += (_, _) => Apply();
	}

	static void Apply()
	{
		// Writes only when the value is true, so the standard setting is left alone.
		if (Field != null && SystemParameters.MenuDropAlignment) Field.SetValue(null, false);
	}

	static bool _hooked;
}
