using System.Text.Json;

namespace DalsaLin.Windows;

/// Remembered window frame plus maximized state, restored across relaunches and clamped onto a live
/// monitor so unplugging a display can't strand the window.
public sealed record WindowPlacement(double Left, double Top, double Width, double Height, bool Maximized)
{
    public static WindowPlacement? Load(string path)
    {
        // Missing just means "use the default layout"; a record that no longer decodes is treated the
        // same, so a bad file can't loop every launch.
        try { return File.Exists(path) ? JsonSerializer.Deserialize<WindowPlacement>(File.ReadAllText(path)) : null; }
        catch { return null; }
    }

    public void Save(string path) { Directory.CreateDirectory(Path.GetDirectoryName(path)!); File.WriteAllText(path, JsonSerializer.Serialize(this)); }

    /// Reclaim if none of the window's title strip is visible on any work area: keep the size, centre on
    /// the first monitor. The caller's minimums are applied first, then the size is capped to the monitor.
    public WindowPlacement Fit(IReadOnlyList<(double L, double T, double R, double B)> workAreas, double minW = 720, double minH = 480)
    {
        if (workAreas.Count == 0) return this;                              // no monitor info: restore as-is
        // Minimums apply first, so a saved 500×300 becomes 720×480. The cap to the monitor below
        // can still take it under the minimum.
        double w = Math.Max(minW, Width), h = Math.Max(minH, Height);
        foreach (var (wl, wt, wr, wb) in workAreas)
        {
            double visibleW = Math.Min(Left + w, wr) - Math.Max(Left, wl);
            double visibleH = Math.Min(Top + 60, wb) - Math.Max(Top, wt);   // the strip a user would grab
            // The first work area holding at least 120×30 px of the top 60 px keeps the position.
            // Only the size is capped to that monitor.
            if (visibleW >= 120 && visibleH >= 30) return this with { Width = Math.Min(w, wr - wl), Height = Math.Min(h, wb - wt) };
        }
        // Example: work area (0,0,1920,1040) with w 1280 and h 720 gives left 320 and top 160.
        // Maximized is carried over unchanged.
        var (l, t, r, b) = workAreas[0];
        w = Math.Min(w, r - l);
        h = Math.Min(h, b - t);
        return new WindowPlacement(l + (r - l - w) / 2, t + (b - t - h) / 2, w, h, Maximized);
    }
}
