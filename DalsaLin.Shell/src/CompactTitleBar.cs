using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shell;

namespace DalsaLin.Shell;

/// <summary>The window's one row: its icon, menu and caption buttons beside each other.</summary>
/// <remarks>
/// The caption buttons are Windows' own, drawn through <see cref="WindowChrome"/>; the width they take is read from the
/// window manager.
/// </remarks>
public sealed class CompactTitleBar : Grid
{
	/// <summary>
	/// The whole row's height. The chrome's caption height leaves out the top resize border.
	/// </summary>
	public const double BarHeight = 40;

	/// <summary>The window's icon, left of the menu.</summary>
	readonly Image _icon = AppIcons.WindowIconImage(16);
	/// <summary>
	/// Used until Windows reports the caption buttons' bounds.
	/// </summary>
	const double DefaultCaptionWidth = 138;
	const int DWMWA_CAPTION_BUTTON_BOUNDS = 5;
	const uint MONITOR_DEFAULTTONEAREST = 2;
	readonly ColumnDefinition _captionColumn = new() { Width = new GridLength(DefaultCaptionWidth) };
	readonly Window _window;
	readonly WindowChrome _chrome;
	Thickness _inset;

	[DllImport("dwmapi.dll")]
	static extern int DwmGetWindowAttribute(IntPtr hwnd, int attribute, out RECT value, int size);
	[DllImport("user32.dll")]
	static extern bool GetWindowRect(IntPtr hwnd, out RECT rect);
	[DllImport("user32.dll")]
	static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint flags);
	[DllImport("user32.dll")]
	static extern bool GetMonitorInfo(IntPtr monitor, ref MONITORINFO info);

	public CompactTitleBar(Window window, Menu menu, FrameworkElement content)
	{
		_window = window;
		Content = content;

		Height = BarHeight;
		// A background makes the whole row hit-testable.
		Background = Brushes.Transparent;

		// Columns: icon, menu, a stretching gap, then the caption buttons.
		foreach (var width in new[] { GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star), })
			ColumnDefinitions.Add(new() { Width = width });
		ColumnDefinitions.Add(_captionColumn);

		_icon.Margin = new(12, 0, 8, 0);
		_icon.VerticalAlignment = VerticalAlignment.Center;
		Children.Add(_icon);

		menu.Background = Brushes.Transparent;
		menu.Padding = new(0);
		menu.VerticalAlignment = VerticalAlignment.Center;
		// Each top-level item's padding is evened out once its template is in place.
		foreach (var item in menu.Items.OfType<MenuItem>()) item.Loaded += (_, _) => FitMenuItem(item);
		// Without this, the chrome's caption area would take the clicks meant for the menu.
		WindowChrome.SetIsHitTestVisibleInChrome(menu, true);
		SetColumn(menu, 1);
		Children.Add(menu);

		var resizeBorder = SystemParameters.WindowResizeBorderThickness;
		_chrome = new()
		{
			ResizeBorderThickness = resizeBorder,
			CaptionHeight = BarHeight - resizeBorder.Top,
			GlassFrameThickness = WindowChrome.GlassFrameCompleteThickness,
			UseAeroCaptionButtons = true,
			NonClientFrameEdges = NonClientFrameEdges.None,
			CornerRadius = new(0),
		};
		WindowChrome.SetWindowChrome(window, _chrome);

		var active = new Binding(nameof(Window.IsActive)) { Source = window, Converter = new ActiveOpacity() };
		_icon.SetBinding(OpacityProperty, active);
		menu.SetBinding(OpacityProperty, active);

		// The caption buttons' width and a maximised window's inset are read again whenever they may have changed.
		window.SourceInitialized += (_, _) => FollowWindow();
		window.ContentRendered += (_, _) => FollowWindow();
		window.Activated += (_, _) => FollowWindow();
		window.StateChanged += (_, _) => FollowWindow();
		window.DpiChanged += (_, _) => FollowWindow();
		// Only a maximised window's inset depends on its size. Entering and leaving that state
		// goes through StateChanged.
		window.SizeChanged += (_, _) =>
		{
			if (window.WindowState == WindowState.Maximized) FollowWindow();
		};
	}

	/// <summary>The window's content, given a margin that keeps it on the work area while the window is maximised.</summary>
	public FrameworkElement Content { get; }

	/// <summary>The width the caption buttons take, in DIPs.</summary>
	internal double CaptionWidth => _captionColumn.Width.Value;

	/// <summary>How far the shell has been pulled in from the screen this maximised window is covering, in DIPs.</summary>
	internal Thickness Inset => _inset;

	/// <summary>Takes the window icon again for the current apps theme.</summary>
	internal void UpdateIcon() => _icon.Source = AppIcons.WindowIconImage(16).Source;

	void FollowWindow()
	{
		var handle = new WindowInteropHelper(_window).Handle;
		// There is no window handle before SourceInitialized.
		if (handle == IntPtr.Zero) return;

		var scale = VisualTreeHelper.GetDpi(_window).DpiScaleX;
		GetWindowRect(handle, out var window);
		// The caption buttons' bounds relative to the window; the default width stands when Windows reports none.
		var right = DefaultCaptionWidth;
		// The bounds are in device pixels relative to the window. For a window 1000 px wide with
		// buttons starting at 862 and a scale of 1.5, the width is (1000 - 862) / 1.5 = 92 DIPs.
		if (DwmGetWindowAttribute(handle, DWMWA_CAPTION_BUTTON_BOUNDS, out var buttons, Marshal.SizeOf<RECT>()) == 0 && buttons.Right > buttons.Left)
			right = Math.Max(0, (window.Right - window.Left - buttons.Left) / scale);
		_captionColumn.Width = new GridLength(right);

		var margin = new Thickness();
		if (_window.WindowState == WindowState.Maximized && _window.WindowStyle != WindowStyle.None)
		{
			// Size must be filled in before GetMonitorInfo is called.
			var monitor = new MONITORINFO { Size = Marshal.SizeOf<MONITORINFO>() };
			// A window maximised at -8 over a work area starting at 0 gets an 8 px margin, or 6.4
			// DIPs at a scale of 1.25.
			if (GetMonitorInfo(MonitorFromWindow(handle, MONITOR_DEFAULTTONEAREST), ref monitor))
				margin = new Thickness(
					Math.Max(0, monitor.Work.Left - window.Left) / scale,
					Math.Max(0, monitor.Work.Top - window.Top) / scale,
					Math.Max(0, window.Right - monitor.Work.Right) / scale,
					Math.Max(0, window.Bottom - monitor.Work.Bottom) / scale);
		}
		// A maximised window reaches past the work area, so its content is held inside it.
		_inset = margin;
		Content.Margin = margin;
		// The caption area grows with the top inset.
		_chrome.CaptionHeight = margin.Top + BarHeight - _chrome.ResizeBorderThickness.Top;
	}

	/// <summary>Evens out a top-level item's padding so its label sits 8 DIPs from the item's edge and is centred vertically.</summary>
	internal static void FitMenuItem(MenuItem item)
	{
		// Applies the template first, so its parts can be found and measured.
		item.UpdateLayout();
		if (Descendant<AccessText>(item) is not { } text || Descendant<Border>(item) is not { } column) return;

		// Measured with unlimited room, so DesiredSize gives the text's natural height.
		text.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
		// What the text would take beyond the height it was given.
		var extra = Math.Max(0, text.DesiredSize.Height - text.ActualHeight);
		// Text sitting 12 DIPs in gives an indent of -4 on both sides.
		var indent = 8 - text.TranslatePoint(new Point(0, 0), column).X;
		var padding = item.Padding;
		// The odd pixel goes to the top. With 3 extra, the top loses 2 and the bottom loses 1.
		item.Padding = new(padding.Left + indent, padding.Top - Math.Ceiling(extra / 2), padding.Right + indent, padding.Bottom - Math.Floor(extra / 2));
	}

	/// <summary>
	/// Depth first in child order. Returns null when nothing matches.
	/// </summary>
	static T? Descendant<T>(DependencyObject root) where T : DependencyObject
	{
		for (var i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
		{
			var child = VisualTreeHelper.GetChild(root, i);
			if (child is T found) return found;
			if (Descendant<T>(child) is { } nested) return nested;
		}
		return null;
	}

	/// <summary>Full opacity while the window is active, dimmed while it is not.</summary>
	sealed class ActiveOpacity : IValueConverter
	{
		/// <summary>
		/// ShowActive is read only when IsActive changes, so setting it takes effect from the next
		/// change.
		/// </summary>
		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
			=> value is true || ShowActive ? 1d : 0.6;
		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
			=> throw new NotSupportedException();
	}

	/// <summary>
	/// Whether the bar keeps full opacity even on an inactive window.
	/// </summary>
	internal static bool ShowActive { get; set; }

	/// <summary>
	/// Field order matches the Win32 RECT and MONITORINFO layouts.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	struct RECT { public int Left; public int Top; public int Right; public int Bottom; }

	[StructLayout(LayoutKind.Sequential)]
	struct MONITORINFO { public int Size; public RECT Monitor; public RECT Work; public uint Flags; }
}
