/*
 * Adds the extras of the directly downloaded edition: settings, update checks, an hourly-polled
 * installation count, reviews and the Help menu. DirectApp is a static hub. Init builds the
 * settings and the reviewer, and Start runs at most once after that to create the update notifier
 * and the installation counter, which share one HttpClient and one cancellation source that Stop
 * cancels. Settings changes and update-check progress are raised through StateChanged, and State()
 * returns a snapshot of the current values. ReviewWindow is a single-instance WPF form that checks
 * a draft with ReviewRules and sends it through the Reviewer. It then shows either thanks or an
 * error, and an unsent draft is kept when the window closes.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using DalsaLin.Direct;
using DalsaLin.Windows;

namespace DalsaLin.Shell;

// The directly downloaded edition's extras, apart from the Store copy: the update check,
// the anonymous installation count, reviews and the Help menu items.
internal static class DirectApp
{
    public const bool IsRelease = true;

    /// <summary>
    /// Stays null until Start runs. CheckFromSettings, CheckFromMenu and InstallAvailable treat
    /// null as a copy that does not check for updates.
    /// </summary>
    public static UpdateNotifier? Updates { get; private set; }

    // The anonymous counter - null until Start has run: then nothing is sent.
    public static InstallCounter? Installs { get; private set; }

    /// <summary>
    /// Set by Init. While it is null, ReviewWindow.ShowSingle opens nothing.
    /// </summary>
    public static Reviewer? Reviews { get; private set; }

    /// <summary>
    /// Raised when a setting changes and twice around each settings-driven update check: once when
    /// checking begins and once with the result.
    /// </summary>
    public static event Action? StateChanged;

    /// <summary>
    /// Shared by the update checker and the installation counter. A request fails after 20 seconds,
    /// and a response body larger than 1024 * 1024 = 1,048,576 bytes makes HttpClient throw.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20), MaxResponseContentBufferSize = 1024 * 1024 };

    // Started once, when the defaults are known and the app is not quitting.
    public static void Init(string? settingsFile, Func<string>? machine = null)
    {
        Settings = new DirectSettings(settingsFile);
        // This forwarding routes every settings Changed event to StateChanged, so listeners only
        // need the one event.
        Settings.Changed += () => StateChanged?.Invoke();
        // Set before the reviewer is built, so the reviewer, the counter and InstallationIdText
        // all use the same id source.
        Machine = machine ?? InstallationId.MachineId;
        Reviews = new Reviewer(new ReviewSender(ReviewSender.CreateClient()), Settings, InstallCounter.Product, Machine);
    }

    /// <summary>
    /// One source for the app's whole life. Stop cancels it, which ends the notifier's work and the
    /// count loop. It is never replaced, so a Start after Stop would hand out an already-cancelled
    /// token.
    /// </summary>
    readonly static CancellationTokenSource Stopping = new();

    public static void Start(bool installUpdateNow = false)
    {
        // Updates is assigned on the first call, so any later call returns here and nothing is
        // started twice.
        if (Updates is not null)
            return;
        Updates = new UpdateNotifier(new UpdateChecker(Http), () => false) { InstallsAtOnce = installUpdateNow };
        // Uses the Settings and Machine from Init. If Init has not run, the default settings and
        // the real machine id are used instead.
        Installs = new InstallCounter(Http, Settings, machine: Machine);
        Updates.Start(Stopping.Token);
        // Fire-and-forget: the async void loop runs on its own until Stopping is cancelled.
        CountInstallationDaily();
    }

    public static void Stop() => Stopping.Cancel();

    /// <summary>
    /// Turns a null id into an empty string, so State and SuggestFeature never pass null on.
    /// </summary>
    public static string InstallationIdText => InstallCounter.InstallFor(Settings, Machine) ?? "";

    public static DirectSettings Settings { get; private set; } = new(null);
    // Overridable for tests so the id is deterministic; defaults to the real machine id.
    public static Func<string> Machine { get; private set; } = InstallationId.MachineId;

    /// <summary>
    /// t names the kind of snapshot. update_available is true only when a notifier exists and it
    /// holds an available update.
    /// </summary>
    public static object State() => new
    {
        t = "direct_state",
        count_installation = Settings.CountInstallation,
        installation_id = InstallationIdText,
        check_updates = Settings.CheckForUpdates,
        update_status = _updateStatus,
        checking = _checking,
        update_available = Updates?.Available is not null,
        review_sent = Settings.ReviewSent,
    };

    /// <summary>
    /// A null argument leaves that setting as it is, so a caller can change one setting without
    /// touching the other.
    /// </summary>
    public static void Set(bool? countInstallation, bool? checkUpdates)
    {
        if (countInstallation is { } count)
            Settings.CountInstallation = count;
        if (checkUpdates is { } check)
            Settings.CheckForUpdates = check;
    }

    static string _updateStatus = "";

    /// <summary>
    /// async void, so it gets no result and runs no further than its own try block. The _checking
    /// flag drops any call made while a check is still running.
    /// </summary>
    public static async void CheckFromSettings()
    {
        if (_checking)
            return;
        // Read once, so the null test, the check and Show all use the same notifier.
        var updates = Updates;
        if (updates is null)
        {
            _updateStatus =
                "This copy does not check for updates (a development build or a separate data folder).";
            StateChanged?.Invoke();
            return;
        }
        // Set before the first event, so listeners reading State() see checking = true while the
        // await is pending.
        _checking = true;
        StateChanged?.Invoke();
        UpdateCheck check;
        try
        {
            check = await updates.CheckAsync(announce: false);
        }
        catch (Exception)
        { check = new UpdateCheck(UpdateStatus.Failed); }
        _checking = false;
        _updateStatus = StatusText(check);
        StateChanged?.Invoke();
        // The notifier's own window opens only when an update was found. Up-to-date and error
        // results appear only in the status text.
        if (check.Status == UpdateStatus.Available)
            updates.Show();
    }

    static bool _checking;

    public static void InstallAvailable()
    {
        var info = Updates?.Available;
        if (info is null)
            return;
        // With no installer, the download address is opened in the browser. Otherwise SelfUpdate
        // downloads and installs it.
        if (info.Installer is null)
            ThisPC.Open(info.Download);
        else
            SelfUpdate.Shared.Install(info);
    }

    /// <summary>
    /// English text formatted with the invariant culture, whatever the UI language. Available shows
    /// the new version and UpToDate shows the running one. Offline has its own text, and every
    /// other status, including Failed, falls to the server error text.
    /// </summary>
    internal static string StatusText(UpdateCheck check) => check.Status switch
    {
        UpdateStatus.Available => string.Format(System.Globalization.CultureInfo.InvariantCulture, Strings.English("Update_Available"), UpdateNotifier.Format(check.Update!.Version)),
        UpdateStatus.UpToDate => string.Format(System.Globalization.CultureInfo.InvariantCulture, Strings.English("Update_UpToDate"), AppInfo.Version),
        UpdateStatus.Offline => Strings.English("Update_ErrorOffline"),
        _ => Strings.English("Update_ErrorServer"),
    };

    // "Suggest a feature" opens the site's idea page with the language and this device's id filled in.
    public static void SuggestFeature() => ThisPC.Open(WebIdea.Address(WebIdea.App, AppLanguage.Code, InstallationIdText));

    /// <summary>
    /// Waits 60 seconds after Start, then asks the counter once an hour whether a send is due. When
    /// Installs is null, the completed task is awaited instead, so the loop keeps running without
    /// sending anything.
    /// </summary>
    static async void CountInstallationDaily()
    {
        try
        {
            // Cancelling during either delay throws OperationCanceledException, which the outer
            // catch absorbs to end the loop quietly.
            await Task.Delay(TimeSpan.FromSeconds(60), Stopping.Token);
            while (!Stopping.IsCancellationRequested)
            {
                try
                { await (Installs?.SendIfDueAsync(UpdateNotifier.CurrentVersion, ThisPC.WindowsVersion, Stopping.Token) ?? Task.CompletedTask); }
                catch (Exception ex) when (ex is not OperationCanceledException) { }
                await Task.Delay(TimeSpan.FromHours(1), Stopping.Token);
            }
        }
        catch (OperationCanceledException)
        { }
    }

    public static void FillHelpMenu(System.Windows.Controls.MenuItem help, Action showAbout)
    {
        // Filled now and again each time its submenu opens: only the items present before
        // filling are removed afterwards.
        void Fill()
        {
            // Taken before adding. On a refill it holds the previous fill's items, so they are
            // swapped for fresh ones that show the current update and review state. Items that
            // were in help before the first call are removed too.
            var snapshot = help.Items.Cast<object>().ToList();
            // Read per fill, so the web links follow a UI language change made since the last time
            // the menu opened.
            var culture = System.Globalization.CultureInfo.CurrentUICulture;
            help.Items.Add(Ui.MenuItem(Strings.Get("About_WhatsNew"), () => ThisPC.Open(Website.Url(Website.Page.WhatsNew, culture))));
            help.Items.Add(Ui.MenuItem(Strings.Get("Help_ContactSupport"), () => ThisPC.Open(Website.SupportMailUrl(AppInfo.Name))));
            help.Items.Add(new System.Windows.Controls.Separator());
            // Only shown while the notifier holds an available update, which is why the menu is
            // rebuilt on each opening.
            if (Updates?.Available is not null)
                help.Items.Add(Ui.MenuItem(Strings.Get("Tray_UpdateAvailable"), () => Updates?.Show()));
            help.Items.Add(Ui.MenuItem(Strings.Get("Tray_CheckForUpdates"), CheckFromMenu));
            var reviewSent = Settings.ReviewSent;
            // Once a review is sent, the item is relabelled and disabled instead of being hidden.
            help.Items.Add(Ui.MenuItem(reviewSent ? Strings.Get("Review_Sent") : Strings.Get("Review_Write"), ReviewWindow.ShowSingle, enabled: !reviewSent));
            help.Items.Add(Ui.MenuItem(Strings.Get("Idea_Suggest"), SuggestFeature));
            help.Items.Add(Ui.MenuItem(Strings.Get("Settings_BuyCoffee"), () => ThisPC.Open(Website.CoffeeUrl(culture))));
            help.Items.Add(new System.Windows.Controls.Separator());
            help.Items.Add(Ui.MenuItem(Strings.Format("About_Title", AppInfo.ChromeName), showAbout));
            foreach (var added in snapshot)
                help.Items.Remove(added);
        }
        Fill();
        help.SubmenuOpened += (_, e) =>
        {
            // SubmenuOpened bubbles up from nested submenus. Only the opening of help itself
            // triggers a refill.
            if (!ReferenceEquals(e.OriginalSource, help))
                return;
            Fill();
        };
    }

    // Help > Check for updates: the notifier checks and reports; without one, a note says
    // that this copy does not check.
    static void CheckFromMenu()
    {
        // Without a notifier, the dialog has one button, and its two zero arguments index that
        // only button.
        if (Updates is { } updates)
            updates.CheckFromMenu();
        else
            new AlertDialog(Strings.Get("Update_CheckFailedTitle"),
                "This copy does not check for updates (a development build or a separate data folder).",
                [Strings.Get("Update_OK")], 0, 0)
                .Present();
    }
}

// "Write a review" - the small window under Help > Write a review. One window for the whole
// app (opening it again shows the same one). What was written and not sent is kept when it closes.
public sealed class ReviewWindow : System.Windows.Window
{
    /// <summary>
    /// The open review window, if any. It is set by the factory in ShowSingle and cleared in
    /// Closed.
    /// </summary>
    static ReviewWindow? s_shared;

    public static void ShowSingle()
    {
        // With no window open and a review already sent, nothing opens. A window that is still
        // open, for example one showing thanks, is brought forward instead.
        if (s_shared is null && DirectApp.Settings.ReviewSent)
            return;
        var reviewer = DirectApp.Reviews;
        if (reviewer is null)
            return;  // no reviewer in this copy
        // The getter and factory keep s_shared as the single instance. The window is built only
        // when no shared one exists.
        WindowClosing.ShowSingle(() => s_shared, () => s_shared = new ReviewWindow(reviewer,
            UpdateNotifier.CurrentVersion, ThisPC.WindowsVersion), WindowHelpers.Present);
    }

    readonly Reviewer _reviewer;
    readonly Version _app;
    readonly Version _windows;
    readonly StarRating _rating;
    readonly System.Windows.Controls.TextBox _name;
    readonly System.Windows.Controls.TextBox _text;
    readonly System.Windows.Controls.TextBlock _count;
    readonly System.Windows.Controls.TextBlock _status;
    readonly Spinner _spinner;
    readonly System.Windows.Controls.Button _send;
    readonly System.Windows.Controls.Button _cancel;
    bool _sending;
    bool _done;

    // Internal so that a test can build one, fill it in and read how it looks.
    internal ReviewWindow(Reviewer reviewer, Version app, Version windows)
    {
        _rating = new StarRating();
        // 14 pt like every other text box of the window.
        _name = new System.Windows.Controls.TextBox
        {
            FontSize = 14,
            Padding = new System.Windows.Thickness(10, 6, 10, 6),
        };
        _text = new System.Windows.Controls.TextBox
        {
            FontSize = 14,
            Padding = new System.Windows.Thickness(10, 8, 10, 8),
            Height = 144,
            AcceptsReturn = true, TextWrapping = System.Windows.TextWrapping.Wrap,
            VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
            VerticalContentAlignment = System.Windows.VerticalAlignment.Top,                  // empty box does not center the cursor in the height
        };
        _count = Ui.Secondary("", 6);
        _status = new System.Windows.Controls.TextBlock
        {
            FontSize = 14, TextWrapping = System.Windows.TextWrapping.Wrap,
            Margin = new System.Windows.Thickness(0, 12, 0, 0),
            Visibility = System.Windows.Visibility.Collapsed,
        };
        _spinner = new Spinner(16)
        {
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new System.Windows.Thickness(0, 0, 12, 0),
            Visibility = System.Windows.Visibility.Collapsed,
        };
        _send = new System.Windows.Controls.Button { Content = Strings.Get("Review_Send"), MinWidth = 96, IsDefault = true };
        _cancel = new System.Windows.Controls.Button { Content = Strings.Get("Common_Cancel"), MinWidth = 96, Margin = new System.Windows.Thickness(8, 0, 0, 0), IsCancel = true };
        SetResourceReference(StyleProperty, typeof(System.Windows.Window));
        Title = Strings.Get("Review_WindowTitle");
        Width = 520;
        SizeToContent = System.Windows.SizeToContent.Height;
        ResizeMode = System.Windows.ResizeMode.NoResize;
        WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
        _reviewer = reviewer;
        _app = app;
        _windows = windows;
        // What was left unsent comes back filled in; a rating outside 1 to 5 starts at none.
        _rating.Value = reviewer.Draft is { Rating: >= 1 and <= 5 } draft ? draft.Rating : 0;
        _name.Text = reviewer.Draft?.Name ?? "";
        _text.Text = reviewer.Draft?.Text ?? "";
        // Keeps the counter live. Assigning _text.Text in Fill also fires this handler.
        _text.TextChanged += (_, _) => Count();
        System.Windows.Controls.SpellCheck.SetIsEnabled(_text, true);
        // The accent look for the main action, when the app provides that style
        if (System.Windows.Application.Current?.TryFindResource("AccentButtonStyle") is System.Windows.Style accent)
            _send.Style = accent;
        _send.Click += async (_, _) => await SendAsync();
        _cancel.Click += (_, _) => WindowClosing.CloseSafely(this);
        // Live region - Narrator announces the status texts as they change
        System.Windows.Automation.AutomationProperties.SetLiveSetting(_status, System.Windows.Automation.AutomationLiveSetting.Assertive);
        // Sets the counter for a restored draft before the window first shows.
        Count();

        var body = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(24, 20, 24, 20) };
        body.Children.Add(Heading(Strings.Get("Review_Heading")));
        // Uses 18 points above the first caption instead of the default 14, since it directly
        // follows the heading.
        body.Children.Add(Caption(Strings.Get("Review_Rating"), _rating, 18));
        body.Children.Add(_rating);
        body.Children.Add(Caption(Strings.Get("Review_Name"), _name));
        body.Children.Add(_name);
        body.Children.Add(Caption(Strings.Get("Review_Text"), _text));
        body.Children.Add(_text);
        // The character count on the right, the limits on the left
        var countDock = new System.Windows.Controls.DockPanel();
        System.Windows.Controls.DockPanel.SetDock(_count, System.Windows.Controls.Dock.Right);
        countDock.Children.Add(_count);
        countDock.Children.Add(Ui.Secondary(string.Format(System.Globalization.CultureInfo.CurrentCulture,
            Strings.Get("Review_TextLimits"), DalsaLin.Direct.ReviewRules.TextMin, DalsaLin.Direct.ReviewRules.TextMax), 6));
        body.Children.Add(countDock);
        var note = Ui.Secondary(Strings.Get("Review_Note"), 14);
        note.TextWrapping = System.Windows.TextWrapping.Wrap;
        body.Children.Add(note);
        body.Children.Add(_status);

        Compose(body, _spinner, _send, _cancel);
        // Focus goes to the first part left to do: the stars when there is no rating, else the
        // name when it is empty, else the text.
        Loaded += (_, _) =>
        {
            (_rating.Value != 0 ? (System.Windows.UIElement)(_name.Text.Length == 0 ? _name : _text) : _rating).Focus();
        };
        Closed += (_, _) =>
        {
            // Cleared only if this window is still the shared one, so closing never drops a newer
            // instance.
            if (ReferenceEquals(s_shared, this))
                s_shared = null;
            KeepDraft();
        };
    }

    DalsaLin.Direct.ReviewDraft Current() => new(_rating.Value, _name.Text, _text.Text);

    /// <summary>
    /// Does nothing while a send is running or after thanks, so a second Enter or click cannot send
    /// twice. The draft is checked locally first and goes to the server only if ReviewRules finds
    /// no problem.
    /// </summary>
    internal async System.Threading.Tasks.Task SendAsync()
    {
        if (_sending || _done)
            return;
        var draft = Current();
        if (DalsaLin.Direct.ReviewRules.Problem(draft) is { } problem)
        {
            Problem(problem, "");
            return;
        }
        Busy(true);
        Status(Strings.Get("Review_Sending"), false);
        DalsaLin.Direct.ReviewOutcome outcome;
        // Any exception counts as TryLater. The finally block re-enables the form before the
        // outcome is shown, on success and on failure alike.
        try { outcome = await _reviewer.SendAsync(draft, _app, _windows, AppLanguage.Code); }
        catch (Exception) { outcome = new DalsaLin.Direct.ReviewOutcome.TryLater(); }
        finally { Busy(false); }
        switch (outcome)
        {
            case DalsaLin.Direct.ReviewOutcome.Sent: Thank(Strings.Get("Review_ThanksText")); break;
            case DalsaLin.Direct.ReviewOutcome.AlreadySent: Thank(Strings.Get("Review_AlreadyText")); break;
            // A field rejected by the server is reported and focused in the same way as a local
            // problem.
            case DalsaLin.Direct.ReviewOutcome.Invalid invalid: Problem(invalid.Part, invalid.Field); break;
            case DalsaLin.Direct.ReviewOutcome.TryLater: Status(Strings.Get("Review_ErrorTryLater"), true); break;
            // Reached only for an outcome type not listed above, which falls back to the generic
            // server error text.
            default: Status(Strings.Get("Update_ErrorServer"), true); break;
        }
    }

    /// <summary>
    /// Empty while the status line is collapsed, so a caller never reads stale hidden text.
    /// </summary>
    internal string StatusText => _status.Visibility == System.Windows.Visibility.Visible ? _status.Text : "";
    internal string CountText => _count.Text;
    internal bool Thanked => _done;

    void Problem(DalsaLin.Direct.ReviewField part, string field)
    {
        // Maps the field to a message and the control to focus. Name and text messages include
        // their minimum and maximum. An unknown field shows its raw name and moves focus nowhere.
        var (text, focus) = part switch
        {
            DalsaLin.Direct.ReviewField.Rating => (Strings.Get("Review_ErrorRating"), (System.Windows.UIElement)_rating),
            DalsaLin.Direct.ReviewField.Name => (string.Format(System.Globalization.CultureInfo.CurrentCulture,
                Strings.Get("Review_ErrorName"), DalsaLin.Direct.ReviewRules.NameMin, DalsaLin.Direct.ReviewRules.NameMax), (System.Windows.UIElement)_name),
            DalsaLin.Direct.ReviewField.Text => (string.Format(System.Globalization.CultureInfo.CurrentCulture,
                Strings.Get("Review_ErrorText"), DalsaLin.Direct.ReviewRules.TextMin, DalsaLin.Direct.ReviewRules.TextMax), (System.Windows.UIElement)_text),
            _ => (string.Format(System.Globalization.CultureInfo.CurrentCulture, Strings.Get("Review_ErrorField"), field), null),
        };
        Status(text, true);
        focus?.Focus();
    }

    // Anything but a sent review: what was written stays for next time.
    void KeepDraft()
    {
        if (!_done)
            _reviewer.Keep(Current());
    }

    /// <summary>
    /// Sets the controls directly, without validation. The text assignment fires TextChanged, so
    /// the counter updates as well.
    /// </summary>
    internal void Fill(DalsaLin.Direct.ReviewDraft draft)
    {
        _rating.Value = draft.Rating;
        _name.Text = draft.Name;
        _text.Text = draft.Text;
    }

    void Status(string text, bool error)
    {
        _status.Text = text;
        // A resource reference rather than a fixed brush, so the colour follows theme changes
        // while the window is open.
        _status.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty,
            error ? "SystemFillColorCriticalBrush" : "TextFillColorSecondaryBrush");
        _status.Visibility = System.Windows.Visibility.Visible;
    }

    void Busy(bool busy)
    {
        _sending = busy;
        // Cancel stays enabled, so the window can still be closed during a send. The draft is then
        // kept on close, because _done is still false.
        _rating.IsEnabled = _name.IsEnabled = _text.IsEnabled = _send.IsEnabled = !busy;  // nothing left open while sending
        _spinner.Visibility = busy ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
    }

    // The character count of the cleaned text - red once over the limit.
    void Count()
    {
        // Counts the text after ReviewRules cleans it, not the raw box contents. For example, if
        // the cleaned text measures one more than TextMax, the counter turns red.
        var count = DalsaLin.Direct.ReviewRules.Length(DalsaLin.Direct.ReviewRules.CleanText(_text.Text));
        _count.Text = string.Create(System.Globalization.CultureInfo.CurrentCulture, $"{count}/{DalsaLin.Direct.ReviewRules.TextMax}");
        _count.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty,
            count > DalsaLin.Direct.ReviewRules.TextMax ? "SystemFillColorCriticalBrush" : "TextFillColorSecondaryBrush");
    }

    // The window stays open: the thanks and a single Close button replace the form and its buttons.
    void Thank(string text)
    {
        // Set first: KeepDraft then skips saving on close, and SendAsync ignores any further
        // calls.
        _done = true;
        var body = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(24, 20, 24, 24) };
        body.Children.Add(Heading(Strings.Get("Review_ThanksTitle")));
        body.Children.Add(new System.Windows.Controls.TextBlock { Text = text, FontSize = 14, TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new System.Windows.Thickness(52, 4, 0, 0) });
        var close = new System.Windows.Controls.Button { Content = Strings.Get("Common_Close"), MinWidth = 96, IsDefault = true, IsCancel = true };
        if (System.Windows.Application.Current?.TryFindResource("AccentButtonStyle") is System.Windows.Style accent)
            close.Style = accent;
        close.Click += (_, _) => WindowClosing.CloseSafely(this);
        // Replaces the window's whole Content, so the form, the spinner and its buttons are
        // discarded.
        Compose(body, close);
        // Moves focus to the new button, so Enter or Escape closes the window straight away.
        close.Focus();
    }

    /// <summary>
    /// Rebuilds the window's Content from a body and a row of right-aligned buttons. It is used for
    /// the form and again for the thanks.
    /// </summary>
    void Compose(System.Windows.UIElement body, params System.Windows.UIElement[] buttons)
    {
        var row = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        foreach (var button in buttons)
            row.Children.Add(button);
        var bar = new System.Windows.Controls.Border
        { // Button bar, a faint gray over the background
            Child = row,
            Padding = new System.Windows.Thickness(24, 16, 24, 16),
            Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0x12, 0x80, 0x80, 0x80)),
        };
        var content = new System.Windows.Controls.DockPanel { LastChildFill = true };
        // The bar is added before the body because LastChildFill hands the remaining space to the
        // last child, which must be the body.
        System.Windows.Controls.DockPanel.SetDock(bar, System.Windows.Controls.Dock.Bottom);
        content.Children.Add(bar);
        content.Children.Add(body);
        Content = content;
    }

    internal static System.Windows.Controls.Grid Heading(string text)
    {
        var grid = new System.Windows.Controls.Grid();
        // An auto-width column for the 40-pixel logo and a star column that lets a long title wrap
        // beside it.
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition());
        var logo = AppIcons.LogoImage(40);
        logo.Margin = new System.Windows.Thickness(0, 0, 12, 0);
        grid.Children.Add(logo);
        var title = new System.Windows.Controls.TextBlock
        {
            Text = text,
            FontSize = 20,
            FontWeight = System.Windows.FontWeights.SemiBold,
            TextWrapping = System.Windows.TextWrapping.Wrap,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        };
        System.Windows.Controls.Grid.SetColumn(title, 1);
        grid.Children.Add(title);
        return grid;
    }

    // The label above a field, which also gives the field its accessible name
    static System.Windows.Controls.TextBlock Caption(string text, System.Windows.FrameworkElement input, double top = 14)
    {
        var label = new System.Windows.Controls.TextBlock { Text = text, FontSize = 14, Margin = new System.Windows.Thickness(0, top, 0, 6) };
        // Both LabeledBy and Name are set, so assistive tools get a name even when they do not
        // follow the label link.
        System.Windows.Automation.AutomationProperties.SetLabeledBy(input, label);
        System.Windows.Automation.AutomationProperties.SetName(input, text);
        return label;
    }
}
