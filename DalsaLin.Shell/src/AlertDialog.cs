using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DalsaLin.Shell;

/// <summary>A short message with a row of buttons, in the look of the shell's other windows.</summary>
internal sealed class AlertDialog : Window
{
	readonly TaskCompletionSource<int> _answer = new();

	/// <param name="buttons">Their labels, left to right.</param>
	/// <param name="cancel">The answer when the dialog is closed without a button, and the one Esc presses.</param>
	/// <param name="default">The button Enter presses, drawn in the accent.</param>
	public AlertDialog(string title, string text, string[] buttons, int cancel, int @default)
	{
		// A Window subclass does not pick up the implicit Window style on its own.
		SetResourceReference(StyleProperty, typeof(Window));
		Title = title;
		Width = 440;
		SizeToContent = SizeToContent.Height;
		ResizeMode = ResizeMode.NoResize;

		var body = new StackPanel { Margin = new Thickness(24, 20, 24, 24) };
		body.Children.Add(ReviewWindow.Heading(title));
		body.Children.Add(new TextBlock { Text = text, FontSize = 14, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(52, 4, 0, 0) });
		var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
		for (var index = 0; index < buttons.Length; index++)
		{
			// Each handler needs its own copy of the index.
			var answer = index;
			var button = new Button
			{
				Content = buttons[index], MinWidth = 96, Margin = new Thickness(index == 0 ? 0 : 8, 0, 0, 0),
				IsDefault = index == @default, IsCancel = index == cancel,
			};
			if (index == @default && Application.Current?.TryFindResource("AccentButtonStyle") is Style accent)
				button.Style = accent;
			button.Click += (_, _) =>
			{
				_answer.TrySetResult(answer);
				WindowClosing.CloseSafely(this);
			};
			row.Children.Add(button);
		}
		// The button bar, a faint gray over the background, as in the review window.
		var bar = new Border { Child = row, Padding = new Thickness(24, 16, 24, 16), Background = new SolidColorBrush(Color.FromArgb(0x12, 0x80, 0x80, 0x80)) };
		var content = new DockPanel();
		DockPanel.SetDock(bar, Dock.Bottom);
		content.Children.Add(bar);
		content.Children.Add(body);
		Content = content;
		// The title bar, Alt+F4 or the owner closing: the answer is cancel. A button's answer is
		// already set by then and stays.
		Closed += (_, _) => _answer.TrySetResult(cancel);
	}

	/// <summary>Shows the dialog over <paramref name="owner"/>, or over the main window where that can own it.</summary>
	/// <returns>The index of the button pressed, or cancel.</returns>
	public Task<int> Present(Window? owner = null)
	{
		Owner = WindowClosing.Owner(owner ?? Application.Current?.MainWindow);
		WindowStartupLocation = Owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner;
		// Without an owner to find it by, it needs a taskbar button of its own.
		ShowInTaskbar = Owner is null;
		WindowHelpers.Present(this);
		return _answer.Task;
	}

	/// <summary>Brings the standing dialog forward instead of opening a second one.</summary>
	public void BringToFront()
	{
		if (!WindowClosing.IsClosingOrClosed(this)) WindowHelpers.Present(this);
	}
}
