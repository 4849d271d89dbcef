namespace DalsaLin.Windows;

/// When the shell hands keyboard focus to the web view's page: only when the web view is ready and the
/// page holds no focus of its own.
public static class PageFocus
{
    /// Whether to hand the page focus now.
    public static bool ShouldFocusPage(bool webReady, bool focusWithinPage) =>
        webReady && !focusWithinPage;
}
