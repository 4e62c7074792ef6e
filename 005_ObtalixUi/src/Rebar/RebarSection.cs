/*
 * Draws a reinforced-concrete cross-section onto a fixed-size Canvas. One scale maps section units
 * to pixels, and the local P function turns section coordinates into canvas points; every shape
 * and DimKit dimension line is placed through P. The concrete, the tie outline and the bars are
 * added in that order so later ones draw on top. The canvas is returned wrapped in a themed
 * Border.
 */
namespace Obtalix.Ui.Rebar;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

/// <summary>The cross-section drawing the config modal's right pane shows.</summary>
/// <remarks>
/// Authored geometry (concrete, cover, ties, bar positions) with real
/// dimension lines drawn through <see cref="DimKit"/>. Bars arrive as plain
/// points.
/// </remarks>
public static class RebarSection
{
    /// <param name="Y">Offset from the section centreline: positive towards the sketch's right.</param>
    /// <param name="Z">Height above the section bottom (up is positive).</param>
    public readonly record struct Dot(double Y, double Z, double D);

    public static FrameworkElement Draw(double b, double h, double ct, double cb, double cs,
        double tieD, IEnumerable<Dot> bars, string bLabel = "b", string hLabel = "h", double width = 330, double height = 280,
        string ctLabel = "ct", string cbLabel = "cb")
    {
        var c = new Canvas { Width = width, Height = height, Background = Brushes.White };
        // Leaves 170 px across and 90 px down for dimension lines and labels, then takes the
        // tighter ratio so the whole section fits. For example, the default 330×280 canvas with b
        // 300 and h 500 gives min(160/300, 190/500) = 0.38.
        var scale = Math.Min((width - 170) / b, (height - 90) / h);
        // Centres the section horizontally, nudged 8 px left, and 40 px from the top. In the
        // example above, x0 = (330 − 114)/2 − 8 = 100.
        var (x0, y0) = ((width - b * scale) / 2 - 8, 40.0);
        // Maps an offset y from the centreline and a height p above the bottom to canvas pixels. p
        // is subtracted from h because canvas Y grows downward, so P(-b/2, h) is the top-left
        // corner.
        Point P(double y, double p) => new(x0 + (b / 2 + y) * scale, y0 + (h - p) * scale);
        var accent = RebarForm.Accent;
        var blue = Color.FromRgb(194, 74, 62);
        var line = new SolidColorBrush(Color.FromRgb(74, 97, 121));
        var concrete = new Rectangle
        {
            Width = b * scale, Height = h * scale,
            Fill = new SolidColorBrush(Color.FromRgb(238, 241, 245)), Stroke = line, StrokeThickness = 1.2,
        };
        Canvas.SetLeft(concrete, P(-b / 2, h).X);
        Canvas.SetTop(concrete, P(-b / 2, h).Y);
        c.Children.Add(concrete);
        // The tie is drawn along its centreline, inset by each cover plus half the tie diameter.
        // Math.Max keeps each size at least 1 px when the covers plus the tie exceed the section.
        var tie = new Rectangle
        {
            Width = Math.Max(1, (b - 2 * cs - tieD) * scale),
            Height = Math.Max(1, (h - ct - cb - tieD) * scale),
            Stroke = new SolidColorBrush(RebarPictures.Tie), StrokeThickness = Math.Max(2, tieD * scale), RadiusX = 3, RadiusY = 3,
        };
        // The tie's left edge sits cs + tieD/2 inside the left face, and its top edge sits ct +
        // tieD/2 below the top face.
        Canvas.SetLeft(tie, P(-b / 2 + cs + tieD / 2, 0).X);
        Canvas.SetTop(tie, P(0, h - ct - tieD / 2).Y);
        c.Children.Add(tie);
        foreach (var bar in bars)
        {
            // Each bar gets a radius of at least 3 px so small diameters stay visible. The ellipse
            // is shifted by r because Canvas positions an element by its top-left corner, not its
            // centre.
            var r = Math.Max(3, bar.D * scale / 2);
            var e = new Ellipse { Width = 2 * r, Height = 2 * r, Fill = new SolidColorBrush(RebarPictures.Main) };
            var at = P(bar.Y, bar.Z);
            Canvas.SetLeft(e, at.X - r);
            Canvas.SetTop(e, at.Y - r);
            c.Children.Add(e);
        }
        // The width and height dimensions run along the top and left faces, offset outward. The
        // cover dimensions sit on the right and below in a second colour, with the side cover
        // shown at both bottom corners. All values print rounded to whole units.
        DimKit.Draw(c, P(-b / 2, h), P(b / 2, h), new Vector(0, -18), $"{bLabel} {b:0}", accent);
        DimKit.Draw(c, P(-b / 2, h), P(-b / 2, 0), new Vector(-20, 0), $"{hLabel} {h:0}", accent);
        DimKit.Draw(c, P(b / 2, h), P(b / 2, h - ct), new Vector(18, 0), $"{ctLabel} {ct:0}", blue);
        DimKit.Draw(c, P(b / 2, cb), P(b / 2, 0), new Vector(18, 0), $"{cbLabel} {cb:0}", blue);
        DimKit.Draw(c, P(-b / 2, 0), P(-b / 2 + cs, 0), new Vector(0, 18), $"cs {cs:0}", blue);
        DimKit.Draw(c, P(b / 2 - cs, 0), P(b / 2, 0), new Vector(0, 18), $"cs {cs:0}", blue);
        return new Border
        {
            Child = c, BorderBrush = Ui.Theme.Kit.Brush("Line"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4), Margin = new Thickness(0, 0, 0, 10), HorizontalAlignment = HorizontalAlignment.Left,
        };
    }
}
