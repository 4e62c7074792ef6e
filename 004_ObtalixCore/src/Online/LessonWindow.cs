using System.Text.RegularExpressions;

namespace Obtalix.Core.Online;

/// <summary>
/// Where each lesson surface goes. The home lesson sits at the bottom-right corner
/// of Revit. A saved window is kept where it was last put as long as enough of it
/// is still on screen; otherwise the fallback is used. Panels open beside the window.
/// </summary>
public static class LessonWindow
{
    public const double CornerWidth = 480, CornerHeight = 312;
    private const double GrabHeight = 40;
    public const double PanelWidth = 320;
    private const double PanelMinHeight = 360;
    public static WindowRect Fit(WindowRect saved, WindowRect screen, WindowRect fallback)
    {
        if (saved is null || saved.IsEmpty) return fallback;
        var across = Math.Min(saved.X + saved.Width, screen.X + screen.Width) - Math.Max(saved.X, screen.X);
        // The top edge may sit one pixel above the screen, and the 40-pixel grab strip must fit
        // above the screen's bottom.
        var visible = saved.Y >= screen.Y - 1 && saved.Y + GrabHeight <= screen.Y + screen.Height;
        // At least 100 pixels of width must overlap the screen, so a window dragged mostly off one
        // side falls back.
        return across >= 100 && visible ? saved : fallback;
    }
    public static WindowRect Corner(WindowRect revit) =>
        new(revit.X + revit.Width - CornerWidth - 24, revit.Y + revit.Height - CornerHeight - 48, CornerWidth, CornerHeight);
    public static WindowRect Panel(WindowRect window, WindowRect screen)
    {
        var height = Math.Min(Math.Max(window.Height, PanelMinHeight), screen.Height);
        // Raised so the panel's bottom stays on screen, then never above the screen's top.
        var top = Math.Min(window.Y, screen.Y + screen.Height - height);
        var left = window.X - 8 - PanelWidth;
        // The panel goes 8 pixels left of the window; if that leaves the screen it starts at the
        // window's own left edge.
        return new WindowRect(left >= screen.X ? left : window.X, Math.Max(top, screen.Y), PanelWidth, height);
    }
    /// <summary>"สเก็ตช์ — หัดวาด ระบุ 2D 1/3 | OBTALIX SKILL" to its eyebrow and heading.</summary>
    public static (string Eyebrow, string Heading) Titles(string pageTitle)
    {
        var clean = Regex.Replace(pageTitle ?? string.Empty, @"\s*[|\-–—·]\s*OBTALIX\s*SKILL\s*$", string.Empty, RegexOptions.IgnoreCase).Trim();
        if (clean.Length == 0 || clean.Equals("OBTALIXSKILL", StringComparison.OrdinalIgnoreCase)) return ("บทเรียน", null);
        var dash = clean.LastIndexOf(" — ", StringComparison.Ordinal);
        // Only the last spaced em dash splits; anything else leaves the whole title as eyebrow
        // with no heading.
        return dash > 0 ? (clean[..dash].Trim(), clean[(dash + 3)..].Trim()) : (clean, null);
    }
}
