namespace DalsaLin.Windows;

/// Where a child window opens and how big it may be. A child centres on the window that opened it,
/// clamped to that monitor's work area so it never opens half off-screen.
public static class ChildPlacement
{
    /// Centre width×height on the owner rect, clamped to the work area. Returns the placement left, top,
    /// width, height.
    public static (double Left, double Top, double Width, double Height) CenterOn(
        (double L, double T, double W, double H) owner, double width, double height, (double L, double T, double R, double B) work)
    {
        // The work area is given by its edges, so the cap is R−L by B−T; an inverted area caps to 0.
        width = Math.Min(width, Math.Max(0, work.R - work.L));
        height = Math.Min(height, Math.Max(0, work.B - work.T));
        double left = owner.L + (owner.W - width) / 2, top = owner.T + (owner.H - height) / 2;
        // Max is applied last, so the left and top edges stay on screen.
        left = Math.Max(work.L, Math.Min(left, work.R - width));
        top = Math.Max(work.T, Math.Min(top, work.B - height));
        return (Math.Round(left), Math.Round(top), width, height);
    }
}
