/*
 * Exposes the ribbon icons: Keys lists icon names, Draw turns a key into a vector drawing, and
 * Bitmap and WithDot turn drawings into frozen bitmaps. Draw first asks Older, a switch over the
 * icons drawn in code in this class. Only if that throws ArgumentException does it consult
 * SvgIcons, and a key that neither source knows still surfaces the original exception. Bitmap
 * scales the 32-unit drawing to the requested size at double resolution. WithDot overlays a red
 * marker on an existing image at that image's pixel density. The remaining methods draw icons that
 * Older sends here, using the shared helpers and brushes.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Obtalix.Ui.Theme;

public static partial class RibbonIcons
{
    /// <summary>
    /// A square from 2 to 30 with corners rounded by arcs of radius 6, used as the background of
    /// the reinforcement edit and delete icons.
    /// </summary>
    const string Tile = "M8 2 H24 A6 6 0 0 1 30 8 V24 A6 6 0 0 1 24 30 H8 A6 6 0 0 1 2 24 V8 A6 6 0 0 1 8 2 Z";
    /// <summary>
    /// Three horizontal and two vertical strokes form a bar grid drawn over Tile.
    /// </summary>
    const string TileMesh = "M6 11 H20 M6 16 H20 M6 21 H17 M9 7 V24 M14 7 V24";

    /// <summary>
    /// Draw does not read this list. Several keys here, such as View3D, CutFill and QuickAnnotate,
    /// have no arm in Older, so Draw can only satisfy them through SvgIcons.
    /// </summary>
    public static readonly IReadOnlyList<string> Keys =
    [
        "ProjectInfo","Library","GridLevel","CopyGridLevel","HideGridLevelLink","SitePlan","VicinityMap","Pond","Contour",
        "View3D","PlanLegend","CutFill","Counter","LibraryAsset","WallTie","WallJoin","WallCornice","WallSweep","CeilingBorder",
        "RoofBorder","RoofCovering","RoofPanel","QuickRoof","QuickStructure","FramingStructure","TrussBuilder","TrussColumn",
        "FloorSlab","PrecastSlab","Topping","RoofStructure","SectionProfile","FootingRebar","FootingRebarBar",
        "FootingRectangular","FootingTriangular","ColumnRebar","BeamRebar","BeamSingle","BeamContinuous","BeamCantilever",
        "SlabRebar","SlabOnBeam","SlabOnGround","ToppingSlab","CantileverSlab","WallRebar","StairRebar","StairStraight",
        "StairLanding","StairStepped","EditReinforcement","DeleteReinforcement","FootingDetail","BeamDetail","DetailLayout",
        "DetailList","BendingDetail","DrawingDetail","RebarBom","FamilyList","Sheets","SheetNumbering",
        "SheetOrganization","Export","ExportPdf","CombinePdf","ExportCad","ExportFamily","PermitDocs","Revise","Tag",
        "TagSetting","QuickAnnotate","Dimension","DoorWindowLegend","TypeMarkColorizer","Information","Cleanup",
        "ScanModel","Quantity","Readiness","Boq","Recipe","Wbs","Cost","AutoWiring","Online","Setup","Feedback"
    ];

    /// <summary>
    /// The drawing is scaled from 32 units to size device-independent units and rendered at twice
    /// that in pixels at 192 DPI. For size 16: scale 0.5, and the bitmap is 32 by 32 pixels but
    /// reports Width 16.
    /// </summary>
    public static BitmapSource Bitmap(string key, int size)
    {
        var visual = new DrawingVisual();
        // The content recorded through the context is committed when it is disposed, so the using
        // block must close before Render.
        using (var context = visual.RenderOpen())
        {
            // Drawings are authored in a 32-unit canvas; scale to the requested pixel size.
            context.PushTransform(new ScaleTransform(size / 32.0, size / 32.0));
            context.DrawDrawing(Draw(key));
        }
        // At 192 DPI, size × 2 pixels cover exactly size units, giving a sharper bitmap at the
        // same layout size.
        var bitmap = new RenderTargetBitmap(size * 2, size * 2, 192, 192, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>
    /// The dot is placed from the icon's own Width and Height, so it scales with the icon. For a
    /// 16-wide icon the red radius is 2.56 and the centre is (13.12, 2.88), and the white ring
    /// behind it is 0.8 wider.
    /// </summary>
    public static BitmapSource WithDot(ImageSource icon)
    {
        var width = icon.Width;
        var height = icon.Height;
        // Scale is pixels per unit: for a bitmap from Bitmap(key, 16), 32 / 16 = 2. Math.Max keeps
        // a zero width from dividing by zero, and other image types default to 2.
        var scale = icon is BitmapSource source ? source.PixelWidth / Math.Max(width, 1) : 2;
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            context.DrawImage(icon, new Rect(0, 0, width, height));
            var radius = width * 0.16;
            // The centre is pulled in from the top right corner by the radius plus 2% of the size,
            // so the ring stays inside the image.
            var center = new Point(width - radius - width * 0.02, radius + height * 0.02);
            context.DrawEllipse(White, null, center, radius + width * 0.05, radius + width * 0.05);
            context.DrawEllipse(Red, null, center, radius, radius);
        }
        // The output has the source's pixel size and a DPI of 96 × scale, so it keeps the source's
        // layout size. For the 16-wide example it is 32 by 32 pixels at 192 DPI.
        var bitmap = new RenderTargetBitmap((int)Math.Round(width * scale), (int)Math.Round(height * scale), 96 * scale, 96 * scale, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return bitmap;
    }

    public static Drawing Draw(string key)
    {
        try
        {
            // The when filter runs only for ArgumentException from Older. If SvgIcons.TryDraw
            // returns false, the filter fails and the original exception keeps propagating to the
            // caller.
            return Older(key);
        }
        catch (ArgumentException) when (SvgIcons.TryDraw(key, out var icon))
        {
            return icon;
        }
    }

    static Drawing Older(string key)
    {
        // BeamRebar and BeamDetail share BeamSingle's drawing, and StairRebar shares
        // StairStraight's. The footing keys pick the two shapes of FootingPlan. Any other key
        // falls through to the ArgumentException that Draw relies on.
        return key switch
        {
            "ProjectInfo" => ProjectInfo(),
            "Library" => Library(),
            "GridLevel" => GridLevel(),
            "SitePlan" => SitePlan(),
            "VicinityMap" => VicinityMap(),
            "Pond" => Pond(),
            "Contour" => Contour(),
            "FamilyList" => FamilyList(),
            "Sheets" => Sheets(),
            "SheetNumbering" => SheetNumbering(),
            "SheetOrganization" => SheetOrganization(),
            "Export" => Export(),
            "CopyGridLevel" => CopyGridLevel(),
            "HideGridLevelLink" => HideGridLevelLink(),
            "ExportPdf" => ExportPdf(),
            "CombinePdf" => CombinePdf(),
            "ExportCad" => ExportCad(),
            "ExportFamily" => ExportFamily(),
            "PermitDocs" => PermitDocs(),
            "Revise" => Revise(),
            "Tag" => Tag(),
            "Dimension" => Dimension(),
            "DoorWindowLegend" => DoorWindowLegend(),
            "WallTie" => WallTie(),
            "WallJoin" => WallJoin(),
            "WallCornice" => WallCornice(),
            "WallSweep" => WallSweep(),
            "CeilingBorder" => CeilingBorder(),
            "RoofBorder" => RoofBorder(),
            "RoofCovering" => RoofCovering(),
            "RoofPanel" => RoofPanel(),
            "QuickRoof" => QuickRoof(),
            "QuickStructure" => QuickStructure(),
            "TrussBuilder" => TrussBuilder(),
            "TrussColumn" => TrussColumn(),
            "FramingStructure" => FramingStructure(),
            "FloorSlab" => FloorSlab(),
            "PrecastSlab" => PrecastSlab(),
            "Topping" => Topping(),
            "RoofStructure" => RoofStructure(),
            "SectionProfile" => SectionProfile(),
            "FootingRebar" => FootingRebar(),
            "FootingRebarBar" => FootingRebarBar(),
            "FootingRectangular" => FootingPlan(false),
            "FootingTriangular" => FootingPlan(true),
            "ColumnRebar" => ColumnRebar(),
            "BeamRebar" or "BeamSingle" or "BeamDetail" => BeamSingle(),
            "BeamContinuous" => BeamContinuous(),
            "BeamCantilever" => BeamCantilever(),
            "SlabRebar" => SlabRebar(),
            "SlabOnBeam" => SlabOnBeam(),
            "SlabOnGround" => SlabOnGround(),
            "ToppingSlab" => ToppingSlab(),
            "CantileverSlab" => CantileverSlab(),
            "WallRebar" => WallRebar(),
            "StairRebar" or "StairStraight" => StairStraight(),
            "StairLanding" => StairLanding(),
            "StairStepped" => StairStepped(),
            "EditReinforcement" => EditReinforcement(),
            "DeleteReinforcement" => DeleteReinforcement(),
            "FootingDetail" => FootingDetail(),
            "DetailList" => DetailList(),
            "BendingDetail" => BendingDetail(),
            "DrawingDetail" => DrawingDetail(),
            "RebarBom" => RebarBom(),
            "DetailLayout" => DetailLayout(),
            "TypeMarkColorizer" => TypeMarkColorizer(),
            "Information" => Information(),
            "Cleanup" => Cleanup(),
            "ScanModel" => ScanModel(),
            "Quantity" => Quantity(),
            "Readiness" => Readiness(),
            "Boq" => Boq(),
            "Recipe" => Recipe(),
            "Wbs" => Wbs(),
            "Cost" => Cost(),
            "AutoWiring" => AutoWiring(),
            "Online" => Online(),
            "Setup" => Setup(),
            "Feedback" => Feedback(),
            _ => throw new ArgumentException("No ribbon icon " + key, nameof(key))
        };
    }

    static Drawing Pond()
    {
        var g = new DrawingGroup();
        Ellipse(g, Shadow, null, 16, 28.5, 13, 2.2);
        // The layered diamonds are earth, a grass surface, and two excavation levels that step
        // inward. The water diamond and a small highlight sit at the centre.
        Poly(g, Solid("#8C6B43"), "M2 17 L16 10 L30 17 L16 24 Z", Edge);
        Poly(g, Solid("#B7D98B"), "M2 15.5 L16 8.5 L30 15.5 L16 22.5 Z", Edge);
        Poly(g, Solid("#C9A877"), "M6 15.5 L16 10.5 L26 15.5 L16 20.5 Z", Edge);
        Poly(g, Solid("#A98557"), "M9 16 L16 12.5 L23 16 L16 19.5 Z", Edge);
        Poly(g, Blue, "M11.5 16.5 L16 14.3 L20.5 16.5 L16 18.7 Z", BlueDark);
        Poly(g, White, "M13.6 16.3 L15.2 15.5 L16 15.9 L14.4 16.7 Z");
        return g;
    }

    static Drawing Contour()
    {
        var g = new DrawingGroup();
        Ellipse(g, Shadow, null, 16, 28.5, 13, 2.2);
        Poly(g, Solid("#8C6B43"), "M2 17 L16 10 L30 17 L16 24 Z", Edge);
        Poly(g, Solid("#D8E9C0"), "M2 15.5 L16 8.5 L30 15.5 L16 22.5 Z", Edge);
        // Three nested closed curves form the contours. The middle one is darker and heavier, like
        // an index contour.
        g.Children.Add(new GeometryDrawing(null, Pen(Solid("#8C6B43"), 0.8), Geometry.Parse("M5.5 15.6 C8 12.4 13 10.6 17 11.2 C22 11.8 27 13.6 26.4 15.8 C25.8 18.4 20 20.6 15.4 20.4 C10.6 20.2 4 18.6 5.5 15.6 Z")));
        g.Children.Add(new GeometryDrawing(null, Pen(Solid("#5E4428"), 1.5), Geometry.Parse("M9 15.6 C10.6 13.6 14 12.6 16.8 12.9 C20.4 13.3 23.4 14.4 23 15.9 C22.6 17.6 19 18.8 15.8 18.7 C12.4 18.6 7.8 17.4 9 15.6 Z")));
        g.Children.Add(new GeometryDrawing(null, Pen(Solid("#8C6B43"), 0.8), Geometry.Parse("M12.6 15.7 C13.6 14.6 15.4 14.3 16.8 14.5 C18.6 14.7 19.8 15.2 19.6 15.9 C19.4 16.8 17.6 17.2 16 17.2 C14.2 17.1 11.8 16.6 12.6 15.7 Z")));
        // The small blue box with a white bar is a label in the upper right corner.
        Poly(g, Blue, "M20 3 h10 v5 h-10 Z", BlueDark);
        Poly(g, White, "M21.5 5 h7 v1 h-7 Z");
        return Frozen(g);
    }

    static Drawing ProjectInfo()
    {
        var g = new DrawingGroup();
        Ellipse(g, Shadow, null, 15, 28.5, 10, 2.2);
        Poly(g, Left, "M4 11 L14 16 L14 28 L4 23 Z");
        Poly(g, Right, "M14 16 L24 11 L24 23 L14 28 Z");
        Poly(g, Top, "M4 11 L14 6 L24 11 L14 16 Z");
        // Two window rows at y 17 and 21.5. Each window follows the slope of its face: for y 17
        // the first window runs through (6, 14), (8.5, 15.2), (8.5, 17.4) and (6, 16.2). Invariant
        // keeps the dot when 21.5 produces fractions.
        foreach (var y in new[] { 17.0, 21.5 })
        {
            Poly(g, BlueLight, FormattableString.Invariant($"M6 {y - 3} L8.5 {y - 1.8} L8.5 {y + 0.4} L6 {y - 0.8} Z"), null);
            Poly(g, BlueLight, FormattableString.Invariant($"M10 {y - 1} L12.5 {y + 0.2} L12.5 {y + 2.4} L10 {y + 1.2} Z"), null);
            Poly(g, BlueLight, FormattableString.Invariant($"M16 {y + 0.2} L18.5 {y - 1} L18.5 {y + 1.2} L16 {y + 2.4} Z"), null);
            Poly(g, BlueLight, FormattableString.Invariant($"M20 {y - 1.8} L22.5 {y - 3} L22.5 {y - 0.8} L20 {y + 0.4} Z"), null);
        }
        Outline(g, "M4 11 L14 6 L24 11 L24 23 L14 28 L4 23 Z M4 11 L14 16 L24 11 M14 16 L14 28");
        // The badge's white bar and dot form an information mark at the badge centre.
        Badge(g, Blue, 23.5, 23.5);
        Poly(g, White, "M22.7 22.6 h1.6 v5 h-1.6 Z", null);
        Ellipse(g, White, null, 23.5, 20.6, 0.95, 0.95);
        return Frozen(g);
    }

    static Drawing Library()
    {
        var g = new DrawingGroup();
        Ellipse(g, Shadow, null, 16, 28.5, 11, 2.2);
        Poly(g, Left, "M4 14 L16 19.5 L16 28 L4 22.5 Z");
        Poly(g, Right, "M16 19.5 L28 14 L28 22.5 L16 28 Z");
        // The dark blue sides and the blue top form the lid over the grey box. The outlines come
        // after all faces so they cover the seams.
        Poly(g, BlueDark, "M3 12 L16 18 L16 20.5 L3 14.5 Z");
        Poly(g, BlueDark, "M16 18 L29 12 L29 14.5 L16 20.5 Z");
        Poly(g, Blue, "M3 12 L16 6 L29 12 L16 18 Z");
        Poly(g, Paper, "M7 18.5 L12.5 21 L12.5 24 L7 21.5 Z", Edge);
        Poly(g, Solid("#5B6773"), "M19.5 22.5 L24.5 20.2 L24.5 21.4 L19.5 23.7 Z", null);
        Outline(g, "M4 14.5 L4 22.5 L16 28 L28 22.5 L28 14.5 M16 20.5 L16 28");
        Outline(g, "M3 12 L16 6 L29 12 L29 14.5 L16 20.5 L3 14.5 Z M3 12 L16 18 L29 12 M16 18 L16 20.5");
        return Frozen(g);
    }

    static Drawing GridLevel()
    {
        var g = new DrawingGroup();
        foreach (var row in new[] { 17.0, 25.0 })
        {
            // The row values are whole numbers, so the plain interpolations print no decimal
            // separator. Each level line ends in a gold diamond at x 24 to 31.
            g.Children.Add(new GeometryDrawing(null, Pen(Solid("#5B6773"), 1.3), Geometry.Parse($"M2 {row} H24")));
            Poly(g, Gold, $"M24 {row} L27.5 {row - 3} L31 {row} L27.5 {row + 3} Z", Edge);
        }
        var guide = Pen(BlueDark, 1.2);
        // Pen returns a frozen pen, so it is cloned before the 3-on, 1.6-off dash is set, and then
        // frozen again.
        guide = guide.Clone();
        guide.DashStyle = new DashStyle(new[] { 3.0, 1.6 }, 0);
        guide.Freeze();
        foreach (var column in new[] { 7.0, 18.0 })
        {
            g.Children.Add(new GeometryDrawing(null, guide, Geometry.Parse($"M{column} 10.5 V30")));
            // Each grid bubble has an offset shadow, a blue circle of radius 4.2 and a translucent
            // highlight, above its dashed line.
            Ellipse(g, Shadow, null, column + 0.5, 6.8, 4.4, 4.4);
            Ellipse(g, Blue, Edge, column, 6, 4.2, 4.2);
            Ellipse(g, Solid("#40FFFFFF"), null, column - 1, 4.6, 2.4, 1.4);
        }
        return Frozen(g);
    }

    static Drawing CopyGridLevel()
    {
        var g = new DrawingGroup();
        // The faded copy is scaled by 0.75 and moved 1 up and left; the full copy is scaled by
        // 0.72 and moved to (9, 8). For example, the canvas corner (32, 32) maps to (23, 23) in
        // the first and (32.04, 32.04) in the second.
        var source = new DrawingGroup { Opacity = 0.45, Transform = new MatrixTransform(0.75, 0, 0, 0.75, -1, -1) };
        source.Children.Add(GridLevel());
        g.Children.Add(source);

        var target = new DrawingGroup { Transform = new MatrixTransform(0.72, 0, 0, 0.72, 9, 8) };
        target.Children.Add(GridLevel());
        g.Children.Add(target);

        var pen = new Pen(BlueDark, 1.4) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
        // The arrow from (8, 26) to (13, 26) points from the faded copy toward the full one.
        g.Children.Add(new GeometryDrawing(null, pen, Geometry.Parse("M8 26 L13 26 M11 24 L13 26 L11 28")));
        return Frozen(g);
    }

    static Drawing HideGridLevelLink()
    {
        var g = new DrawingGroup();
        g.Children.Add(GridLevel());
        // A white rounded box in the lower right holds an eye shape, and a red slash across it is
        // drawn last.
        g.Children.Add(new GeometryDrawing(White, Pen(Edge, 0.8), new RectangleGeometry(new Rect(17, 17, 14, 14), 3, 3)));
        Poly(g, BlueLight, "M19 24 Q24 19 29 24 Q24 29 19 24 Z", BlueDark);
        Ellipse(g, BlueDark, null, 24, 24, 1.8, 1.8);
        g.Children.Add(new GeometryDrawing(null, Pen(Red, 1.5), Geometry.Parse("M19.5 28.5 L28.5 19.5")));
        return Frozen(g);
    }

    static Drawing DoorWindowLegend()
    {
        var g = new DrawingGroup();
        Ellipse(g, Shadow, null, 16, 29, 12, 2.2);
        // The two wall planes meet along x 16. Each gets two glazed panels, and a thin divider
        // runs through the upper one.
        Poly(g, Left, "M4 10 L16 4 L16 25 L4 29 Z", Edge);
        Poly(g, Right, "M16 4 L28 10 L28 29 L16 25 Z", Edge);
        // Window symbol.
        Poly(g, BlueLight, "M6.5 11.5 L13.5 8 L13.5 16 L6.5 19.5 Z", Edge);
        Poly(g, BlueLight, "M6.5 21.5 L13.5 18.2 L13.5 23.6 L6.5 26.6 Z", Edge);
        Outline(g, "M10 9.8 L10 17.8", 0.7);
        // Door leaf on the other wall plane.
        Poly(g, BlueLight, "M18.5 8 L25.5 11.5 L25.5 19.5 L18.5 16 Z", Edge);
        Poly(g, BlueLight, "M18.5 18.2 L25.5 21.5 L25.5 26.6 L18.5 23.6 Z", Edge);
        Outline(g, "M22 9.8 L22 17.8", 0.7);
        return Frozen(g);
    }

    static Drawing WallTie()
    {
        var g = new DrawingGroup();
        var metal = Vertical("#86D0C5", "#3E9C8F");
        Ellipse(g, Shadow, null, 16, 29, 12, 1.8);
        // Isometric wall block.
        Poly(g, Left, "M4 12 L24 5 L24 22 L4 29 Z", Edge);
        Poly(g, Top, "M4 12 L24 5 L26.5 6.3 L6.5 13.3 Z", Edge);
        Poly(g, Right, "M24 5 L26.5 6.3 L26.5 23.3 L24 22 Z", Edge);
        // The tie stands proud of the wall faces on gold shoulders.
        Poly(g, Gold, "M9 10.25 L10.6 9.7 L10.6 26.7 L9 27.25 Z", Edge);
        Poly(g, Gold, "M18.4 6.96 L20 6.4 L20 23.4 L18.4 23.96 Z", Edge);
        // Tie plates across the wall face.
        Poly(g, metal, "M9 13.8 L20 9.95 L20 11.6 L9 15.45 Z", Edge);
        Poly(g, metal, "M9 20.6 L20 16.75 L20 18.4 L9 22.25 Z", Edge);
        Poly(g, BlueLight, "M10.6 14.9 L18.4 12.17 L18.4 17.3 L10.6 20.03 Z", Edge);
        Outline(g, "M14.5 13.53 L14.5 18.66", 0.6);
        return Frozen(g);
    }

    static Drawing WallJoin()
    {
        var g = new DrawingGroup();
        var wall = Vertical("#F4F1EA", "#D9D3C6");
        var concrete = Vertical("#E7926F", "#B8553A");
        Ellipse(g, Shadow, null, 14, 29.5, 11, 1.6);
        // The layers go back to front: the rear wall, the concrete join, its top, the front wall
        // and its top. Each later layer covers the previous one's edge.
        Poly(g, wall, "M9 9 L21 4 L21 22 L9 27 Z", Edge);
        Poly(g, concrete, "M6.5 11 L18.5 6 L18.5 24 L6.5 29 Z", Edge);
        Poly(g, Top, "M6.5 11 L18.5 6 L21 4 L9 9 Z", Edge);
        Poly(g, wall, "M3 12.5 L15 7.5 L15 25.5 L3 30.5 Z", Edge);
        Poly(g, Top, "M3 12.5 L15 7.5 L18.5 6 L6.5 11 Z", Edge);
        var green = Solid("#BFE6C1");
        // The green square and the green circle overlapping its lower right corner form the badge
        // in the upper right.
        g.Children.Add(new GeometryDrawing(green, Pen(Solid("#2E8B3E"), 1.1), new RectangleGeometry(new Rect(19.5, 2.5, 8, 8), 1, 1)));
        g.Children.Add(new GeometryDrawing(Green, Pen(Solid("#1F6B2C"), 1.1), new EllipseGeometry(new Point(26, 10.5), 4.6, 4.6)));
        return Frozen(g);
    }
}
