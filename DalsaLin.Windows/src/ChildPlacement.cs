namespace DalsaLin.Windows;

/// Where a child window opens and how big it may be. A child centres on the window that opened it,
/// clamped to that monitor's work area so it never opens half off-screen.
public static class ChildPlacement
{
    /// Centre width×height on the owner rect, clamped to the work area. Returns the placement left, top,
    /// width, height.
    public static (double Left, double Top, double Width, double Height) CenterOn(
        (double L, double T, double W, double H) owner, double width, double height, (double L, double T, double W, double H) work)
    {
        // The work tuple's W and H act as right and bottom edges here, so the cap is W−L by H−T;
        // an inverted area caps to 0.
        width = Math.Min(width, Math.Max(0, work.W - work.L));
        height = Math.Min(height, Math.Max(0, work.H - work.T));
        double left = owner.L + (owner.W - width) / 2, top = owner.T + (owner.H - height) / 2;
        // Max is applied last, so the left and top edges stay on screen.
        left = Math.Max(work.L, Math.Min(left, work.W - width));
        top = Math.Max(work.T, Math.Min(top, work.H - height));
        return (Math.Round(left), Math.Round(top), width, height);
    }
}
