/*
 * Builds small WPF vector icons for the column reinforcement options. Each public method makes a
 * new DrawingGroup and adds filled outlines, stroked paths and dots through Fill, Stroke and Dots,
 * all drawn from path-markup strings in the picture's own units. Picture then freezes the group
 * and wraps it in an Image of the requested size. The only shared state is the static colours;
 * brushes, pens and groups are created anew on every call, so no two pictures share a drawing.
 * Later children paint over earlier ones, so the order of calls inside a method sets which shape
 * sits on top.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Obtalix.Ui;

// Small vector pictures for the column reinforcement options: main bars in
// blue, ties in orange, cross-ties in green, dowels in purple.
public static class ColumnRebarPictures
{
    /// <summary>
    /// Main, Tie, Cross and Dowel are public and readable from outside the class; the three private
    /// colours shade concrete, outlines and the ground or blocking.
    /// </summary>
    public static readonly Color Main = Color.FromRgb(27, 94, 166);
    public static readonly Color Tie = Color.FromRgb(217, 138, 43);
    public static readonly Color Cross = Color.FromRgb(46, 158, 91);
    public static readonly Color Dowel = Color.FromRgb(142, 68, 173);
    private static readonly Color Concrete = Color.FromRgb(227, 232, 238);
    private static readonly Color Edge = Color.FromRgb(122, 136, 150);
    private static readonly Color Ground = Color.FromRgb(201, 210, 220);

    /// <summary>
    /// A key that matches no case adds nothing to the group, and the method still returns an Image.
    /// Width is 0.8 of size, so the default 40 gives a 32 by 40 picture.
    /// </summary>
    public static UIElement Category(string key, double size = 40)
    {
        var g = new DrawingGroup();
        switch (key)
        {
            case "preset":
                // An open book: two pages meet at x 16, with text lines on each page and a ribbon
                // in the tie colour.
                Fill(g, Color.FromRgb(228, 238, 249), Edge, "M5 6 H15 Q16 6 16 8 V38 Q15 36 13 36 H5 Z");
                Fill(g, Color.FromRgb(228, 238, 249), Edge, "M27 6 H17 Q16 6 16 8 V38 Q17 36 19 36 H27 Z");
                Stroke(g, Main, 1.2, "M8 12 H13 M8 16 H13 M8 20 H12 M19 12 H24 M19 16 H24 M19 20 H23");
                Fill(g, Tie, Tie, "M20 26 h5 v9 l-2.5 -2 l-2.5 2 Z");
                break;
            case "section":
                // A square section and a round section, each with four bars, and two light
                // outlines of an L and a T shape.
                Fill(g, Concrete, Edge, "M3 6 H17 V20 H3 Z");
                Dots(g, Main, 1.5, (6, 9), (14, 9), (6, 17), (14, 17));
                // The circle is added directly because Fill only takes path markup; it uses the
                // same 0.8 edge pen as Fill.
                g.Children.Add(new GeometryDrawing(new SolidColorBrush(Concrete), new Pen(new SolidColorBrush(Edge), .8),
                    new EllipseGeometry(new Point(23, 31), 7, 7)));
                Dots(g, Main, 1.4, (23, 26.5), (27.5, 31), (23, 35.5), (18.5, 31));
                Fill(g, Color.FromRgb(242, 244, 247), Color.FromRgb(176, 186, 198), "M20 6 H29 V10 H24 V20 H20 Z");
                Fill(g, Color.FromRgb(242, 244, 247), Color.FromRgb(176, 186, 198), "M3 26 H15 V29 H11 V38 H7 V29 H3 Z");
                break;
            case "cover":
                Fill(g, Concrete, Edge, "M3 6 H29 V36 H3 Z");
                // The brush is null, so only the dashed red outline draws. Its dash array of 2 and
                // 1.5 is in multiples of the pen width.
                g.Children.Add(new GeometryDrawing(null,
                    new Pen(new SolidColorBrush(Color.FromRgb(208, 69, 58)), 1.1)
                    { DashStyle = new DashStyle(new[] { 2.0, 1.5 }, 0) }, Geometry.Parse("M8 11 H24 V31 H8 Z")));
                Stroke(g, Tie, 1.6, "M9.5 12.5 H22.5 V29.5 H9.5 Z");
                // A red dimension from the concrete face at x 3 to the dashed line at x 8, with
                // end ticks at both ends.
                Stroke(g, Color.FromRgb(208, 69, 58), .9, "M3 21 H8 M3 19.5 V22.5 M8 19.5 V22.5");
                break;
            case "splice":
                Fill(g, Concrete, Edge, "M9 2 H23 V40 H9 Z");
                Stroke(g, Color.FromRgb(154, 168, 182), .8, "M6 20 H26");
                // The two bars overlap between y 12 and 30, and the red dimension at x 27 spans
                // exactly that overlap.
                Stroke(g, Main, 2.2, "M14 40 V12 M18 30 V2");
                Stroke(g, Color.FromRgb(208, 69, 58), .9, "M27 12 V30 M25.5 12 H28.5 M25.5 30 H28.5");
                break;
            case "shape":
                // An isometric block: the top face, a darker left face, then the right face.
                Fill(g, Concrete, Edge, "M8 12 L18 8 L26 12 L16 16 Z");
                Fill(g, Color.FromRgb(207, 215, 224), Edge, "M8 12 L16 16 L16 38 L8 34 Z");
                Fill(g, Concrete, Edge, "M16 16 L26 12 L26 34 L16 38 Z");
                // A vertical double arrow beside the block; each l segment draws one arrowhead
                // stroke from an end point.
                Stroke(g, Main, .9, "M4 12 V34 M4 12 l-1.5 2 M4 12 l1.5 2 M4 34 l-1.5 -2 M4 34 l1.5 -2");
                break;
            case "main":
                Column(g);
                // Three bars run the full height of the column outline drawn by Column, which
                // spans x 8 to 24.
                Stroke(g, Main, 2.2, "M11 4 V38 M16 4 V38 M21 4 V38");
                break;
            case "ties":
                Column(g);
                // Ties are 3 units apart near both ends and 8 apart in the middle, showing closer
                // spacing at the ends.
                Stroke(g, Tie, 1.6, "M8 8 H24 M8 11 H24 M8 14 H24 M8 22 H24 M8 30 H24 M8 33 H24 M8 36 H24");
                Stroke(g, Main, 1.2, "M10 6 V40 M22 6 V40");
                break;
            case "cross":
                Fill(g, Concrete, Edge, "M4 8 H28 V32 H4 Z");
                Stroke(g, Tie, 1.8, "M7 11 H25 V29 H7 Z");
                Stroke(g, Cross, 1.8, "M16 11 V29 M7 20 H25");
                // Eight bars, three on the top and bottom rows and one at mid-height on each side,
                // where the cross-ties meet the tie.
                Dots(g, Main, 1.8, (9, 13), (16, 13), (23, 13), (9, 27), (16, 27), (23, 27), (9, 20), (23, 20));
                break;
            case "summary":
                Fill(g, Color.FromRgb(247, 249, 252), Edge, "M4 3 H28 V39 H4 Z");
                Stroke(g, Main, 1.6, "M9 9 V22 M13 9 V22");
                Stroke(g, Tie, 1.2, "M7.5 12 H14.5 M7.5 16 H14.5 M7.5 20 H14.5");
                Stroke(g, Tie, 1.4, "M18 9 H25 V16 H18 Z");
                Stroke(g, Color.FromRgb(154, 168, 182), 1, "M8 27 H24 M8 31 H24 M8 35 H20");
                break;
            case "dowels":
                Fill(g, Ground, Edge, "M2 26 H30 V38 H2 Z");
                Fill(g, Concrete, Edge, "M10 4 H22 V26 H10 Z");
                Stroke(g, Dowel, 2.2, "M12.5 35 V16 M19.5 35 V16");
                Stroke(g, Main, 1.2, "M14 4 V24 M18 4 V24");
                break;
        }
        return Picture(g, size * .8, size);
    }

    // The bar end options at the top or the bottom of the column: bars
    // lapped on, bent over, or stopped short.
    public static UIElement End(bool top, string kind, double size = 44)
    {
        var g = new DrawingGroup();
        string main;
        if (top)
        {
            Fill(g, Concrete, Edge, "M8 14 H24 V40 H8 Z");
            Fill(g, Color.FromRgb(242, 244, 247), Edge, "M8 2 H24 V14 H8 Z");
            // Top end: lap runs the bars up to y 4 into the lighter block above. Bend turns each
            // bar inward at y 17, so the two legs cross. Any other kind stops the bars at y 17,
            // just under the concrete top at 14.
            main = kind switch { "lap" => "M12 40 V4 M20 40 V4", "bend" => "M12 40 V17 H18 M20 40 V17 H14", _ => "M12 40 V17 M20 40 V17" };
        }
        else
        {
            Fill(g, Concrete, Edge, "M8 2 H24 V28 H8 Z");
            Fill(g, Ground, Edge, "M2 28 H30 V40 H2 Z"); // the blocking
            // Bottom end: lap runs the bars down to y 38 into the blocking, which starts at 28.
            // Bend turns them outward at y 36, and any other kind stops them at 25, above the
            // blocking.
            main = kind switch { "lap" => "M12 2 V38 M20 2 V38", "bend" => "M12 2 V36 H5 M20 2 V36 H27", _ => "M12 2 V25 M20 2 V25" };
        }
        Stroke(g, Main, 2.2, main);
        return Picture(g, size * .8, size);
    }

    // The cross-bar picture: the section with its ties, the cross-bars and
    // the main bars. way is h, b or both.
    public static UIElement CrossWay(string way, double size = 40)
    {
        var g = new DrawingGroup();
        Fill(g, Concrete, Edge, "M4 4 H36 V36 H4 Z");
        Stroke(g, Tie, 1.8, "M8 8 H32 V32 H8 Z");
        // h draws the vertical cross-bar and b the horizontal one. Any other value draws neither,
        // leaving the section, tie and bars.
        if (way == "h" || way == "both") Stroke(g, Cross, 2.0, "M20 8 V32");
        if (way == "b" || way == "both") Stroke(g, Cross, 2.0, "M8 20 H32");
        Dots(g, Main, 2.0, (11, 11), (20, 11), (29, 11), (11, 29), (20, 29), (29, 29), (11, 20), (29, 20));
        return Picture(g, size, size);
    }

    // The cross-bar position options, the section with the bar drawn the
    // way each option places it: all around, as a diamond, two stirrups.
    public static UIElement CrossKind(string kind, double size = 40)
    {
        var g = new DrawingGroup();
        Fill(g, Concrete, Edge, "M4 4 H36 V36 H4 Z");
        // Any kind other than diamond or two falls to the single tie of the default case.
        switch (kind)
        {
            case "diamond":
                Stroke(g, Tie, 1.8, "M8 8 H32 V32 H8 Z");
                Stroke(g, Cross, 1.8, "M20 9 L31 20 L20 31 L9 20 Z");
                break;
            case "two":
                Stroke(g, Tie, 1.6, "M8 8 H23 V32 H8 Z");
                // The second tie overlaps the first between x 17 and 23, so the two stirrups share
                // the middle bars.
                Stroke(g, Tie, 1.6, "M17 9.5 H32 V30.5 H17 Z");
                break;
            default:
                Stroke(g, Tie, 1.8, "M8 8 H32 V32 H8 Z");
                break;
        }
        // Two stirrups leave no bars at mid-height on the sides, so only six dots are drawn.
        // Writing the first pair as 11.0 makes each array's element type (double, double), which
        // matches Dots.
        Dots(g, Main, 2.0, kind == "two"
            ? new[] { (11.0, 11.0), (20, 11), (29, 11), (11, 29), (20, 29), (29, 29) }
            : new[] { (11.0, 11.0), (20, 11), (29, 11), (11, 29), (20, 29), (29, 29), (11, 20), (29, 20) });
        return Picture(g, size, size);
    }

    // The splice position scheme: a column through a floor slab. cont runs
    // the bars through, mid laps them higher up, otherwise the lap sits just
    // above the slab; the red line marks the lap length.
    public static UIElement SpliceAt(string at, double size = 40)
    {
        var g = new DrawingGroup();
        Fill(g, Concrete, Edge, "M10 2 H30 V60 H10 Z");
        // The slab is drawn after the column, so it covers the column across its full width.
        Fill(g, Color.FromRgb(238, 241, 245), Color.FromRgb(154, 168, 182), "M2 28 H38 V33 H2 Z");
        switch (at)
        {
            case "cont":
                Stroke(g, Main, 2.2, "M16 2 V60 M24 2 V60");
                break;
            case "mid":
                Stroke(g, Main, 2.2, "M16 60 V20 M24 60 V20");
                // The upper bars are drawn in another blue and 2.5 units to the right, so they
                // show beside the lower bars rather than on top of them.
                Stroke(g, Color.FromRgb(94, 124, 156), 2.2, "M18.5 2 V12 M26.5 2 V12 M18.5 12 V22 M26.5 12 V22");
                Stroke(g, Color.FromRgb(208, 69, 58), 1, "M33 12 V20");
                break;
            default:
                Stroke(g, Main, 2.2, "M16 60 V44 M24 60 V44 M16 44 V36 M24 44 V36");
                Stroke(g, Color.FromRgb(94, 124, 156), 2.2, "M18.5 2 V33 M26.5 2 V33");
                Stroke(g, Color.FromRgb(208, 69, 58), 1, "M33 33 V44");
                break;
        }
        return Picture(g, size * .66, size);
    }

    // The lap kinds: straight bars side by side, a coupler, or a cranked bar.
    public static UIElement LapKind(string kind, double size = 40)
    {
        var g = new DrawingGroup();
        var upper = Color.FromRgb(94, 124, 156);
        switch (kind)
        {
            case "straight":
                Stroke(g, Main, 2.6, "M14 58 V16");
                Stroke(g, upper, 2.6, "M19 40 V2");
                break;
            case "coupler":
                Stroke(g, Main, 2.6, "M16 58 V32");
                Stroke(g, upper, 2.6, "M16 28 V2");
                // The coupler is drawn last, so it covers the gap between y 28 and 32 where the
                // two bar ends meet.
                Fill(g, Color.FromRgb(154, 168, 182), Color.FromRgb(74, 85, 96), "M12 26 H20 V34 H12 Z");
                break;
            default:
                // The lower bar cranks from x 19 to x 14 between y 44 and 38, then runs beside the
                // upper bar, which stays at x 19.
                Stroke(g, Main, 2.6, "M19 58 V44 L14 38 V16");
                Stroke(g, upper, 2.6, "M19 40 V2");
                break;
        }
        return Picture(g, size * .6, size);
    }

    // The dowel placement scheme: the concrete section with the dowels
    // posted around it, straight out or diagonally at the corners.
    public static UIElement DowelPlan(string kind, double size = 46)
    {
        var g = new DrawingGroup();
        Fill(g, Concrete, Edge, "M14 14 H34 V34 H14 Z");
        // Dowels start at the bar centres and are drawn before the dots, so the bars cover their
        // inner ends. Diagonal sends the corner dowels out at 45 degrees; any other kind sends
        // every side bar straight out.
        Stroke(g, Dowel, 1.8, kind == "diagonal"
            ? "M17 17 L7 7 M31 17 L41 7 M17 31 L7 41 M31 31 L41 41 M17 24 H5 M31 24 H43 M24 17 V5 M24 31 V43"
            : "M17 17 H5 M17 24 H5 M17 31 H5 M31 17 H43 M31 24 H43 M31 31 H43 M24 17 V5 M24 31 V43");
        Dots(g, Main, 1.8, (17, 17), (24, 17), (31, 17), (17, 24), (31, 24), (17, 31), (24, 31), (31, 31));
        return Picture(g, size, size);
    }

    /// <summary>
    /// A closed tie with rounded corners, both hook ends turned in at 45 degrees near the top-left
    /// corner, and a red arc marking the bend.
    /// </summary>
    public static UIElement TieShape(double size = 96)
    {
        var g = new DrawingGroup();
        Stroke(g, Color.FromRgb(74, 85, 96), 3.2, "M10 6 H50 Q54 6 54 10 V50 Q54 54 50 54 H10 Q6 54 6 50 V10 Q6 6 10 6 Z");
        Stroke(g, Color.FromRgb(74, 85, 96), 3.2, "M12 6 L20 14 M6 12 L14 20");
        Stroke(g, Color.FromRgb(208, 69, 58), 1, "M24 22 A6 6 0 0 0 18 16");
        return Picture(g, size, size);
    }

    /// <summary>
    /// A bar cranked just above a slab with an upper bar beside it; the red dimension from y 10 to
    /// 44 marks the lap.
    /// </summary>
    public static UIElement Lap(double size = 96)
    {
        var g = new DrawingGroup();
        Fill(g, Color.FromRgb(238, 241, 245), Color.FromRgb(154, 168, 182), "M4 40 H56 V50 H4 Z");
        Stroke(g, Main, 3, "M31 78 V62 L27 50 V10");
        Stroke(g, Color.FromRgb(94, 124, 156), 3, "M31 46 V2");
        Stroke(g, Color.FromRgb(208, 69, 58), 1, "M42 10 V44 M39 10 H45 M39 44 H45");
        return Picture(g, size * .75, size);
    }

    /// <summary>
    /// An L-shaped dowel set into a footing, standing up into the column and bent at y 66 to run
    /// sideways above the blue line at y 68.
    /// </summary>
    public static UIElement DowelL(double size = 96)
    {
        var g = new DrawingGroup();
        Fill(g, Color.FromRgb(238, 241, 245), Color.FromRgb(154, 168, 182), "M4 40 H56 V74 H4 Z");
        Fill(g, Concrete, Edge, "M20 2 H40 V40 H20 Z");
        Stroke(g, Dowel, 3, "M28 8 V66 H46");
        Stroke(g, Color.FromRgb(94, 124, 156), 1.4, "M8 68 H52");
        return Picture(g, size * .75, size);
    }

    /// <summary>
    /// A bar with a bent end; the red dimension marks the straight extension from x 22 to 44, and
    /// the red arc marks the bend.
    /// </summary>
    public static UIElement Hook(double size = 96)
    {
        var g = new DrawingGroup();
        Stroke(g, Color.FromRgb(74, 85, 96), 3.2, "M14 58 V16 Q14 8 22 8 H44");
        Stroke(g, Color.FromRgb(208, 69, 58), 1, "M22 2 H44 M22 0 V4 M44 0 V4 M20 20 A6 6 0 0 1 26 14");
        return Picture(g, size, size);
    }

    // A section with nb bars along the top and bottom faces and nh bars
    // along the sides, corners included; both counts run from 2 to 9.
    public static UIElement Faces(int nb, int nh, double size = 64)
    {
        var g = new DrawingGroup();
        Fill(g, Concrete, Edge, "M4 4 H60 V60 H4 Z");
        Stroke(g, Tie, 1.8, "M9 9 H55 V55 H9 Z"); // the frame lines
        // Clamping first keeps nb - 1 and nh - 1 at least 1, so the divisions below never divide
        // by zero.
        nb = Math.Clamp(nb, 2, 9);
        nh = Math.Clamp(nh, 2, 9);
        var points = new List<(double X, double Y)>();
        // Each j adds one bar on the top row at y 13 and one on the bottom row at y 51, corners
        // included. For nb 3, x comes out as 13, 32 and 51. Writing 38.0 makes the division
        // floating point, so positions are not cut to whole numbers.
        for (int j = 0; j < nb; j++)
        {
            double x = 13 + 38.0 * j / (nb - 1);
            points.Add((x, 13));
            points.Add((x, 51));
        }
        // The side loop skips i = 0 and i = nh - 1 because the corners already came from the rows.
        // For nh 4 it adds y of about 25.67 and 38.33 on both sides, and nh 2 adds none. The total
        // is 2 * nb + 2 * (nh - 2) dots.
        for (int i = 1; i < nh - 1; i++)
        {
            double y = 13 + 38.0 * i / (nh - 1);
            points.Add((13, y));
            points.Add((51, y));
        }
        Dots(g, Main, 2.6, points.ToArray());
        return Picture(g, size, size);
    }

    private static void Column(DrawingGroup g) => Fill(g, Concrete, Edge, "M8 4 H24 V40 H8 Z");

    /// <summary>
    /// Every filled outline gets the same 0.8 wide edge pen.
    /// </summary>
    private static void Fill(DrawingGroup g, Color fill, Color edge, string data)
        => g.Children.Add(new GeometryDrawing(new SolidColorBrush(fill), new Pen(new SolidColorBrush(edge), .8), Geometry.Parse(data)));

    /// <summary>
    /// The brush is null, so open paths are not filled. Round caps and joins soften bar ends and
    /// bends.
    /// </summary>
    private static void Stroke(DrawingGroup g, Color colour, double width, string data)
        => g.Children.Add(new GeometryDrawing(null, new Pen(new SolidColorBrush(colour), width)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
            LineJoin = PenLineJoin.Round
        }, Geometry.Parse(data)));

    /// <summary>
    /// Each point becomes a filled circle of radius r with no outline.
    /// </summary>
    private static void Dots(DrawingGroup g, Color colour, double r, params (double X, double Y)[] at)
    {
        foreach (var (x, y) in at)
            g.Children.Add(new GeometryDrawing(new SolidColorBrush(colour), null, new EllipseGeometry(new Point(x, y), r, r)));
    }

    /// <summary>
    /// Freeze makes the group read-only, so every child must be added before this call.
    /// Stretch.Uniform scales the drawing to fit width and height without changing its aspect
    /// ratio.
    /// </summary>
    private static UIElement Picture(DrawingGroup g, double width, double height)
    {
        g.Freeze();
        return new Image { Source = new DrawingImage(g), Width = width, Height = height, Stretch = Stretch.Uniform };
    }
}
