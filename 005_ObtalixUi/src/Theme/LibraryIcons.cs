/*
 * Two static classes supply icon artwork. LibraryIcons holds outline path strings keyed by
 * category, and Path returns the "generic" entry for any key it lacks. MapToolIcons builds WPF
 * drawings for a fixed set of tool keys. Get returns a cached image if there is one; otherwise it
 * picks a builder by key, puts the glyph over a transparent 32-unit square, freezes the result and
 * stores it in the shared Cache. Each builder stacks shapes bottom-up from the Stroke, Poly and
 * Ellipse primitives. Solid and Vertical make frozen brushes, and Stroke and Poly freeze their
 * pens.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace Obtalix.Ui.Theme;

/// <summary>
/// The kind-glyphs for the library's category tree, as 24-unit outline
/// path data keyed by category; unknown keys fall back to the generic glyph.
/// </summary>
public static class LibraryIcons
{
    /// <summary>
    /// Keys use the dictionary's default ordinal, case-sensitive comparer, so "Wood" does not match
    /// "wood". Segments such as "h.01" are near-zero-length strokes meant to show as dots.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Paths = new Dictionary<string, string>
    {
        ["general"] = "M8 4h8v3H8z M6 5.5H5V21h14V5.5h-1 M8 11h8 M8 15h6",
        ["site"] = "M3 18l5-8 4 5 3-4 6 7z M16 6h.01",
        ["concrete"] = "M4 8l8-4 8 4v8l-8 4-8-4z M4 8l8 4 8-4 M12 12v8 M8 13.5h.01 M15.5 10.5h.01 M16 15.5h.01",
        ["masonry"] = "M3 6h18v12H3z M3 10h18 M3 14h18 M9 6v4 M15 6v4 M6 10v4 M12 10v4 M18 10v4 M9 14v4 M15 14v4",
        ["metal"] = "M5 4h14 M5 20h14 M12 4v16 M8 4v1.5 M16 4v1.5 M8 20v-1.5 M16 20v-1.5",
        // Wood: a log seen end-on, with its length and a grain line.
        ["wood"] = "M4 12a3 6 0 1 0 6 0a3 6 0 1 0 -6 0z M7 6h12 M7 18h12 M19 6a3 6 0 0 1 0 12 M7 10.5v3",
        ["thermal"] = "M12 3c3 4 5 6.5 5 9.5a5 5 0 0 1-10 0C7 9.5 9 7 12 3z M10 13.5a2 2 0 0 0 2 2",
        ["door"] = "M6 3h12v18H6z M15 12h.01 M3 21h18",
        // Window: a glazed frame with mullions.
        ["window"] = "M4 5h16v14H4z M12 5v14 M4 12h16",
        ["finish"] = "M4 4h12v5H4z M16 6.5h3v5h-8v3 M10 14.5h2v6h-2z",
        ["specialties"] = "M12 3l2.6 5.6 6.1.7-4.5 4.2 1.2 6L12 16.6 6.6 19.5l1.2-6-4.5-4.2 6.1-.7z",
        ["equipment"] = "M4 7h16v11H4z M8 7V4h8v3 M8 12h8",
        ["furniture"] = "M5 11V7h14v4 M3 11h18v6H3z M5 17v3 M19 17v3",
        ["special"] = "M3 19h18 M5 19a7 7 0 0 1 14 0 M12 12v-2",
        ["conveying"] = "M6 3h12v18H6z M10 9l2-2 2 2 M10 15l2 2 2-2",
        ["mechanical"] = "M3 5h18v8H3z M6 10h12 M7 16c0 2 2 2 2 4 M12 16c0 2 2 2 2 4 M17 16c0 2-2 2-2 4",
        ["electric"] = "M13 2L5 13h6l-1 9 8-11h-6z",
        ["lighting"] = "M9 18h6 M10 21h4 M12 3a6 6 0 0 0-3.5 10.9V16h7v-2.1A6 6 0 0 0 12 3z",
        ["plumbing"] = "M6 3h7v6H6z M4 10h16c0 5-3 8-8 8s-8-3-8-8z M9 18v3h7v-3",
        ["landscape"] = "M12 3a6 6 0 1 0 .01 0z M12 15v6 M8 21h8",
        ["structure"] = "M6 3h12 M9 3v16 M15 3v16 M6 19h12v2H6z",
        ["stair"] = "M3 20h5v-4h4v-4h4V8h5",
        ["railing"] = "M3 7h18 M3 18h18 M5 7v11 M9 7v11 M13 7v11 M17 7v11",
        ["wall"] = "M3 5h18v14H3z M3 9.7h18 M3 14.3h18 M8 5v4.7 M14 5v4.7 M11 9.7v4.6 M17 9.7v4.6 M8 14.3V19 M14 14.3V19",
        ["floor"] = "M2 14l10-5 10 5-10 5z M2 14v2l10 5 10-5v-2",
        ["roof"] = "M2 12l10-7 10 7 M5 10v9h14v-9",
        ["ceiling"] = "M3 5h18 M5 5v3h14V5 M12 8v4 M9 15a3 3 0 0 0 6 0z",
        ["annotation"] = "M4 4h9l7 7-9 9-7-7z M8.5 8.5h.01",
        ["layers"] = "M12 3l9 5-9 5-9-5z M3 13l9 5 9-5",
        ["generic"] = "M4 7l8-4 8 4v10l-8 4-8-4z M4 7l8 4 8-4 M12 11v10",
    };

    /// <summary>
    /// For example, Path("wood") returns the log path and Path("Wood") returns the generic cube. A
    /// null key throws ArgumentNullException from TryGetValue rather than falling back.
    /// </summary>
    public static string Path(string key) => Paths.TryGetValue(key, out var data) ? data : Paths["generic"];
}

/// <summary>
/// The artwork behind the map toolbar: small 32-unit pictures built from
/// filled shapes with a navy edge and a soft ground shadow.
///
/// `Get` returns the finished, frozen picture as a cached ImageSource, so
/// it can be bound directly as an Image source.
/// </summary>
public static class MapToolIcons
{
    /// <summary>
    /// These twelve constants are the only keys Get accepts, and any other string throws.
    /// </summary>
    public const string MainRoad = "MainRoad";
    public const string LocalRoad = "LocalRoad";
    public const string River = "River";
    public const string Bridge = "Bridge";
    public const string Temple = "Temple";
    public const string Place = "Place";
    public const string Project = "Project";
    public const string Select = "Select";
    public const string Import = "Import";
    public const string Deed = "Deed";
    public const string SitePins = "SitePins";
    public const string Frame = "Frame";

    public static ImageSource Get(string key)
    {
        // A hit returns the same frozen instance, so every caller of one key shares a single
        // object.
        if (Cache.TryGetValue(key, out var cached)) return cached;
        // An unknown key throws here, before anything is created or cached.
        var glyph = key switch
        {
            MainRoad => Road(Vertical("#9AA6B2", "#6B7580"), 9, dashed: true),
            LocalRoad => Road(Vertical("#DCE1E7", "#B7C0CA"), 5.5, dashed: false),
            River => RiverIcon(),
            Bridge => BridgeIcon(),
            Temple => TempleIcon(),
            Place => Pin(Vertical("#5AA6F0", "#1F5DA8")),
            Project => Pin(Vertical("#F0664F", "#C8321F")),
            Select => SelectIcon(),
            Import => ImportIcon(),
            Deed => DeedIcon(),
            SitePins => SitePinsIcon(),
            Frame => FrameIcon(),
            _ => throw new System.ArgumentException($"No map tool icon {key}", nameof(key)),
        };
        // Transparent 32-unit pad so every icon has the same bounds.
        var scene = new DrawingGroup();
        // The pad is added first so it sits beneath the glyph. It has no pen, so it adds no stroke
        // width of its own.
        scene.Children.Add(new GeometryDrawing(Brushes.Transparent, null,
            new RectangleGeometry(new Rect(0, 0, 32, 32))));
        scene.Children.Add(glyph);
        // Freezing makes the drawing immutable, which lets one cached instance be shared and read
        // from any thread.
        scene.Freeze();
        var image = new DrawingImage(scene);
        image.Freeze();
        // Only successful builds are stored, so the cache holds at most twelve entries.
        Cache[key] = image;
        return image;
    }

    /// <summary>
    /// These shared brushes are frozen by Solid when the class initialises. A colour string that
    /// fails to parse would surface as a TypeInitializationException.
    /// </summary>
    private static readonly Brush Edge = Solid("#34414E");
    private static readonly Brush Shadow = Solid("#26000000");
    private static readonly Brush White = Solid("#FFFFFF");
    /// <summary>
    /// This is static and is filled lazily by Get on the first request for each key.
    /// </summary>
    private static readonly Dictionary<string, ImageSource> Cache = new();

    /// a filled ribbon over a wider edge stroke, with a white dashed
    /// centreline when dashed.
    private static Drawing Road(Brush fill, double width, bool dashed)
    {
        var scene = new DrawingGroup();
        // The ground shadow is drawn first, so every later shape covers it.
        Ellipse(scene, Shadow, 16, 28, 12, 2);
        var ribbon = Geometry.Parse("M3 25 C10 22 13 12 29 6");
        // The edge is stroked 2 units wider, then the fill is stroked over it on the same curve,
        // leaving a 1-unit navy rim on each side. For MainRoad, width 9 gives an 11-unit edge
        // under a 9-unit fill.
        Stroke(scene, Edge, width + 2, ribbon);
        Stroke(scene, fill, width, ribbon);
        if (dashed)
        {
            // WPF dash lengths are multiples of the pen thickness, so 2.2 × 1.4 gives about
            // 3.08-unit dashes and gaps. Flat caps keep each dash at that length instead of
            // lengthening it with rounded ends.
            var centre = new Pen(White, 1.4) { DashStyle = new DashStyle(new[] { 2.2, 2.2 }, 0), StartLineCap = PenLineCap.Flat, EndLineCap = PenLineCap.Flat };
            centre.Freeze();
            scene.Children.Add(new GeometryDrawing(null, centre, ribbon));
        }
        return scene;
    }

    /// a navy band under a blue stream, with a pale highlight.
    private static Drawing RiverIcon()
    {
        var scene = new DrawingGroup();
        Ellipse(scene, Shadow, 16, 28, 12, 2);
        // The stream uses the same rim technique as Road: 8.5 under 6.5 leaves a 1-unit band on
        // each side.
        var stream = Geometry.Parse("M4 4 C14 8 6 16 14 19 S26 22 28 28");
        Stroke(scene, Solid("#1F5DA8"), 8.5, stream);
        Stroke(scene, Vertical("#7DBBF3", "#2C76CC"), 6.5, stream);
        Stroke(scene, Solid("#CFE5FA"), 1.2, Geometry.Parse("M8 7 C12 9 9 13 12 15"));
        return scene;
    }

    /// water with ripples under an arched deck and its railing.
    private static Drawing BridgeIcon()
    {
        var scene = new DrawingGroup();
        Ellipse(scene, Shadow, 16, 28.5, 13, 2);
        // The water is drawn first so the deck, drawn later, overlaps its top edge.
        Poly(scene, Vertical("#7DBBF3", "#2C76CC"), "M2 20 H30 V27 H2 Z", Edge);
        Stroke(scene, Solid("#CFE5FA"), 1, Geometry.Parse("M5 23.5 h5 M16 25 h6"));
        // The curved underside cut into the deck slab forms the arch.
        Poly(scene, Vertical("#C9D0D8", "#8A97A5"), "M1 13 H31 V16 H28 C24 8 8 8 4 16 H1 Z", Edge);
        Stroke(scene, Edge, 1.2, Geometry.Parse("M3 13 V9 M29 13 V9 M3 9 H29 M11 13 V9 M16 13 V9 M21 13 V9"));
        return scene;
    }

    /// cream walls with a door under two orange roof tiers and a gold spire.
    private static Drawing TempleIcon()
    {
        var scene = new DrawingGroup();
        Ellipse(scene, Shadow, 16, 28.5, 12, 2);
        Poly(scene, Vertical("#F4F1EA", "#DCD3BD"), "M8 18 H24 V27 H8 Z", Edge);
        Poly(scene, Solid("#8A5A2B"), "M14 21 H18 V27 H14 Z", Edge);
        Poly(scene, Vertical("#F0873E", "#C8541F"), "M4 18 L10 11 H22 L28 18 Z", Edge);
        Poly(scene, Vertical("#F0873E", "#C8541F"), "M9 11 L16 4 L23 11 Z", Edge);
        Poly(scene, Vertical("#FFD978", "#F2A33A"), "M15.2 4.5 L16 1 L16.8 4.5 Z", Edge);
        return scene;
    }

    /// isometric block: pale top, grey and blue sides, window strokes on the blue side.
    private static Drawing Building()
    {
        var scene = new DrawingGroup();
        Ellipse(scene, Shadow, 16, 28.5, 12, 2);
        Poly(scene, Solid("#EEF1F4"), "M5 11 L16 5.5 L27 11 L16 16.5 Z", Edge);
        Poly(scene, Solid("#C9D0D8"), "M5 11 L16 16.5 L16 27 L5 21.5 Z", Edge);
        Poly(scene, Vertical("#7DBBF3", "#2C76CC"), "M16 16.5 L27 11 L27 21.5 L16 27 Z", Edge);
        Stroke(scene, Solid("#CFE5FA"), 1.4, Geometry.Parse("M19 17.5 l2.5 -1.2 M23 15.5 l2 -1 M19 21.5 l2.5 -1.2 M23 19.5 l2 -1"));
        return scene;
    }

    /// shadow and teardrop body with a navy edge, a white eye and a soft highlight.
    private static Drawing Pin(Brush fill)
    {
        var scene = new DrawingGroup();
        Ellipse(scene, Shadow, 16, 28.5, 6, 1.6);
        // The arc has radius 8 across a chord 12.8 wide, so its centre lies 4.8 above the chord,
        // at y 11.8. The large-arc flag draws the upper circle, and the two lines close it to the
        // tip at (16, 28).
        Poly(scene, fill, "M16 28 L9.6 16.6 A8 8 0 1 1 22.4 16.6 Z", Edge);
        scene.Children.Add(new GeometryDrawing(White, new Pen(Edge, 0.8), new EllipseGeometry(new Point(16, 11.5), 3.2, 3.2)));
        scene.Children.Add(new GeometryDrawing(Solid("#33FFFFFF"), null, new EllipseGeometry(new Point(13, 7.5), 2.6, 1.6)));
        return scene;
    }

    /// white pointer arrow beside a small pencil.
    private static Drawing SelectIcon()
    {
        var scene = new DrawingGroup();
        Ellipse(scene, Shadow, 14, 28.5, 9, 1.8);
        // The white arrow is drawn before the pencil, so the pencil overlaps its lower right.
        Poly(scene, White, "M6 3 L6 24 L11 19 L15 27 L18.5 25.5 L14.5 17.5 L21.5 17.5 Z", Edge);
        Poly(scene, Vertical("#FFD978", "#F2A33A"), "M20 27 L27.5 19.5 L30.5 22.5 L23 30 Z", Edge);
        Poly(scene, Solid("#F4C9A8"), "M20 27 L23 30 L19 31 Z", Edge);
        return scene;
    }

    /// a globe with land and meridians, and a red pin on it.
    private static Drawing ImportIcon()
    {
        var scene = new DrawingGroup();
        Ellipse(scene, Shadow, 15, 28.5, 10, 1.8);
        scene.Children.Add(new GeometryDrawing(Vertical("#7DBBF3", "#2C76CC"), new Pen(Edge, 0.9),
            new EllipseGeometry(new Point(14, 16), 11, 11)));
        // Two subpaths in one geometry give two land masses in a single drawing. The null edge
        // means they have no outline.
        Poly(scene, Vertical("#8ED08F", "#3E9A4E"), "M7 9 C10 7 13 9 12 12 C11 15 14 16 12 19 C10 21 7 18 6 15 C5 13 5 11 7 9 Z M17 17 C19 15 23 16 23 19 C22 22 19 24 17 22 Z", null);
        Stroke(scene, Solid("#CFE5FA"), 0.8, Geometry.Parse("M3 16 H25 M14 5 C19 9 19 23 14 27 M14 5 C9 9 9 23 14 27"));
        // This is the same teardrop as Pin on a smaller radius: a 4.2 radius over a 7-unit chord
        // puts the centre near y 7.5, where the white dot sits.
        Poly(scene, Vertical("#F0664F", "#C8321F"), "M24 16 L20.5 9.8 A4.2 4.2 0 1 1 27.5 9.8 Z", Edge);
        scene.Children.Add(new GeometryDrawing(White, null, new EllipseGeometry(new Point(24, 7.3), 1.5, 1.5)));
        return scene;
    }

    /// pale document with a folded corner, a green parcel and a title line.
    private static Drawing DeedIcon()
    {
        var scene = new DrawingGroup();
        Ellipse(scene, Shadow, 16, 28.5, 11, 1.8);
        Poly(scene, Vertical("#FFF6DC", "#F1DFA8"), "M6 3 H22 L27 8 V27 H6 Z", Edge);
        Poly(scene, Solid("#E3CC86"), "M22 3 V8 H27 Z", Edge);
        // The parcel's edge comes from Poly's edge parameter, here green instead of navy.
        Poly(scene, Solid("#D9EBD0"), "M10 12 L20 10 L22 21 L11 23 Z", Solid("#3E7A3A"));
        Stroke(scene, Solid("#8A5300"), 1, Geometry.Parse("M9 6.5 H17"));
        return scene;
    }

    /// pale plot with a dark dash-dot boundary and four red survey pins at its corners.
    private static Drawing SitePinsIcon()
    {
        var scene = new DrawingGroup();
        Ellipse(scene, Shadow, 16, 28.5, 12, 1.8);
        // The plot is filled without a pen because Poly's pen cannot dash. The dashed outline is
        // added separately over the same path.
        Poly(scene, Solid("#E6F0FA"), "M6 9 L24 5 L27 24 L8 26 Z", null);
        // Dash values also scale with the 1.6 thickness: 6.4 dash, 1.92 gap, 0.96 dot, 1.92 gap.
        var boundary = new Pen(Solid("#0F2740"), 1.6)
        {
            DashStyle = new DashStyle(new[] { 4.0, 1.2, 0.6, 1.2 }, 0),
            LineJoin = PenLineJoin.Round,
        };
        boundary.Freeze();
        scene.Children.Add(new GeometryDrawing(null, boundary, Geometry.Parse("M6 9 L24 5 L27 24 L8 26 Z")));
        // These four points are the plot polygon's vertices, so they must change together with
        // that path.
        foreach (var (px, py) in new[] { (6.0, 9.0), (24.0, 5.0), (27.0, 24.0), (8.0, 26.0) })
            scene.Children.Add(new GeometryDrawing(White, new Pen(Solid("#C8321F"), 1.6),
                new EllipseGeometry(new Point(px, py), 2.4, 2.4)));
        return scene;
    }

    /// white sheet with blue corner brackets around a grey outline.
    private static Drawing FrameIcon()
    {
        var scene = new DrawingGroup();
        Ellipse(scene, Shadow, 16, 28.5, 12, 1.8);
        Poly(scene, White, "M4 7 H28 V25 H4 Z", Edge);
        // Each subpath is one L-shaped bracket hugging a corner of the sheet.
        Stroke(scene, Solid("#1B5EA6"), 2, Geometry.Parse("M4 12 V7 H9 M23 7 H28 V12 M28 20 V25 H23 M9 25 H4 V20"));
        Stroke(scene, Solid("#8A9AAB"), 1, Geometry.Parse("M9 13 L18 12 L20 19 L10 20 Z"));
        return scene;
    }

    // -- primitives ----------------------------------------------------

    private static void Stroke(DrawingGroup g, Brush brush, double thickness, Geometry geometry)
    {
        // Round caps and joins soften stroke ends and corners. Stroke widens the drawing's bounds
        // by half the thickness.
        var pen = new Pen(brush, thickness)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
            LineJoin = PenLineJoin.Round,
        };
        pen.Freeze();
        g.Children.Add(new GeometryDrawing(null, pen, geometry));
    }

    /// <summary>
    /// A null edge gives a fill-only shape. When there is an edge, its outline is always 0.9 units
    /// thick.
    /// </summary>
    private static void Poly(DrawingGroup g, Brush fill, string data, Brush edge = null)
    {
        var pen = edge is null ? null : new Pen(edge, 0.9) { LineJoin = PenLineJoin.Round };
        pen?.Freeze();
        g.Children.Add(new GeometryDrawing(fill, pen, Geometry.Parse(data)));
    }

    /// <summary>
    /// (x, y) is the centre and rx, ry are the radii. Builders use a wide, flat ellipse as the
    /// ground shadow.
    /// </summary>
    private static void Ellipse(DrawingGroup g, Brush fill, double x, double y, double rx, double ry)
        => g.Children.Add(new GeometryDrawing(fill, null, new EllipseGeometry(new Point(x, y), rx, ry)));

    private static Brush Solid(string color)
    {
        // ConvertFromString takes "#RRGGBB" or "#AARRGGBB" and throws on a string it cannot parse.
        // The brush is frozen so it can be shared.
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
        brush.Freeze();
        return brush;
    }

    private static Brush Vertical(string top, string bottom)
    {
        // An angle of 90 runs the gradient from top to bottom across the bounding box of whatever
        // shape it fills, so each shape gets the full range.
        var brush = new LinearGradientBrush((Color)ColorConverter.ConvertFromString(top),
            (Color)ColorConverter.ConvertFromString(bottom), 90);
        brush.Freeze();
        return brush;
    }
}
