using System.Text.Json;

namespace DalsaLin.Windows;

/// The window's half of the shell: shell.js shims `belsarel.*` onto window.chrome.webview, and this names
/// what may cross that line. Message types outside the handled set are not answered, so the page can name
/// commands this build doesn't implement.
public static class ShellPage
{
    /// Where the Settings window's navigation is confined: the UI under /settings.
    public const string SettingsPath = "/settings";
    /// The #sections the page may be asked to open on; anything else is ignored,
    /// so a window asks to open a section and never to run script.
    public static readonly string[] Sections = { "general", "models", "data", "remote", "privacy", "about" };

    /// The answer a fresh page receives before ui-ready: the window, the version, whether the direct
    /// (no-login) lane is on.
    public static string InfoScript(string version, bool direct) =>
        "window.__belsarelShellInfo=" + JsonSerializer.Serialize(new Dictionary<string, object>
        {
            ["settingsWindow"] = true, ["version"] = version, ["direct"] = direct,
        }) + ";";

    /// Where a section opens: the Settings UI on this release's origin, at the requested section.
    public static string SettingsUrl(string origin, string section) =>
        origin + SettingsPath + (Section(section) is { } s ? "#" + s : "");

    /// The #sections the page may be asked to open on: section filters and narrows the allowlist.
    public static string? Section(string? section) => Array.IndexOf(Sections, section) >= 0 ? section : null;

    // The message types this build answers. Recording/capture/CLI/OCR commands belong to populations
    // that have none here; update_state is an outbound push the page reacts to, not a command.
    public static readonly string[] Handled =
    {
        "retry", "open_logs", "pick_folder", "open_folder", "open_external", "open_settings_window",
        "close_window", "settings_changed", "get_direct", "set_direct", "check_updates", "install_update",
        "write_review",
    };

    /// <summary>
    /// Matching is exact and case-sensitive, so "Retry" or "retry " is not handled, and a null type
    /// never is. Under the class rule, a type outside Handled gets no answer rather than an error,
    /// which is what lets the page send commands this build doesn't implement.
    /// </summary>
    public static bool Handles(string? type) => type is not null && Array.IndexOf(Handled, type) >= 0;
}
