/*
 * Checks the window-shell helpers, which are pure calculations apart from the placement file, the
 * folder check and the single-instance channel. A window placement is saved as JSON and fitted
 * back onto the monitors, and child windows centre on their owner within the work area. The title
 * bar helpers work out where the caption buttons cover the page and how far a maximised window
 * overhangs its monitor. ShellPage opens only known settings sections and answers only known
 * message types. SingleInstance lets a second launch pass its arguments to the first and reports
 * whether anyone received them.
 */
using System.Text.Json;
using DalsaLin.Windows;

namespace DalsaLin.Tests;

public class WindowsTests
{
	/// <summary>
	/// One monitor work area of 1920 by 1040 at the origin, used by the fit cases.
	/// </summary>
	static readonly (double, double, double, double)[] Monitor = [(0, 0, 1920, 1040)];

	[Fact]
	public void A_placement_survives_a_relaunch_and_a_bad_file_is_none()
	{
		using var folder = new TempFolder();
		var path = folder.File("state/window.json");
		var placement = new WindowPlacement(100.5, 80, 1300, 760, true);

		placement.Save(path);

		Assert.Equal(placement, WindowPlacement.Load(path));
		File.WriteAllText(path, "{\"Left\":");
		// Truncated JSON and a missing file both load as null rather than throwing.
		Assert.Null(WindowPlacement.Load(path));
		Assert.Null(WindowPlacement.Load(folder.File("missing.json")));
	}

	/// <summary>
	/// Sizes below 720 by 480 grow to that size, and sizes above the monitor shrink to it. A window
	/// with too little of itself on screen, such as a left edge at 1850 or a top at 1020, keeps its
	/// size and is centred: (1920 − 1280) / 2 = 320 and (1040 − 720) / 2 = 160.
	/// </summary>
	[Theory]
	[InlineData(100, 50, 1300, 760, 100, 50, 1300, 760)]
	[InlineData(100, 50, 500, 300, 100, 50, 720, 480)]
	[InlineData(100, 50, 2500, 1400, 100, 50, 1920, 1040)]
	[InlineData(1850, 50, 1280, 720, 320, 160, 1280, 720)]
	[InlineData(-4000, 200, 1280, 720, 320, 160, 1280, 720)]
	[InlineData(100, 1020, 1280, 720, 320, 160, 1280, 720)]
	public void Fit_keeps_a_visible_window_caps_its_size_and_recentres_a_lost_one(double l, double t, double w, double h, double fl, double ft, double fw, double fh)
	{
		var fitted = new WindowPlacement(l, t, w, h, true).Fit(Monitor);
		Assert.Equal(new WindowPlacement(fl, ft, fw, fh, true), fitted);
	}

	[Fact]
	public void Fit_without_monitors_restores_as_saved()
	{
		var placement = new WindowPlacement(-4000, 0, 10, 10, false);
		// With no monitors the same instance comes back untouched, even when it lies far off
		// screen.
		Assert.Same(placement, placement.Fit([]));
	}

	/// <summary>
	/// Example: an owner at 100,100 sized 1000 by 800 centres a 400 by 300 child at 100 + 300 = 400
	/// and 100 + 250 = 350. A child that would overflow is pushed back inside: 1320 = 1920 − 600
	/// and 640 = 1040 − 400. One left of the area is moved to 0, and one larger than the area is
	/// shrunk to it.
	/// </summary>
	[Theory]
	[InlineData(100, 100, 1000, 800, 400, 300, 400, 350, 400, 300)]
	[InlineData(1700, 900, 400, 300, 600, 400, 1320, 640, 600, 400)]
	[InlineData(-500, -300, 400, 300, 600, 400, 0, 0, 600, 400)]
	[InlineData(0, 0, 1920, 1040, 2400, 1200, 0, 0, 1920, 1040)]
	public void A_child_centres_on_its_owner_within_the_work_area(double ol, double ot, double ow, double oh, double w, double h, double l, double t, double rw, double rh)
		=> Assert.Equal((l, t, rw, rh), ChildPlacement.CenterOn((ol, ot, ow, oh), w, h, (0, 0, 1920, 1040)));

	[Theory]
	[InlineData(false, false, false)]
	[InlineData(true, false, true)]
	[InlineData(false, true, true)]
	public void A_context_menu_opens_only_over_input_or_a_selection(bool editable, bool selection, bool shown)
		=> Assert.Equal(shown, ContextMenuPolicy.ShowMenu(editable, selection));

	/// <summary>
	/// Matching ignores case and keeps only editing and spell-check items.
	/// </summary>
	[Theory]
	[InlineData("copy", true)]
	[InlineData("PASTE", true)]
	[InlineData("selectAll", true)]
	[InlineData("spellCheckSuggestion", true)]
	[InlineData("back", false)]
	[InlineData("inspectElement", false)]
	[InlineData("saveImageAs", false)]
	public void Only_editing_and_spelling_items_are_kept(string name, bool kept)
		=> Assert.Equal(kept, ContextMenuPolicy.Keep(name));

	[Fact]
	public void A_real_folder_opens_in_its_normalised_form()
	{
		using var folder = new TempFolder();
		Directory.CreateDirectory(folder.File("inner"));
		// The ".." is resolved, so the returned path equals the temporary folder itself.
		Assert.Equal(folder.Path, FolderToOpen.Check(Path.Combine(folder.Path, "inner", "..")));
	}

	/// <summary>
	/// Relative paths, UNC paths in either slash style, a file, a path that does not exist, an
	/// empty string and null are all refused.
	/// </summary>
	[Theory]
	[InlineData("relative")]
	[InlineData("relative/../x")]
	[InlineData(@"\\server\share")]
	[InlineData("//server/share")]
	[InlineData("file")]
	[InlineData("missing")]
	[InlineData("")]
	[InlineData(null)]
	public void Anything_but_an_existing_local_folder_is_refused(string? path)
	{
		using var folder = new TempFolder();
		File.WriteAllText(folder.File("file"), "");
		// These two names are made absolute inside the temporary folder, so only the kind of entry
		// differs from the real-folder case.
		if (path is "file" or "missing") path = folder.File(path);
		Assert.Null(FolderToOpen.Check(path));
	}

	[Theory]
	[InlineData(true, false, true)]
	[InlineData(true, true, false)]
	[InlineData(false, false, false)]
	public void The_page_gets_focus_only_when_ready_and_not_already_focused(bool ready, bool within, bool focus)
		=> Assert.Equal(focus, PageFocus.ShouldFocusPage(ready, within));

	/// <summary>
	/// Section names match exactly, so a capitalised name or any other text opens the settings page
	/// without a fragment.
	/// </summary>
	[Theory]
	[InlineData("privacy", "https://app.test/settings#privacy")]
	[InlineData("Privacy", "https://app.test/settings")]
	[InlineData("x');alert(1)//", "https://app.test/settings")]
	[InlineData(null, "https://app.test/settings")]
	public void Settings_open_only_on_known_sections(string? section, string url)
	{
		Assert.Equal(url, ShellPage.SettingsUrl("https://app.test", section!));
		Assert.Equal(url.Contains('#') ? section : null, ShellPage.Section(section));
	}

	[Fact]
	public void The_info_script_sets_the_shell_info_as_JSON()
	{
		// The quote characters in the version must survive as JSON string content.
		var script = ShellPage.InfoScript("1.2.3\"';", true);
		Assert.StartsWith("window.__belsarelShellInfo=", script);
		Assert.EndsWith(";", script);
		// Strips the assignment prefix and the trailing semicolon, then parses what is left as
		// JSON.
		var info = JsonDocument.Parse(script["window.__belsarelShellInfo=".Length..^1]).RootElement;
		Assert.True(info.GetProperty("settingsWindow").GetBoolean());
		Assert.Equal("1.2.3\"';", info.GetProperty("version").GetString());
		Assert.True(info.GetProperty("direct").GetBoolean());
	}

	/// <summary>
	/// Matching is exact, so case and trailing spaces matter.
	/// </summary>
	[Theory]
	[InlineData("get_direct", true)]
	[InlineData("retry", true)]
	[InlineData("Retry", false)]
	[InlineData("retry ", false)]
	[InlineData("update_state", false)]
	[InlineData(null, false)]
	public void Only_the_handled_message_types_are_answered(string? type, bool handled)
		=> Assert.Equal(handled, ShellPage.Handles(type));

	[Fact]
	public async Task A_second_instance_hands_its_arguments_to_the_first()
	{
		// A fresh identifier per run keeps this test from meeting instances left by other runs or
		// other tests.
		var id = "DalsaLin.Tests." + Guid.NewGuid().ToString("N");
		using var first = new SingleInstance(id);
		using var second = new SingleInstance(id);
		var received = new TaskCompletionSource<string[]>();
		first.Listen(args => received.TrySetResult(args));

		Assert.True(first.IsFirst);
		Assert.False(second.IsFirst);
		Assert.True(second.Signal(["--origin", "https://app.test"]));
		// The arguments reach the listener asynchronously, and the bounded wait makes a lost
		// message fail the test instead of hanging it.
		Assert.Equal(["--origin", "https://app.test"], await received.Task.WaitAsync(TimeSpan.FromSeconds(10)));
	}

	[Fact]
	public void Signal_without_a_listener_answers_false()
	{
		using var alone = new SingleInstance("DalsaLin.Tests." + Guid.NewGuid().ToString("N"));
		// With no first instance listening, the signal reports that nobody received it.
		Assert.False(alone.Signal([]));
	}

	[Fact]
	public void The_caption_hole_is_the_buttons_overlap_in_the_pages_own_pixels()
	{
		// The web view starts at x = 100, so the overlap from 1700 to 1920 becomes 1600 to 1820 in
		// page pixels. The caption width is that 220 px over a scale of 1.5, about 146.67, given
		// as 147. A zero scale or no overlap gives 0, and a page that starts below the buttons has
		// no hole.
		var buttons = new PxRect(1700, 0, 1920, 32);
		var web = new PxRect(100, 0, 1920, 1000);

		Assert.Equal(new PxRect(1600, 0, 1820, 32), TitleBar.Hole(buttons, web));
		Assert.Null(TitleBar.Hole(buttons, new PxRect(100, 40, 1920, 1000)));
		Assert.Equal(147, TitleBar.CaptionWidth(buttons, web, 1.5));
		Assert.Equal(0, TitleBar.CaptionWidth(buttons, web, 0));
		Assert.Equal(0, TitleBar.CaptionWidth(buttons, new PxRect(0, 0, 1000, 1000), 1));
	}

	/// <summary>
	/// The window overhangs the monitor by 12 px on the left and top and 6 px at the bottom, which
	/// at scale 1.5 is 8, 8 and 4 DIP. The right edge is inside, so it gives 0. A window that is
	/// not maximised, or a zero scale, gets no inset.
	/// </summary>
	[Theory]
	[InlineData(true, 1.5, 8, 8, 0, 4)]
	[InlineData(false, 1.5, 0, 0, 0, 0)]
	[InlineData(true, 0, 0, 0, 0, 0)]
	public void A_maximised_windows_inset_is_its_overhang_in_DIP(bool maximized, double scale, double l, double t, double r, double b)
		=> Assert.Equal((l, t, r, b), TitleBar.MaximizedInset(maximized, new PxRect(-12, -12, 1920, 1086), new PxRect(0, 0, 1925, 1080), scale));

	[Fact]
	public void The_page_script_sets_the_shell_state_and_a_clearance_never_below_zero()
	{
		// True gives the fullscreen shell state, and a negative clearance is clamped to 0px.
		Assert.Contains("d.setAttribute('data-shell','windows-fullscreen')", TitleBar.PageScript(true, 147));
		Assert.Contains("'--caption-w','147px'", TitleBar.PageScript(true, 147));
		Assert.Contains("d.setAttribute('data-shell','windows')", TitleBar.PageScript(false, -5));
		Assert.Contains("'--caption-w','0px'", TitleBar.PageScript(false, -5));
	}
}
