/*
 * Builds small vector pictograms of rebar details. Each picture method fills a fresh DrawingGroup
 * through the Fill, Stroke and Dots primitives, which parse path strings drawn in a local box 40
 * units high. It then hands the group to Picture, which freezes it and wraps it in a uniformly
 * stretched Image of the requested size. The palette fields supply every colour, except the
 * translucent red that LapStagger derives from Red.
 */
namespace Obtalix.Ui.Rebar;

using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

/// <summary>Author-drawn rebar visuals, composed as live pictures.</summary>
/// <remarks>
/// One palette, so the same idea reads identically wherever it appears.
/// Each picture comes back frozen inside a <see cref="Image"/>: they are
/// pictograms for tables, cards and pickers, not life-size size-boxes, so
/// no geometry renders at real scale.
/// </remarks>
public static class RebarPictures
{
    /// <summary>
    /// Shared palette, which RebarSection also reads for its tie and bar colours.
    /// </summary>
    public static readonly Color Main = Color.FromRgb(27, 94, 166), Extra = Color.FromRgb(46, 158, 91),
        Tie = Color.FromRgb(217, 138, 43), Special = Color.FromRgb(142, 68, 173), Other = Color.FromRgb(94, 124, 156), Concrete = Color.FromRgb(231, 236, 242), Edge = Color.FromRgb(122, 136, 150), Column = Color.FromRgb(201, 210, 220), Red = Color.FromRgb(208, 69, 58);

    // ------------------------------------------------------------------
    // Primitives
    // ------------------------------------------------------------------
    public static void Fill(DrawingGroup g, Color fill, Color edge, string data) =>
        g.Children.Add(new GeometryDrawing(new SolidColorBrush(fill), new Pen(new SolidColorBrush(edge), 0.8), Geometry.Parse(data)));

    /// <summary>
    /// Draws an outline with no fill. Round caps and joins keep bent bars smooth at corners and
    /// ends. Path data uses the WPF geometry mini-language, so numbers need a dot as the decimal
    /// separator; that is why callers format them with FormattableString.Invariant.
    /// </summary>
    public static void Stroke(DrawingGroup g, Color colour, double width, string data) =>
        g.Children.Add(new GeometryDrawing(null,
            new Pen(new SolidColorBrush(colour), width)
            { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round },
            Geometry.Parse(data)));

    public static void Dots(DrawingGroup g, Color colour, double r, params (double X, double Y)[] at)
    {
        foreach (var (x, y) in at)
            g.Children.Add(new GeometryDrawing(new SolidColorBrush(colour), null, new EllipseGeometry(new Point(x, y), r, r)));
    }

    public static UIElement Picture(DrawingGroup g, double width, double height)
    {
        // Freezing makes the drawing read-only, so the group cannot be changed after this call.
        // Uniform stretch scales the local units to the requested size without distortion.
        g.Freeze();
        return new Image { Source = new DrawingImage(g), Width = width, Height = height, Stretch = Stretch.Uniform };
    }

    // ------------------------------------------------------------------
    // Hook angle: the geometric language, heavy main bar in concrete
    // ------------------------------------------------------------------
    public static UIElement Hook(double angle, double size = 40)
    {
        var g = new DrawingGroup();
        Fill(g, Concrete, Concrete, "M0 0 H40 V40 H0 Z");
        // The bend is a circle of radius 5 whose lowest point is the bar end at (24, 30), so its
        // centre is (24, 25). t is the hook angle in radians.
        var r = 5.0; double x = 24, y = 30, t = angle * Math.PI / 180;
        // Tail length depends on the angle: 9 at 179° or more, 12 from 134° up or below 60°,
        // otherwise 16. For example, 90° gets 16 and 135° gets 12.
        double tail = angle >= 179 ? 9 : angle >= 134 || angle < 60 ? 12 : 16;
        var d = new StringBuilder(FormattableString.Invariant($"M3 {y} H{x}"));
        // The bend is approximated by eight straight segments, and point i sits at angle t·i/8
        // round the centre. Starting at angle 0 on the bar end makes the bar turn upward. An angle
        // of zero or less draws a straight bar to x 37 instead.
        if (angle > 0) { var cx = x; var yy = y - r; for (var i = 1; i <= 8; i++)
        { var rad = t * i / 8.0;
                // The tail leaves the end of the bend along (cos t, −sin t). At 90° the bend ends
                // at (29, 25) and the tail rises to (29, 9); at 180° it ends at (24, 20) and
                // points back left to (15, 20). The 0.## format keeps at most two decimals.
                d.Append(FormattableString.Invariant($" L{cx + r * Math.Sin(rad):0.##} {yy + r * Math.Cos(rad):0.##}")); } var ex = cx + r * Math.Sin(t); var ey = yy + r * Math.Cos(t); d.Append(FormattableString.Invariant($" L{ex + tail * Math.Cos(t):0.##} {ey - tail * Math.Sin(t):0.##}")); }
        else d.Append(" H37");
        Stroke(g, Main, 2.6, d.ToString());
        return Picture(g, size, size);
    }

    // ------------------------------------------------------------------
    // Building blocks: lap kinds, staggered laps, auto dodge
    // ------------------------------------------------------------------
    public static UIElement LapKind(bool cranked, double size = 40)
    {
        var g = new DrawingGroup();
        // When cranked, the main bar steps up 6 units between x 16 and 22 so its end runs over the
        // other bar. Otherwise the two bars run side by side 5 units apart, overlapping from x 20
        // to 44.
        Stroke(g, Main, 2.6, cranked ? "M2 30 H16 L22 24 H44" : "M2 26 H44");
        Stroke(g, Other, 2.6, cranked ? "M24 30 H62" : "M20 31 H62");
        // A width of 1.6 times the height fits the 62-unit-wide drawing to its 40-unit height.
        return Picture(g, size * 1.6, size);
    }

    public static UIElement LapStagger(bool stagger, double size = 40)
    {
        var g = new DrawingGroup();
        var red = Color.FromArgb(150, Red.R, Red.G, Red.B);
        // Draws three bars, each lapped over a 16-unit zone. With stagger on, only the middle
        // bar's lap moves from x 30 to 14, so neighbouring laps no longer line up.
        foreach (var (y, odd) in new[] { (8.0, false), (20.0, true), (32.0, false) })
        {
            var x = stagger && odd ? 14.0 : 30;
            // The translucent red band is added before the bar pieces so they draw over it. The
            // two pieces of each bar overlap exactly within that band.
            Stroke(g, red, 5, FormattableString.Invariant($"M{x} {y} H{x + 16}"));
            Stroke(g, Main, 2.2, FormattableString.Invariant($"M2 {y} H{x + 16}"));
            Stroke(g, Main, 2.2, FormattableString.Invariant($"M{x} {y} H62"));
        }
        return Picture(g, size * 1.6, size);
    }

    public static UIElement Dodge(bool cage, double size = 40)
    {
        var g = new DrawingGroup();
        // Draws a column square with a beam meeting its left face, then a tie ring spanning x 34
        // to 54 and six column bars.
        Fill(g, Concrete, Edge, "M30 6 H58 V34 H30 Z");
        Fill(g, Concrete, Edge, "M2 12 H30 V28 H2 Z");
        Stroke(g, Tie, 1.2, "M34 10 H54 V30 H34 Z");
        Dots(g, Other, 2, (37, 13), (51, 13), (37, 27), (51, 27), (44, 13), (44, 27));
        // With cage on, the beam bars stop at x 47, inside the tie. Without it they run to 55,
        // past the tie's right side at 54, and a red cross is drawn at that end.
        Stroke(g, Main, 2.4, cage ? "M2 17 H47" : "M2 17 H55");
        Stroke(g, Main, 2.4, cage ? "M2 23 H47" : "M2 23 H55");
        if (!cage) Stroke(g, Red, 1.4, "M49 9 L55 15 M55 9 L49 15");
        return Picture(g, size * 1.5, size);
    }
}
