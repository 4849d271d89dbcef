namespace DalsaLin.Windows;

/// The titlebar's native geometry, in pixels of the window: where the caption buttons settled and
/// whether fullscreen removed them, turned into what the page needs to lay out its own titlebar.
public readonly record struct PxRect(int L, int T, int R, int B)
{
    public int Width => R - L;
    public int Height => B - T;
    public bool IsEmpty => R <= L || B <= T;
    /// <summary>
    /// Half-open: (0,0,10,10) contains (9,9) but not (10,10).
    /// </summary>
    public bool Contains(int x, int y) => x >= L && x < R && y >= T && y < B;
}

public static class TitleBar
{
    /// The data-shell value the page's titlebar switches on. Fullscreen is its own state because the
    /// buttons are gone rather than moved.
    public static string ShellAttribute(bool fullScreen) => fullScreen ? "windows-fullscreen" : "windows";

    /// The system buttons' rect in the web view's own client pixels — the overlap shifted by the web
    /// view's offset in the window's client area — or null when they don't overlap.
    public static PxRect? Hole(PxRect buttons, PxRect web)
    {
        int l = Math.Max(buttons.L, web.L), t = Math.Max(buttons.T, web.T), r = Math.Min(buttons.R, web.R), b = Math.Min(buttons.B, web.B);
        // Example: buttons (1700,0,1920,32) over web (100,0,1920,1000) give the hole
        // (1600,0,1820,32).
        return r > l && b > t ? new PxRect(l - web.L, t - web.T, r - web.L, b - web.T) : null;
    }

    /// The page-px width the titlebar needs on the side the buttons take (--caption-w): from the
    /// buttons' rect clipped to the web view's own to the web view's right edge, in the pixels the page
    /// renders at (`scale`); 0 when there is no overlap or no scale.
    public static int CaptionWidth(PxRect buttons, PxRect web, double scale)
    {
        var hole = Hole(buttons, web);
        return hole is { } h && scale > 0
            ? (int)Math.Ceiling((web.Width - h.L) / scale - 0.01)
            : 0;
    }

    /// How far past the bounds a maximized window's outer frame reaches, per edge in DIP, from the frame
    /// rect and the bounds reported for it (all physical pixels). Zero when not maximized.
    public static (double Left, double Top, double Right, double Bottom) MaximizedInset(
        bool maximized, PxRect window, PxRect bounds, double scale)
    {
        // Where the bounds extend past the frame, the edge counts as 0. Example: an 12 px overhang
        // at scale 1.5 is 8 DIP.
        static double Over(int px) => Math.Max(0, px);
        return maximized && scale > 0
            ? (Over(bounds.L - window.L) / scale, Over(bounds.T - window.T) / scale,
               Over(window.R - bounds.R) / scale, Over(window.B - bounds.B) / scale)
            : (0, 0, 0, 0);
    }

    /// The document state pushed before each page's scripts run, for the titlebar to switch on: the
    /// shell attribute and the caption clearance in px.
    public static string PageScript(bool fullScreen, int captionWidth) =>
        "(function(){var d=document.documentElement;if(!d)return;d.setAttribute('data-shell','"
        + ShellAttribute(fullScreen) + "');"
        + $"d.style.setProperty('--caption-w','{Math.Max(0, captionWidth)}px');}})();";
}
