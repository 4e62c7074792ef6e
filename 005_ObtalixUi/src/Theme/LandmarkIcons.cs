/*
 * Turns each landmark into a cached, frozen vector image: a coloured disc of radius 3.5 on the
 * origin with a thin white rim, overlaid with the landmark's glyph drawn in white. Colour and
 * glyph parts come from Landmarks; each part is matched by type into a filled polygon with holes,
 * a filled disc, or an open stroked line or arc. Every glyph point passes through W, which negates
 * y, before becoming a WPF figure.
 */
using System.Windows;
using System.Windows.Media;
using Obtalix.Core.VicinityMap;
using Obtalix.Core.Wiring;

namespace Obtalix.Ui.Theme;

/// <summary>
/// Landmark marks for WPF: a coloured disc with the landmark's glyph in white on top, its
/// coordinates read with y flipped for WPF. One frozen drawing per landmark, cached.
/// </summary>
public static class LandmarkIcons
{
    /// <summary>
    /// Keyed by landmark; entries are added once and never removed.
    /// </summary>
    private static readonly Dictionary<Landmark, ImageSource> Cache = [];

    public static ImageSource Get(Landmark landmark)
    {
        // Repeat calls for the same landmark return the same image instance.
        if (Cache.TryGetValue(landmark, out var cached)) return cached;

        const double radius = 3.5;
        var (r, g, b) = Landmarks.Colour(landmark);
        var group = new DrawingGroup();
        var dot = new SolidColorBrush(Color.FromRgb(r, g, b));
        group.Children.Add(new GeometryDrawing(
            dot,
            new Pen(Brushes.White, 0.35),
            new EllipseGeometry(new System.Windows.Point(0, 0), radius, radius)));

        var ink = Brushes.White;
        var pen = new Pen(ink, 0.45) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
        foreach (var part in Landmarks.Glyph(landmark))
        {
            switch (part)
            {
                case GlyphPolygon { } poly:
                    // With the EvenOdd rule, each hole figure cuts out of the outer figure
                    // whatever its winding direction.
                    var geometry = new PathGeometry { FillRule = FillRule.EvenOdd };
                    geometry.Figures.Add(Figure(poly.Outer, closed: true));
                    foreach (var hole in poly.Holes)
                        geometry.Figures.Add(Figure(hole, closed: true));
                    group.Children.Add(new GeometryDrawing(ink, null, geometry));
                    break;
                case GlyphDisc { } disc:
                    group.Children.Add(new GeometryDrawing(ink, null, new EllipseGeometry(W(disc.Centre), disc.Radius, disc.Radius)));
                    break;
                case GlyphStroke { } stroke:
                    var line = new PathGeometry();
                    line.Figures.Add(Figure(stroke.Points, closed: false));
                    // Strokes have no fill brush and use the shared round-capped pen.
                    group.Children.Add(new GeometryDrawing(null, pen, line));
                    break;
                case GlyphArc { } arc:
                    var path = new PathGeometry();
                    // The arc is flattened to points by Landmarks.ArcPoints and drawn as an open
                    // polyline.
                    path.Figures.Add(Figure(Landmarks.ArcPoints(arc), closed: false));
                    group.Children.Add(new GeometryDrawing(null, pen, path));
                    break;
            }
        }

        // Freezing makes the drawing and image read-only, so a cached instance can be shared among
        // its users.
        group.Freeze();
        var image = new DrawingImage(group);
        image.Freeze();
        return Cache[landmark] = image;
    }

    /// <summary>
    /// A glyph point (1, 2) becomes (1, -2).
    /// </summary>
    private static System.Windows.Point W(Pt p) => new(p.X, -p.Y);

    private static PathFigure Figure(IReadOnlyList<Pt> points, bool closed)
    {
        // Needs at least one point, since points[0] is read; IsFilled follows closed, so open
        // strokes never get a filled area.
        var figure = new PathFigure
        {
            StartPoint = W(points[0]),
            IsClosed = closed,
            IsFilled = closed,
        };
        foreach (var p in points.Skip(1))
            figure.Segments.Add(new LineSegment(W(p), isStroked: true));
        return figure;
    }
}
