/*
 * Builds most of the ribbon icons as vector drawings on a 32-unit canvas, with one static method
 * per icon (FootingPlan serves two), plus the small painting helpers they share. Each icon method
 * creates a DrawingGroup and appends GeometryDrawing children back to front, so every later shape
 * paints over the earlier ones. Each method then ends with Frozen, which makes the group read-only
 * and usable from any thread. Pen, Solid and Vertical hand out frozen pens and brushes, so a
 * caller that needs a changed pen clones it first. IsoBox, Gear, Label, Badge, Baht, Sheet and
 * PdfLabel build the repeated parts. Sheet alone returns its group unfrozen, so its callers can
 * keep adding layers before freezing.
 */
using System.Windows;
using System.Windows.Media;

namespace Obtalix.Ui.Theme;

public static partial class RibbonIcons
    {
        static Drawing RoofBorder()
        {
            var group = new DrawingGroup();
            // One gradient brush is shared by both fascia strips, so the two slopes shade alike.
            // The dark roof face goes in first so the strips cover its edges.
            var board = Vertical("#C9B8A0", "#9E8C74");
            Poly(group, Vertical("#5A6270", "#3C434E"), "M3 13 L19 6 L29 15 L13 23 Z", Edge);
            Poly(group, board, "M2 12 L19 4.6 L20 6.6 L3 14 Z", Edge);
            Poly(group, board, "M19 4.6 L30 14.4 L29 16 L18.4 6.6 Z", Edge);
            // Green border marker.
            Ellipse(group, Green, Edge, 24, 24, 5.5, 5.5);
            // The white plus uses strokes from 21.2 to 26.8, which is 2.8 either side of the badge
            // centre (24, 24). This keeps it well inside the 5.5 radius of the green circle drawn
            // just before.
            group.Children.Add(new GeometryDrawing(null, Pen(White, 1.6),
                Geometry.Parse("M24 21.2 V26.8 M21.2 24 H26.8")));
            return Frozen(group);
        }

        static Drawing RoofPanel()
        {
            var group = new DrawingGroup();
            // The panel is a 26 by 22 rectangle at (3, 5) with corners rounded by 2. The gradient
            // fill runs dark toward the bottom and has a thin dark border.
            group.Children.Add(new GeometryDrawing(
                Vertical("#8A909A", "#5E646E"), Pen(Solid("#3C434E"), 0.8),
                new RectangleGeometry(new Rect(3, 5, 26, 22), 2, 2)));
            // Horizontal lines at y 12 and 19 split the panel into three courses. The vertical
            // joints sit at x 10 and 19 in the top and bottom courses and at 6, 15 and 24 in the
            // middle one, so joints in neighbouring courses never line up.
            group.Children.Add(new GeometryDrawing(null, Pen(Solid("#454B55"), 1.4),
                Geometry.Parse("M3 12 H29 M3 19 H29 M10 5 V12 M19 5 V12 M6 12 V19 M15 12 V19 M24 12 V19 M10 19 V27 M19 19 V27")));
            return Frozen(group);
        }

        static Drawing RoofCovering()
        {
            var group = new DrawingGroup();
            // The trapezoid is the roof body and the small triangle on the next line is a ridge
            // face under its top edge. Both come before the gold trim so the trim covers their
            // outlines.
            Poly(group, Vertical("#7A808A", "#4E545E"), "M3 24 L12 10 L20 10 L29 24 Z", Edge);
            Poly(group, Vertical("#8A909A", "#646A74"), "M12 10 L20 10 L16 14 Z", Edge);
            var gold = Solid("#F2A33A");
            // The gold trim follows the two slopes and the ridge but not the base. It is inset
            // half a unit from the polygon corners, and round caps and joins keep its 3.2-wide
            // ends smooth.
            group.Children.Add(new GeometryDrawing(null,
                new Pen(gold, 3.2) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round },
                Geometry.Parse("M3.5 23.5 L12 10 L20 10 L28.5 23.5")));
            // Short darker ticks cross the gold trim in pairs, one tick on each slope and two on
            // the ridge, drawn at 0.8 so they read as seams on top of the wider trim.
            group.Children.Add(new GeometryDrawing(null, new Pen(Solid("#C9781E"), 0.8),
                Geometry.Parse("M6 19.5 L8 20.5 M8.6 15.4 L10.6 16.4 M14 8.6 V11.4 M17.5 8.6 V11.4 M25.9 19.5 L23.9 20.5 M23.3 15.4 L21.3 16.4")));
            return Frozen(group);
        }

        static Drawing QuickRoof()
        {
            var group = new DrawingGroup();
            // The flat translucent ellipse near the bottom edge is the ground shadow that most
            // icons start with. It comes first so everything else sits over it.
            Ellipse(group, Shadow, null, 14, 28.5, 12, 1.8);
            var roof = Solid("#3C434E");
            // The dark strip is the roof base edge. The three gradient faces that follow sit on
            // top of it and meet along the shared edge from (16.2, 25) to (16.2, 12).
            Poly(group, roof, "M2.34 17 L16.2 25 L24.86 20 L24.86 21.4 L16.2 26.4 L2.34 18.4 Z", Edge);
            Poly(group, Vertical("#9AA0AA", "#6E747E"), "M11 12 L24.86 20 L16.2 12 L11 9 Z", Edge);
            Poly(group, Vertical("#8A909A", "#5E646E"), "M2.34 17 L16.2 25 L16.2 12 L11 9 Z", Edge);
            Poly(group, Vertical("#6E747E", "#4A505A"), "M24.86 20 L16.2 25 L16.2 12 Z", Edge);
            // Thin dark lines across the two front faces mark courses of roofing. They run
            // parallel to the roof's lower edges.
            group.Children.Add(new GeometryDrawing(null, Pen(Solid("#3C434E"), 0.7),
                Geometry.Parse("M5.23 14.33 L16.2 20.67 L21.97 17.33 M8.11 11.67 L16.2 16.33 L19.09 14.67")));
            // The gold stroke traces the eaves, the hip and the ridge line with rounded joins. It
            // is drawn after the faces so it sits on their edges.
            group.Children.Add(new GeometryDrawing(null,
                new Pen(Solid("#F2A33A"), 2.2) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round },
                Geometry.Parse("M2.6 16.8 L11 9 L16.2 12 L16.2 24.6 M16.2 12 L24.6 19.8")));
            // The gold bolt with a darker edge is drawn last so it overlaps the roof. The same
            // path and colours recur in QuickStructure, FramingStructure and a variant in
            // SheetNumbering.
            Poly(group, Gold, "M25 1.5 L19.5 10 H23.5 L21 17.5 L28.5 7.5 H24.5 L27.5 1.5 Z", Solid("#B36A12"));
            return Frozen(group);
        }

        static Drawing CeilingBorder()
        {
            var group = new DrawingGroup();
            // The three faces form a box seen from above: a light blue top diamond and two wall
            // faces that meet along x 16. The band on the next polygons follows the top edges.
            Poly(group, Vertical("#EAF2FB", "#C9DCF2"), "M3 6 L16 2 L29 6 L16 10 Z", Edge);
            Poly(group, Vertical("#F4F1EA", "#D9D3C6"), "M3 6 L16 10 L16 29 L3 25 Z", Edge);
            Poly(group, Vertical("#E2DDD2", "#C6BFB1"), "M16 10 L29 6 L29 25 L16 29 Z", Edge);
            // The grey band is a six-point polygon that runs 3 units down from the top edges of
            // both walls, forming the border strip along the ceiling line.
            Poly(group, Vertical("#B9C0C8", "#7D8793"), "M3 6 L16 10 L29 6 L29 9 L16 13 L3 9 Z", Edge);
            // Green ceiling-border marker.
            Ellipse(group, Green, Edge, 24, 21, 5.5, 5.5);
            // The plus is centred on the badge at (24, 21), 2.8 units each way, the same offsets
            // used by RoofBorder.
            group.Children.Add(new GeometryDrawing(null, Pen(White, 1.6),
                Geometry.Parse("M24 18.2 V23.8 M21.2 21 H26.8")));
            return Frozen(group);
        }

        static Drawing WallSweep()
        {
            var group = new DrawingGroup();
            Ellipse(group, Shadow, null, 15, 29.5, 12, 1.6);
            // The two wall faces meet at x 14. The left face is the lighter one and spans x 3 to
            // 14; the right face spans x 14 to 27.
            Poly(group, Vertical("#F4F1EA", "#D9D3C6"), "M3 10 L14 6 L14 25 L3 29 Z", Edge);
            Poly(group, Vertical("#E2DDD2", "#C6BFB1"), "M14 6 L27 10 L27 29 L14 25 Z", Edge);
            // The sweep band crosses both wall faces, bending at x 14 where it rises from 13.6 to
            // 16.4. It extends one unit past each wall so it reads as a moulding standing proud.
            Poly(group, Vertical("#B9C0C8", "#7D8793"), "M2 18 L14 13.6 L28 17.8 L28 20.6 L14 16.4 L2 20.8 Z", Edge);
            // The short stroke marks the crease where the band turns the corner at x 14.
            Outline(group, "M14 13.6 V16.4", 0.6);
            Ellipse(group, Green, Edge, 25, 7, 5.5, 5.5);
            group.Children.Add(new GeometryDrawing(null, Pen(White, 1.6), Geometry.Parse("M25 4.2 V9.8 M22.2 7 H27.8")));
            return Frozen(group);
        }

        static Drawing WallCornice()
        {
            var group = new DrawingGroup();
            var wall = Vertical("#F4F1EA", "#D9D3C6");
            var foot = Vertical("#B9C0C8", "#7D8793");
            Ellipse(group, Shadow, null, 15, 29.5, 11, 1.6);
            Poly(group, wall, "M3 12 L23 5 L23 23 L3 30 Z", Edge);
            // The path has an outer and an inner closed figure. Path markup fills with the
            // even-odd rule by default, so the inner one becomes a hole and only a grey frame is
            // painted.
            group.Children.Add(new GeometryDrawing(foot, Pen(Edge, 0.8),
                Geometry.Parse("M7 13.6 L19 9.4 L19 22.4 L7 26.6 Z M9 15 L9 23.7 L17 20.9 L17 12.2 Z")));
            // The light blue panel fills exactly the hole left in the frame, using the same four
            // inner corners.
            Poly(group, BlueLight, "M9 15 L17 12.2 L17 20.9 L9 23.7 Z", Edge);
            // Four short diagonals join each outer frame corner to its inner corner, giving the
            // frame a bevelled look.
            Outline(group, "M7 13.6 L9 15 M19 9.4 L17 12.2 M7 26.6 L9 23.7 M19 22.4 L17 20.9", 0.6);
            Ellipse(group, Green, Edge, 25, 9, 5.5, 5.5);
            group.Children.Add(new GeometryDrawing(null, Pen(White, 1.6), Geometry.Parse("M25 6.2 V11.8 M22.2 9 H27.8")));
            return Frozen(group);
        }

        static Drawing QuickStructure()
        {
            var group = new DrawingGroup();
            Ellipse(group, Shadow, null, 16, 29, 12, 1.8);
            // These three local brushes colour the footings. The columns use the class-wide Top,
            // Left and Right greys, so the two tiers differ in colour.
            var top = Solid("#F3E6CC");
            var left = Solid("#D2BB8E");
            var right = Solid("#B59E74");
            // Footings first, then columns, then the beam on top; the gold bolt marks the quick tool.
            foreach (var x in new[] { 0.0, 13.0 })
            {
                // Each footing is 5 by 5 in plan and 2 tall, with z from -9 to -7, centred on x 0
                // or 13. For x 0, IsoBox places the top-back corner P(-2.5, -2.5, -7) at (13 + 0 ×
                // 0.866, 18 - 2.5 + 7) = (13, 22.5).
                IsoBox(group, 13, 18, x - 2.5, -2.5, -9, 5, 5, 2, top, left, right);
            }
            foreach (var x in new[] { 0.0, 13.0 })
            {
                // Columns are 2.6 square, rising from z -7, the footing tops, to z 6. They are
                // centred on the same x as their footings.
                IsoBox(group, 13, 18, x - 1.3, -1.3, -7, 2.6, 2.6, 13, Top, Left, Right);
            }
            // The beam spans x -1.4 to 14.4, covering both columns (x -1.3 to 1.3 and 11.7 to
            // 14.3). Its z range of 4 to 7.4 overlaps the column tops at 6, so no gap shows.
            IsoBox(group, 13, 18, -1.4, -1.4, 4, 15.8, 2.8, 3.4, BlueLight, BlueDark, Blue);
            Poly(group, Gold, "M25 1.5 L19.5 10 H23.5 L21 17.5 L28.5 7.5 H24.5 L27.5 1.5 Z", Solid("#B36A12"));
            return Frozen(group);
        }

        static Drawing FramingStructure()
        {
            var group = new DrawingGroup();
            Ellipse(group, Shadow, null, 14, 29, 12, 1.8);
            // Three blue rafters of equal length are each shifted up 1.5 as they move right,
            // following the slope of the gold frame.
            var rafter = new Pen(Solid("#2C76CC"), 2) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
            group.Children.Add(new GeometryDrawing(null, rafter, Geometry.Parse("M8.5 7.5 V27.5 M13 6 V26 M17.5 4.5 V24.5")));
            // The grey tie crosses the rafters from (4, 18) to (22, 12), parallel to the frame's
            // top and bottom edges.
            group.Children.Add(new GeometryDrawing(null, new Pen(Solid("#9AA4B0"), 1.6), Geometry.Parse("M4 18 L22 12")));
            // The gold outline is a parallelogram with round joins. It is drawn over the rafters
            // and tie so it frames them.
            group.Children.Add(new GeometryDrawing(null,
                new Pen(Solid("#F2A33A"), 2.4) { LineJoin = PenLineJoin.Round },
                Geometry.Parse("M4 9 L22 3 L22 23 L4 29 Z")));
            Poly(group, Gold, "M25 1.5 L19.5 10 H23.5 L21 17.5 L28.5 7.5 H24.5 L27.5 1.5 Z", Solid("#B36A12"));
            return Frozen(group);
        }

        static Drawing FloorSlab()
        {
            var group = new DrawingGroup();
            // The local Beam fixes the origin at (12, 7), the base at z 0, the height at 2.9 and
            // the blue faces, so each call only gives the plan rectangle.
            void Beam(double x0, double y0, double dx, double dy)
                => IsoBox(group, 12, 7, x0, y0, 0, dx, dy, 2.9, BlueLight, BlueDark, Blue);
            Ellipse(group, Shadow, null, 16, 28.5, 12, 2.1);
            var plank = Solid("#B9E3C0");
            var lip = Solid("#5DB06B");
            var under = Solid("#3F8F4C");
            // Blue beam grid around a green slab panel.
            Beam(0, 0, 10.5, 1.8);
            Beam(0, 0, 1.8, 10.5);
            // The slab panel sits from z 1.65 to 2.9 (1.65 + 1.25), so its top is flush with the
            // 2.9-high beams. It is drawn after the two back beams and before the two front ones,
            // so those front beams cover its edges.
            IsoBox(group, 12, 7, 1.8, 1.8, 1.65, 6.9, 6.9, 1.25, plank, lip, under);
            Beam(8.7, 0, 1.8, 10.5);
            Beam(0, 8.7, 10.5, 1.8);
            // The remaining beams add a second bay from x 8.7 to 19.2. This bay has beams but no
            // slab panel.
            Beam(8.7, 0, 10.5, 1.8);
            Beam(17.4, 0, 1.8, 10.5);
            Beam(8.7, 8.7, 10.5, 1.8);
            // Pointer arrow over the grid.
            const double ox = 19.5342, oy = 13.95;
            // The format "0.##" turns the start point into "M19.53 13.95". The relative l steps
            // then trace the pointer outline from that tip, and Invariant keeps a dot as the
            // decimal separator whatever the current culture.
            var voidText = FormattableString.Invariant($"M{ox:0.##} {oy:0.##} l0 9.4 l2.4 -2.3 l2 4.2 l1.6 -0.7 l-2 -4.2 l3.5 0 Z");
            // The pointer has a white fill and a near-black edge, added last so it covers the
            // grid.
            Poly(group, White, voidText, Solid("#111111"));
            return Frozen(group);
        }

        static Drawing PrecastSlab()
        {
            var group = new DrawingGroup();
            // The local Box multiplies every position and size by 1.05 but not the origin (16,
            // 10.5), enlarging the whole assembly by 5% about that point. For example, a 14-long
            // beam becomes 14.7.
            void Box(double x, double y, double z, double dx, double dy, double dz, Brush top, Brush left, Brush right)
                => IsoBox(group, 16, 10.5, x * 1.05, y * 1.05, z * 1.05, dx * 1.05, dy * 1.05, dz * 1.05, top, left, right);
            Ellipse(group, Shadow, null, 16, 27, 12, 2.1);
            var plank = Solid("#B9E3C0");
            var lip = Solid("#5DB06B");
            var under = Solid("#3F8F4C");
            // The two support beams are 2.2 wide, 14 long and 3 tall, at x 0 and 11.8.
            Box(0, 0, 0, 2.2, 14, 3.0, BlueLight, BlueDark, Blue);
            Box(11.8, 0, 0, 2.2, 14, 3.0, BlueLight, BlueDark, Blue);
            // Five planks are stacked along y at a pitch of 2.6; the last, at i 4, spans y 11.0 to
            // 13.35, inside the 14-long beams. Each plank sits at z 3.0 on the beam tops and spans
            // x 1.2 to 12.8, overlapping both beams.
            for (var i = 0; i < 5; i++)
            {
                Box(1.2, 0.6 + i * 2.6, 3.0, 11.6, 2.35, 0.9, plank, lip, under);
            }
            return Frozen(group);
        }

        static Drawing Topping()
        {
            var group = new DrawingGroup();
            void Box(double x, double y, double z, double dx, double dy, double dz, Brush top, Brush left, Brush right)
                => IsoBox(group, 16, 9.5, x * 1.05, y * 1.05, z * 1.05, dx * 1.05, dy * 1.05, dz * 1.05, top, left, right);
            Ellipse(group, Shadow, null, 16, 27, 12, 2.1);
            var slab = Solid("#D5DCE4");
            var lip = Solid("#9AA6B4");
            var under = Solid("#7E8B9A");
            // Four strips are spaced 2.9 apart; the last, at i 3, spans y 9.9 to 12.55. They sit
            // from z 0 to 1.6.
            for (var i = 0; i < 4; i++)
            {
                Box(1.2, 1.2 + i * 2.9, 0, 11.6, 2.65, 1.6, slab, lip, under);
            }
            // The blue topping sits from z 1.6 to 3.8, directly on the strips, and is drawn after
            // them so it covers them wherever they overlap on screen.
            Box(0, 0, 1.6, 14, 14, 2.2, BlueLight, BlueDark, Blue);
            return Frozen(group);
        }

        static Drawing RoofStructure()
        {
            var group = new DrawingGroup();
            Ellipse(group, Shadow, null, 16, 29, 12, 1.8);
            // Each named brush is used for one part drawn below; the parts are added bottom up, so
            // the header chord and ridge plate end on top.
            var header = Vertical("#7FB2EE", "#4F8FE0");
            var ceiling = Vertical("#4C7FC0", "#2B5C9E");
            var plate = Solid("#B5367A");
            var insulation = Solid("#7A4FB5");
            var fascia = Solid("#3B3F46");
            // Bearing pads at each end of the header.
            Poly(group, Left, "M6 19.5 L9 19.5 L9 28 L6 28 Z");
            Poly(group, Left, "M23 19.5 L26 19.5 L26 28 L23 28 Z");
            // Overhanging fascia at either pad edge.
            Poly(group, fascia, "M5.4 18.6 L9.6 18.6 L9.6 19.6 L5.4 19.6 Z");
            Poly(group, fascia, "M22.4 18.6 L26.6 18.6 L26.6 19.6 L22.4 19.6 Z");
            // Flat ceiling framing chord stretched across the trusses.
            Poly(group, ceiling, "M3.5 15.8 L28.5 15.8 L28.5 18.6 L3.5 18.6 Z");
            // Violet strip below the apex.
            Poly(group, insulation, "M14.8 7.6 L17.2 7.6 L17.2 15.8 L14.8 15.8 Z");
            // Sloped chord from header face to ridge.
            Poly(group, header, "M1.5 16.4 L16 4.2 L30.5 16.4 L28.4 16.4 L16 6.2 L3.6 16.4 Z");
            // Steel plate at the ridge.
            Poly(group, plate, "M13.9 3.2 L18.1 3.2 L18.1 6.6 L13.9 6.6 Z");
            return Frozen(group);
        }

        static void IsoBox(DrawingGroup g, double ox, double oy, double x0, double y0, double z0,
            double dx, double dy, double dz, Brush top, Brush left, Brush right)
        {
            // P maps a model point to canvas text: screen x grows with x - y, and screen y grows
            // with x + y while z lifts the point straight up. For example, with ox 13 and oy 18,
            // P(1, 0, 2) gives "13.866 16.5". Invariant with "0.###" keeps the dot separator and
            // at most three decimals.
            string P(double x, double y, double z) => FormattableString.Invariant($"{ox + (x - y) * 0.866:0.###} {oy + (x + y) * 0.5 - z:0.###}");
            var x1 = x0 + dx;
            var y1 = y0 + dy;
            var z1 = z0 + dz;
            // Only three faces are drawn: the face at y1, the face at x1, and the top at z1. With
            // this projection these are the faces toward the viewer. The top goes last so it
            // covers the upper edges of the sides, and each face gets an Edge outline.
            Poly(g, left, $"M{P(x0, y1, z0)} L{P(x1, y1, z0)} L{P(x1, y1, z1)} L{P(x0, y1, z1)} Z", Edge);
            Poly(g, right, $"M{P(x1, y0, z0)} L{P(x1, y1, z0)} L{P(x1, y1, z1)} L{P(x1, y0, z1)} Z", Edge);
            Poly(g, top, $"M{P(x0, y0, z1)} L{P(x1, y0, z1)} L{P(x1, y1, z1)} L{P(x0, y1, z1)} Z", Edge);
        }

        static Drawing Online()
        {
            var group = new DrawingGroup();
            Ellipse(group, Shadow, null, 17, 29.5, 12, 1.8);
            // The globe is a light blue disc of radius 9.5 centred at (12.5, 12.5). The shapes
            // that follow stay inside it.
            Ellipse(group, BlueLight, Edge, 12.5, 12.5, 9.5, 9.5);
            // The path holds two closed curved figures in Blue that form the land shapes on the
            // globe.
            Poly(group, Blue, "M6.2 8.2 C8.5 6.8 10.5 8.6 9.8 10.8 C9 13 6.4 12.6 4.8 14.6 C3.2 12 4 9.6 6.2 8.2 Z M14.8 4.4 C17.8 4.8 20.4 7 21.4 10 C19.6 10.8 18 9.6 17 11.4 C16 13.2 13.6 12.4 13.8 10 C14 7.8 16.4 7 14.8 4.4 Z");
            // A horizontal equator and two curved meridians run from the top (12.5, 3) to the
            // bottom (12.5, 22) of the disc, bowing 3.6 either side of its centre line.
            group.Children.Add(new GeometryDrawing(null, Pen(BlueDark, 0.7),
                Geometry.Parse("M3 12.5 L22 12.5 M12.5 3 C8.9 7.6 8.9 17.4 12.5 22 M12.5 3 C16.1 7.6 16.1 17.4 12.5 22")));
            // The translucent white ellipse is a highlight in the globe's upper left.
            Ellipse(group, Solid("#55FFFFFF"), null, 9, 7.5, 3.4, 2);
            // The three faces make a gold box in the lower right. The top is a diamond and the two
            // sides descend 7 units, each in a darker gold.
            Poly(group, Gold, "M16 20 L23 16.5 L30 20 L23 23.5 Z");
            Poly(group, Solid("#E3A93C"), "M16 20 L16 27 L23 30.5 L23 23.5 Z");
            Poly(group, Solid("#C98A1E"), "M30 20 L30 27 L23 30.5 L23 23.5 Z");
            // One outline path traces the box silhouette and its inner edges, using the default
            // 0.9 thickness.
            Outline(group, "M16 20 L23 16.5 L30 20 L30 27 L23 30.5 L16 27 Z M16 20 L23 23.5 L30 20 M23 23.5 L23 30.5");
            return Frozen(group);
        }

        static Drawing Setup()
        {
            var group = new DrawingGroup();
            Ellipse(group, Shadow, null, 16, 29, 12, 1.8);
            // The large gear uses blue brushes with a darker blue edge; the second, smaller gear
            // at (23.5, 22.5) uses the grey side brushes and the standard Edge outline.
            Gear(group, 12.5, 13.5, 7.6, 3.4, 3.8, BlueDark, Blue, Solid("#1F5DA8"));
            Gear(group, 23.5, 22.5, 4.6, 2.4, 2.8, Right, Left, Edge);
            return Frozen(group);
        }

        static void Gear(DrawingGroup g, double x, double y, double radius, double tooth, double toothWidth,
            Brush teeth, Brush body, Brush edge)
        {
            var pen = Pen(edge, 0.8);
            // Eight teeth are placed at 45-degree steps. Each tooth rectangle reaches 1.2 units
            // inside the body radius: with the large gear (y 13.5, radius 7.6, tooth 3.4) it spans
            // y 3.1 to 7.1 while the body starts at 5.9. The body drawn afterwards hides that
            // overlap, so no gap shows.
            for (var i = 0; i < 8; i++)
            {
                // Rotate about the gear's own centre, so each tooth marches around it.
                var toothRect = new RectangleGeometry(new Rect(x - toothWidth / 2, y - radius - tooth + 0.6, toothWidth, tooth + 0.6), 0.7, 0.7);
                toothRect.Transform = new RotateTransform(i * 45, x, y);
                g.Children.Add(new GeometryDrawing(teeth, pen, toothRect));
            }
            // The body circle is added after all teeth so it covers their inner ends.
            g.Children.Add(new GeometryDrawing(body, pen, new EllipseGeometry(new Point(x, y), radius, radius)));
            // The highlight arc runs from (x - 0.8r, y - 0.35r) to (x + 0.35r, y - 0.8r) with
            // radius 0.85r, across the upper left of the body. Invariant formatting keeps the
            // decimals dotted in the path text.
            g.Children.Add(new GeometryDrawing(null, Pen(Solid("#66FFFFFF"), 1.1),
                Geometry.Parse(FormattableString.Invariant($"M{x - radius * 0.8:0.##},{y - radius * 0.35:0.##} A{radius * 0.85:0.##},{radius * 0.85:0.##} 0 0 1 {x + radius * 0.35:0.##},{y - radius * 0.8:0.##}"))));
            // The white hub is 0.4 of the body radius, for example 3.04 for the large gear.
            g.Children.Add(new GeometryDrawing(White, pen, new EllipseGeometry(new Point(x, y), radius * 0.4, radius * 0.4)));
        }

        static Drawing SitePlan()
        {
            var group = new DrawingGroup();
            Ellipse(group, Shadow, null, 16, 27.5, 13, 2.4);
            Poly(group, Green, "M3 18 L12 9 L28 13 L22 25 Z", Edge);
            // The translucent white strip is a sheen along the plot's upper edges.
            Poly(group, Solid("#33FFFFFF"), "M5.5 17.6 L12.4 10.8 L25.5 14 L24.2 15.8 L12 13 Z");
            // Red survey boundary
            var boundary = Pen(Red, 1.3).Clone();
            // Pen returns a frozen pen, so the Clone above provides a writable copy for the
            // 2.4-on, 1.4-off dash. That copy is frozen again before the drawing uses it.
            boundary.DashStyle = new DashStyle(new[] { 2.4, 1.4 }, 0);
            boundary.Freeze();
            group.Children.Add(new GeometryDrawing(null, boundary, Geometry.Parse("M5 17.6 L12.4 11 L26 14.2 L21.2 23.4 Z")));
            // The pin is a teardrop: a line down to the point at (12, 11) and a large arc of
            // radius 2.9 across the 5.2-wide chord from (9.4, 5.6) to (14.6, 5.6). That arc's
            // centre lies about 1.3 above the chord, near y 4.3, which is where the white dot
            // goes.
            Poly(group, Red, "M12 11 L9.4 5.6 A2.9 2.9 0 1 1 14.6 5.6 Z", Edge);
            Ellipse(group, White, null, 12, 4.4, 1.1, 1.1);
            return Frozen(group);
        }

        static Drawing VicinityMap()
        {
            var group = new DrawingGroup();
            Ellipse(group, Shadow, null, 16, 28.5, 13, 2);
            Poly(group, Solid("#F1EAD8"), "M3 17 L16 10.5 L29 17 L16 23.5 Z", Edge);
            Poly(group, Left, "M3 17 L16 23.5 L16 26 L3 19.5 Z", Edge);
            Poly(group, Right, "M16 23.5 L29 17 L29 19.5 L16 26 Z", Edge);
            // The road is the same line stroked twice: 3 wide in dark grey and then 1.8 wide in
            // light grey, leaving a dark 0.6 border on each side.
            group.Children.Add(new GeometryDrawing(null, Pen(Solid("#6B7580"), 3),
                Geometry.Parse("M6.5 15.2 L19.5 21.7")));
            group.Children.Add(new GeometryDrawing(null, Pen(Solid("#DFE3E8"), 1.8),
                Geometry.Parse("M6.5 15.2 L19.5 21.7")));
            // The blue river uses a cubic curve and then a smooth S segment, which mirrors the
            // previous control point so the two halves join without a kink.
            group.Children.Add(new GeometryDrawing(null, Pen(Solid("#2C76CC"), 1.6),
                Geometry.Parse("M11 12.3 C14 14.5 15 13 18 15 S22 17.5 25.5 17.2")));
            // This is the same pin shape as in SitePlan, moved 8 right and 4 down, with its white
            // dot shifted by the same amounts to (20, 8.4).
            Poly(group, Red, "M20 15 L17.4 9.6 A2.9 2.9 0 1 1 22.6 9.6 Z", Edge);
            Ellipse(group, White, null, 20, 8.4, 1.1, 1.1);
            return Frozen(group);
        }

        static Drawing Information()
        {
            var group = new DrawingGroup();
            Ellipse(group, Shadow, null, 16, 28.5, 13, 2);
            // A thick book with a gold tag on a string.
            Poly(group, Vertical("#D9A06A", "#B5773F"), "M6 27 V9 L15 5 V23 Z", Edge);
            // The darker strip on the book's right edge is its spine thickness, 2 units wide.
            Poly(group, Solid("#8F5E30"), "M15 5 L17 6 V24 L15 23 Z", Edge);
            // Two outlined panels on the cover are drawn as two closed figures in one path.
            Outline(group, "M8 11 L13 8.8 V13 L8 15.2 Z M8 18 L13 15.8 V20 L8 22.2 Z", 0.7);
            // The gold dot at (13, 16) is where the string starts; the line drawn after it runs to
            // (19, 13) on the tag's left edge.
            Ellipse(group, Gold, Edge, 13, 16, 0.9, 0.9);
            Outline(group, "M13 16 L19 13", 0.7);
            // The tag's right corners are rounded by two arcs of radius 1.5; its left edge is
            // straight.
            Poly(group, White, "M18 11 H27 A1.5 1.5 0 0 1 28.5 12.5 V21 A1.5 1.5 0 0 1 27 22.5 H18 Z", Edge);
            Ellipse(group, Edge, null, 19.8, 13, 0.8, 0.8);
            // The two lines on the tag are a wider blue line and a shorter grey one.
            group.Children.Add(new GeometryDrawing(null, Pen(Solid("#2C76CC"), 1.6), Geometry.Parse("M20.5 16 H26.5")));
            group.Children.Add(new GeometryDrawing(null, Pen(Ink, 1), Geometry.Parse("M20.5 19 H25")));
            return Frozen(group);
        }

        static Drawing TypeMarkColorizer()
        {
            var group = new DrawingGroup();
            Ellipse(group, Shadow, null, 13, 28.5, 9, 2);
            // The box faces are drawn without edges, and the single outline afterwards draws all
            // edges in one path. The blue band covers the upper half of the right face.
            Poly(group, BlueDark, "M5 9 L11 12 L11 27 L5 24 Z");
            Poly(group, Right, "M11 12 L17 9 L17 24 L11 27 Z");
            Poly(group, Top, "M5 9 L11 6 L17 9 L11 12 Z");
            Poly(group, Blue, "M11 12 L17 9 L17 15 L11 18 Z");
            Outline(group, "M5 9 L11 6 L17 9 L17 24 L11 27 L5 24 Z M5 9 L11 12 L17 9 M11 12 L11 27");
            // Paint brush over the box.
            Poly(group, Vertical("#B07A45", "#7A4E26"), "M27.5 2.5 L29.5 4.5 L23 11 L21 9 Z", Edge);
            // The grey ferrule joins the wooden handle to the blue bristle tip; its corners meet
            // the handle's lower corners exactly.
            Poly(group, Left, "M21 9 L23 11 L21.5 12.5 L19.5 10.5 Z", Edge);
            // The tip is a filled curved shape whose two cubic curves meet at (16.5, 16), a point
            // that touches the top of the box.
            Poly(group, Blue, "M19.5 10.5 L21.5 12.5 C20 15 18 15.5 16.5 16 C17 14.5 17.5 12 19.5 10.5 Z", Edge);
            return Frozen(group);
        }

        static Drawing ScanModel()
        {
            var group = new DrawingGroup();
            Ellipse(group, Shadow, null, 16, 28.5, 9, 1.8);
            Poly(group, Left, "M7 12.5 L16 17 L16 26 L7 21.5 Z");
            Poly(group, Right, "M16 17 L25 12.5 L25 21.5 L16 26 Z");
            Poly(group, Top, "M7 12.5 L16 8 L25 12.5 L16 17 Z");
            Outline(group, "M7 12.5 L16 8 L25 12.5 L25 21.5 L16 26 L7 21.5 Z M7 12.5 L16 17 L25 12.5 M16 17 L16 26");
            // Four L-shaped corner marks in dark blue frame the canvas 3 units in from each edge.
            group.Children.Add(new GeometryDrawing(null, Pen(Solid("#1B5EA6"), 2.2), Geometry.Parse("M3 9 V3 H9 M23 3 H29 V9 M3 23 V29 H9 M29 23 V29 H23")));
            // The translucent band uses the same colour as Red with a low alpha and spans y 15 to
            // 17.4. The solid red line at y 17 runs along its lower part.
            group.Children.Add(new GeometryDrawing(Solid("#33D9412B"), null, Geometry.Parse("M2 15 H30 V17.4 H2 Z")));
            group.Children.Add(new GeometryDrawing(null, Pen(Red, 1.4), Geometry.Parse("M2 17 H30")));
            return Frozen(group);
        }

        static Drawing Quantity()
        {
            var group = new DrawingGroup();
            Ellipse(group, Shadow, null, 12, 28.5, 10, 2);
            Poly(group, Blue, "M3 13 L12 17.5 L12 27 L3 22.5 Z");
            Poly(group, BlueDark, "M12 17.5 L21 13 L21 22.5 L12 27 Z");
            Poly(group, BlueLight, "M3 13 L12 8.5 L21 13 L12 17.5 Z");
            Outline(group, "M3 13 L12 8.5 L21 13 L21 22.5 L12 27 L3 22.5 Z M3 13 L12 17.5 L21 13 M12 17.5 L12 27");
            // The two red strokes are dimension lines: one runs parallel to the lower left edge
            // and one is vertical beside the right face.
            group.Children.Add(new GeometryDrawing(null, Pen(Red, 1.0), Geometry.Parse("M1.8 25 L10.3 29.3 M23.2 14 L23.2 23")));
            // The white circle of radius 6 holds the unit label, which is centred at y 7.3,
            // slightly below the circle centre.
            Ellipse(group, White, Edge, 25, 7, 6, 6);
            Label(group, "m³", Solid("#1B5EA6"), 25, 7.3, 6);
            return Frozen(group);
        }

        static Drawing Readiness()
        {
            var group = new DrawingGroup();
            Ellipse(group, Shadow, null, 15, 28.5, 13, 2);
            Poly(group, Left, "M3 15 L10 18.5 L10 25.5 L3 22 Z");
            Poly(group, Right, "M10 18.5 L17 15 L17 22 L10 25.5 Z");
            Poly(group, Top, "M3 15 L10 11.5 L17 15 L10 18.5 Z");
            Outline(group, "M3 15 L10 11.5 L17 15 L17 22 L10 25.5 L3 22 Z M3 15 L10 18.5 L17 15 M10 18.5 L10 25.5");
            Ellipse(group, White, Edge, 22, 12, 7, 7);
            // Both arcs have radius 5.8 around (22, 12). The grey track runs from (16.9, 14.8) up
            // to the top (22, 6.2). The gold arc starts at the top and, with its large-arc flag
            // set, takes the long way round back to (16.9, 14.8), so gold fills most of the ring.
            group.Children.Add(new GeometryDrawing(null,
                Pen(Solid("#E3EAF2"), 2.2), Geometry.Parse("M16.9 14.8 A5.8 5.8 0 0 1 22 6.2")));
            group.Children.Add(new GeometryDrawing(null,
                Pen(Gold, 2.2), Geometry.Parse("M22 6.2 A5.8 5.8 0 1 1 16.9 14.8")));
            Label(group, "%", Edge, 22, 12.2, 5.4);
            return Frozen(group);
        }

        static Drawing Boq()
        {
            var group = new DrawingGroup();
            Ellipse(group, Shadow, null, 16, 28.5, 13, 2);
            // The page path has its top right corner cut at (20, 6) to (24, 10). The PaperFold
            // path on the next line is open, but the fill closes it, giving the fold triangle.
            Poly(group, Paper, "M5 6 H20 L24 10 V27 H5 Z", Edge);
            Poly(group, PaperFold, "M20 6 V10 H24", Edge);
            group.Children.Add(new GeometryDrawing(null, Pen(Solid("#2C76CC"), 2.2), Geometry.Parse("M5.6 11 H23.4")));
            // Two columns of three lines follow the blue header, grey on the left and Edge on the
            // right, spaced 3.5 apart.
            group.Children.Add(new GeometryDrawing(null, Pen(Ink, 1), Geometry.Parse("M7.5 15 H14 M7.5 18.5 H14 M7.5 22 H14")));
            group.Children.Add(new GeometryDrawing(null, Pen(Edge, 1), Geometry.Parse("M16 15 H21.5 M16 18.5 H21.5 M16 22 H21.5")));
            // The take-off stamps its line totals with the Thai baht sign.
            Baht(group, Green, White, 24, 23, 5.2, 7);
            return Frozen(group);
        }

        static Drawing Recipe()
        {
            var group = new DrawingGroup();
            Ellipse(group, Shadow, null, 12, 28.5, 10, 2);
            Poly(group, Left, "M5 9 L10 11.5 L10 26.5 L5 24 Z");
            Poly(group, Right, "M10 11.5 L15 9 L15 24 L10 26.5 Z");
            Poly(group, Top, "M5 9 L10 6.5 L15 9 L10 11.5 Z");
            // The red lines sit on the left and right faces of the column, drawn before the
            // outline so the outline stays on top.
            group.Children.Add(new GeometryDrawing(null, Pen(Red, 1.0), Geometry.Parse("M7 12.5 V23.5 M12.7 12.8 V24")));
            Outline(group, "M5 9 L10 6.5 L15 9 L15 24 L10 26.5 L5 24 Z M5 9 L10 11.5 L15 9 M10 11.5 L10 26.5");
            // Priced lines beside the column.
            foreach (var y in new[] { 10.0, 15.0, 20.0 })
            {
                // Each row is a grey line with a short blue stub over its start. The y values here
                // are whole numbers, so the plain interpolation prints "10", "15" and "20" with no
                // decimal separator.
                group.Children.Add(new GeometryDrawing(null, Pen(Edge, 1.3), Geometry.Parse($"M18 {y} H29")));
                group.Children.Add(new GeometryDrawing(null, Pen(Solid("#2C76CC"), 2.4), Geometry.Parse($"M18 {y} H20.5")));
            }
            return Frozen(group);
        }

        static Drawing Wbs()
        {
            var group = new DrawingGroup();
            Ellipse(group, Shadow, null, 16, 28.5, 13, 2);
            // The back of the folder includes its tab, which rises from (12, 9) to (14, 11). The
            // lighter front panel on the next line covers everything below y 13.
            Poly(group, Vertical("#F7D774", "#E0AE36"), "M4 9 H12 L14 11 H28 V26 H4 Z", Edge);
            Poly(group, Vertical("#FBE39A", "#F2C94C"), "M4 13 H28 V26 H4 Z", Edge);
            // The white label has corners rounded by arcs of radius 1.2, and the text is centred
            // at (16, 19.6) in its middle.
            Poly(group, White, "M7 16 H25 A1.2 1.2 0 0 1 26.2 17.2 V22 A1.2 1.2 0 0 1 25 23.2 H7 A1.2 1.2 0 0 1 5.8 22 V17.2 A1.2 1.2 0 0 1 7 16 Z", Edge);
            Label(group, "WBS", Solid("#1B5EA6"), 16, 19.6, 5.6);
            return Frozen(group);
        }

        static Drawing Cost()
        {
            var group = new DrawingGroup();
            Ellipse(group, Shadow, null, 16, 28.5, 13, 2);
            // The three polygons make a flat isometric slab: the top diamond and two 4-unit-deep
            // sides in darker shades.
            Poly(group, Solid("#E08A5B"), "M3 18 L11 14 L19 18 L11 22 Z", Edge);
            Poly(group, Solid("#C06A3E"), "M3 18 V22 L11 26 V22 Z", Edge);
            Poly(group, Solid("#A4552E"), "M11 22 V26 L19 22 V18 Z", Edge);
            // The handle is a wooden gradient pen stroke from (12, 13) to (19, 6), and the grey
            // head on the next line crosses its upper end.
            group.Children.Add(new GeometryDrawing(null, Pen(Vertical("#B07A45", "#7A4E26"), 2.2),
                Geometry.Parse("M12 13 L19 6")));
            Poly(group, Right, "M16 2.5 L18.3 0.8 L24.5 7 L22.8 9.3 Z", Edge);
            Baht(group, Gold, Solid("#7A5A10"), 24, 21, 5.2, 7);
            return Frozen(group);
        }

        static void Baht(DrawingGroup g, Brush fill, Brush ink, double x, double y, double r, double size)
        {
            // The circle has radius r and an Edge outline; the sign is centred on the same point
            // at the given text size.
            Ellipse(g, fill, Edge, x, y, r, r);
            Label(g, "฿", ink, x, y, size);
        }

        static void Label(DrawingGroup g, string text, Brush ink, double x, double y, double size)
        {
            // Measure the ink bounds, then centre them on the point.
            var formatted = new FormattedText(text, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                new Typeface(new FontFamily("Tahoma"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal), size, ink, 1);
            // Building the geometry at the origin gives the ink bounds relative to that origin,
            // not the line box. Those bounds then decide where to build the real geometry.
            var bounds = formatted.BuildGeometry(new Point(0, 0)).Bounds;
            // The origin is shifted so the ink's centre lands on (x, y). For example, if the ink
            // bounds were Left 0.4, Top 1, Width 4 and Height 5 for a target of (25, 7), the
            // origin would be (22.6, 3.5). The ink would then cover 23 to 27 across and 4.5 to 9.5
            // down.
            g.Children.Add(new GeometryDrawing(ink, null, formatted.BuildGeometry(new Point(x - bounds.Left - bounds.Width / 2, y - bounds.Top - bounds.Height / 2))));
        }

        static Drawing Cleanup()
        {
            var group = new DrawingGroup();
            Ellipse(group, Shadow, null, 16, 28.5, 12, 2);
            // The page is the same cut-corner shape as Boq's, with its fold drawn as a closed
            // triangle.
            Poly(group, Paper, "M5 6 L19 6 L23 10 L23 27 L5 27 Z", Edge);
            Poly(group, PaperFold, "M19 6 L19 10 L23 10 Z", Edge);
            group.Children.Add(new GeometryDrawing(null, Pen(Solid("#2C76CC"), 1.4), Geometry.Parse("M8 13 h10 M8 16 h7 M8 19 h9")));
            // The thin line near the foot of the page is the surface the broom rests on.
            group.Children.Add(new GeometryDrawing(null, Pen(Edge, 0.7), Geometry.Parse("M5 23 h18")));
            // The brown handle runs from the upper right down to (21, 20), where the gold broom
            // head drawn next begins.
            group.Children.Add(new GeometryDrawing(null, Pen(Solid("#8A5A2B"), 1.8), Geometry.Parse("M29 9 L21 20")));
            Poly(group, Gold, "M19 19 L23 21.5 L21 27 L15 24 Z", Edge);
            // Two short strokes across the broom head mark its bristles.
            group.Children.Add(new GeometryDrawing(null, Pen(Edge, 0.6), Geometry.Parse("M17 24.5 l1.4 -3.2 M19 25.5 l1.2 -3")));
            return Frozen(group);
        }

        static Drawing ExportCad()
        {
            var group = new DrawingGroup();
            Ellipse(group, Shadow, null, 16, 28.5, 13, 2);
            // Three sheets are stacked 3 units right and 2 down from each other. The front one
            // gets Paper and grey text lines, and the back two get the flat Top grey.
            Poly(group, Top, "M2 6 L10 3 L10 14 L2 17 Z", Edge);
            Poly(group, Top, "M5 8 L13 5 L13 16 L5 19 Z", Edge);
            Poly(group, Paper, "M8 10 L16 7 L16 18 L8 21 Z", Edge);
            group.Children.Add(new GeometryDrawing(null, Pen(Ink, 0.8), Geometry.Parse("M10 12.5 l4 -1.5 M10 15 l3 -1.1")));
            // The arrow is a horizontal shaft with a chevron head at (20.5, 14), pointing to the
            // file on the right.
            group.Children.Add(new GeometryDrawing(null, Pen(Solid("#1B5EA6"), 1.4), Geometry.Parse("M16.5 14 h3.5 M18.5 12 l2 2 -2 2")));
            Poly(group, BlueDark, "M21 9 L28 9 L30 11 L30 26 L21 26 Z", Edge);
            Poly(group, BlueLight, "M28 9 L28 11 L30 11 Z", Edge);
            // Unlike Label, this text is placed by its line metrics: it is centred across on x
            // 25.5 using Width, and its baseline sits at y 20.5 by subtracting Baseline.
            var dwg = new FormattedText("DWG", System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                new Typeface(new FontFamily("Arial"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal), 4.6, White, 1);
            group.Children.Add(new GeometryDrawing(White, null, dwg.BuildGeometry(new Point(25.5 - dwg.Width / 2, 20.5 - dwg.Baseline))));
            return Frozen(group);
        }

        static Drawing ExportFamily()
        {
            var group = new DrawingGroup();
            Ellipse(group, Shadow, null, 16, 28.5, 13, 2);
            // Each tuple is the top corner of a small cube: the top diamond is 8 wide and 4 tall,
            // and the sides drop 5 more. For (6, 2) the top runs through (2, 4), (6, 2), (10, 4)
            // and (6, 6).
            foreach (var (cx, cy) in new[] { (6.0, 2.0), (6.0, 10.0), (12.0, 16.0) })
            {
                Poly(group, Top, FormattableString.Invariant($"M{cx - 4} {cy + 2} L{cx} {cy} L{cx + 4} {cy + 2} L{cx} {cy + 4} Z"), Edge);
                Poly(group, Left, FormattableString.Invariant($"M{cx - 4} {cy + 2} L{cx} {cy + 4} L{cx} {cy + 9} L{cx - 4} {cy + 7} Z"), Edge);
                Poly(group, Right, FormattableString.Invariant($"M{cx} {cy + 4} L{cx + 4} {cy + 2} L{cx + 4} {cy + 7} L{cx} {cy + 9} Z"), Edge);
            }
            group.Children.Add(new GeometryDrawing(null, Pen(Solid("#1B5EA6"), 1.4), Geometry.Parse("M15 11 h3.5 M17 9 l2 2 -2 2")));
            Poly(group, Green, "M21 9 L28 9 L30 11 L30 26 L21 26 Z", Edge);
            Poly(group, Solid("#B9E3C0"), "M28 9 L28 11 L30 11 Z", Edge);
            // The label uses the same size, placement and baseline as the DWG label in ExportCad,
            // over a green file shape instead of a blue one.
            var label = new FormattedText("RFA", System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                new Typeface(new FontFamily("Arial"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal), 4.6, White, 1);
            group.Children.Add(new GeometryDrawing(White, null, label.BuildGeometry(new Point(25.5 - label.Width / 2, 20.5 - label.Baseline))));
            return Frozen(group);
        }

        static Drawing PermitDocs()
        {
            var group = new DrawingGroup();
            Ellipse(group, Shadow, null, 16, 28.5, 13, 2);
            // Two sheets are stacked: the blue one behind and the paper one in front, 5 units
            // higher. Each has a thin side strip that gives it thickness.
            Poly(group, Solid("#A9CBF0"), "M3 17 L16 11 L29 17 L16 23 Z", Edge);
            Poly(group, Solid("#6FA6DE"), "M3 17 L3 19 L16 25 L29 19 L29 17 L16 23 Z", Edge);
            Poly(group, Paper, "M3 12 L16 6 L29 12 L16 18 Z", Edge);
            Poly(group, Solid("#DCE5EE"), "M3 12 L3 14 L16 20 L29 14 L29 12 L16 18 Z", Edge);
            group.Children.Add(new GeometryDrawing(null, Pen(Ink, 0.7), Geometry.Parse("M8 11.5 L15 8.3 M10 12.5 L17 9.3 M12 13.5 L19 10.3")));
            // The seal is a white disc with a blue ring and an inner ring, with a check mark drawn
            // last across its centre (23, 21).
            group.Children.Add(new GeometryDrawing(White, Pen(Solid("#1B5EA6"), 1.3), new EllipseGeometry(new Point(23, 21), 5.6, 5.6)));
            group.Children.Add(new GeometryDrawing(null, Pen(Solid("#1B5EA6"), 0.7), new EllipseGeometry(new Point(23, 21), 3.7, 3.7)));
            group.Children.Add(new GeometryDrawing(null, Pen(Solid("#1B5EA6"), 1.2), Geometry.Parse("M21 21 l1.4 1.4 l2.8 -3")));
            return Frozen(group);
        }

        static Drawing Feedback()
        {
            var group = new DrawingGroup();
            Ellipse(group, Shadow, null, 16, 28.5, 12, 2);
            // The first bubble has corners rounded by quadratic curves and a tail from (9, 16)
            // down to (5, 20).
            Poly(group, White, "M3 4 L18 4 Q20 4 20 6 L20 14 Q20 16 18 16 L9 16 L5 20 L5 16 Q3 16 3 14 Z", Edge);
            group.Children.Add(new GeometryDrawing(null, Pen(Ink, 1.2), Geometry.Parse("M7 8.5 h9 M7 11.5 h6")));
            // The second, blue bubble overlaps the first and has its tail on the lower right; the
            // three white dots sit along its middle at y 18.
            Poly(group, BlueDark, "M12 12 L27 12 Q29 12 29 14 L29 22 Q29 24 27 24 L26 24 L26 28 L22 24 L14 24 Q12 24 12 22 Z", Edge);
            foreach (var x in new[] { 16.5, 20.5, 24.5 })
            {
                Ellipse(group, White, null, x, 18, 1.2, 1.2);
            }
            return Frozen(group);
        }

        static Drawing AutoWiring()
        {
            var group = new DrawingGroup();
            Ellipse(group, Shadow, null, 16, 28.5, 12, 2);
            // The two wires route at right angles from each plug to the box: the orange one from y
            // 22 and the blue one from y 12, both ending at x 21.
            group.Children.Add(new GeometryDrawing(null, Pen(Solid("#D9541E"), 2), Geometry.Parse("M7 22 H14 V8 H21")));
            group.Children.Add(new GeometryDrawing(null, Pen(Solid("#2C76CC"), 2), Geometry.Parse("M7 12 H11 V5 H21")));
            foreach (var y in new[] { 22.0, 12.0 })
            {
                Ellipse(group, White, Edge, 6, y, 4, 4);
                // Each plug is a white circle of radius 4 with a horizontal bar through its
                // centre. The y values are whole, so the plain interpolation prints them without a
                // decimal separator.
                Outline(group, $"M2 {y} h8", 0.9);
            }
            // The box on the right is where both wires end, with two white lines as its label.
            Poly(group, BlueDark, "M21 4 L29 4 L29 14 L21 14 Z", Edge);
            group.Children.Add(new GeometryDrawing(null, Pen(White, 1.2), Geometry.Parse("M23 7 h4 M23 10 h4")));
            return Frozen(group);
        }

        static Drawing SectionProfile()
        {
            var group = new DrawingGroup();
            Ellipse(group, Shadow, null, 16, 29, 13, 2);
            Poly(group, Paper, "M2.5 4.5 h27 v23 h-27 Z", Edge);
            // The blue header band covers the top 5 units of the table.
            Poly(group, Blue, "M2.5 4.5 h27 v5 h-27 Z", Edge);
            group.Children.Add(new GeometryDrawing(null, Pen(Ink, 0.8), Geometry.Parse("M2.5 15.5 H29.5 M2.5 21.5 H29.5 M10 9.5 V27.5")));
            var slab = Pen(Solid("#2E8B3E"), 1.6);
            // Two green check marks sit in the first column, one in each body row.
            group.Children.Add(new GeometryDrawing(null, slab, Geometry.Parse("M4.3 12.5 l1.6 1.6 l2.6 -3 M4.3 18.5 l1.6 1.6 l2.6 -3")));
            // The dark blue shape is an I-section outline: two 12-wide flanges joined by a
            // 1.6-wide web in the centre.
            Poly(group, BlueDark, "M13 11 h12 v1.5 h-5.2 v1.6 h5.2 v1.4 h-12 v-1.4 h5.2 v-1.6 h-5.2 Z", null);
            // The light bars in the lower rows stand for shorter entries.
            Poly(group, BlueLight, "M13 17.5 h9 v2 h-9 Z M13 23.5 h11 v2 h-11 Z", null);
            return Frozen(group);
        }

        static Drawing FootingRebar()
        {
            var group = new DrawingGroup();
            Ellipse(group, Shadow, null, 16, 29.5, 13, 1.8);
            // Isometric footing block: wide mat below grade.
            Poly(group, Left, "M2.7 17.3 L2.7 22.6 L16 29.3 L16 24 Z", Edge);
            Poly(group, Right, "M29.3 17.3 L29.3 22.6 L16 29.3 L16 24 Z", Edge);
            Poly(group, Top, "M2.7 17.3 L16 10.7 L29.3 17.3 L16 24 Z", Edge);
            // Blue bars one way, orange bars the other.
            var blue = Pen(Solid("#2C76CC"), 1.5);
            // The blue lines run parallel to the footing's left-to-right slope, and the orange
            // lines cross them along the other slope. Both are drawn after the block so they sit
            // on its top face.
            group.Children.Add(new GeometryDrawing(null, blue, Geometry.Parse("M6 16.8 L16.7 22.1 M9.3 15.2 L20 20.5 M12.7 13.6 L23.3 18.9")));
            var orange = Pen(Solid("#E8772E"), 1.5);
            group.Children.Add(new GeometryDrawing(null, orange, Geometry.Parse("M7.3 17.6 L18 12.3 M10.7 19.3 L21.3 14 M14 20.9 L24.7 15.6")));
            // Column stub set at the centre.
            Poly(group, White, "M13.3 2.7 L18.7 2.7 L18.7 15.3 L13.3 15.3 Z", Edge);
            // The grey band caps the top 1.6 units of the white stub.
            Poly(group, Left, "M13.3 2.7 L18.7 2.7 L18.7 4.3 L13.3 4.3 Z", null);
            return Frozen(group);
        }

        static Drawing FootingRebarBar()
        {
            var group = new DrawingGroup();
            Ellipse(group, Shadow, null, 16, 29.5, 13, 1.8);
            // The flat square is the footing seen from above, and the mesh covers x 7 to 25 and y
            // 7 to 25.
            Poly(group, Top, "M4 4 h24 v24 h-24 Z", Edge);
            var blue = Pen(Solid("#2C76CC"), 1.2);
            group.Children.Add(new GeometryDrawing(null, blue, Geometry.Parse("M7 8 H25 M7 12 H25 M7 16 H25 M7 20 H25 M7 24 H25 M8 7 V25 M12 7 V25 M16 7 V25 M20 7 V25 M24 7 V25")));
            // The orange square traces the footing perimeter one unit inside its edge.
            group.Children.Add(new GeometryDrawing(null, Pen(Solid("#E8772E"), 1.5), Geometry.Parse("M6 6 h20 v20 h-20 Z")));
            // The white arrow pointer is drawn last over the lower right corner.
            Poly(group, White, "M19 17 L19 29 L22 26 L24.4 31 L26.4 30 L24 25 L28.2 25 Z", Edge);
            return Frozen(group);
        }

        /// <summary>
        /// The flag picks the outline: true gives a triangle with three piles, false gives a square
        /// with four. Both use the same brushes, pens and drawing order.
        /// </summary>
        static Drawing FootingPlan(bool triangle)
        {
            var group = new DrawingGroup();
            Ellipse(group, Shadow, null, 16, 29.5, 13, 1.8);
            var concrete = Solid("#DFE6EE");
            var blue = Pen(Solid("#2C76CC"), 1.3);
            var orange = Pen(Solid("#2E9E5B"), 1.4);
            if (triangle)
            {
                Poly(group, Top, "M16 3 L30 27 H2 Z", Edge);
                // Each pile circle is two half arcs of radius 2.4 that go 4.8 across and back. For
                // example, "M13.6 10" starts a circle centred at (16, 10).
                group.Children.Add(new GeometryDrawing(concrete, Pen(Edge, 0.6), Geometry.Parse("M13.6 10 a2.4 2.4 0 1 0 4.8 0 a2.4 2.4 0 1 0 -4.8 0 M5.6 23 a2.4 2.4 0 1 0 4.8 0 a2.4 2.4 0 1 0 -4.8 0 M21.6 23 a2.4 2.4 0 1 0 4.8 0 a2.4 2.4 0 1 0 -4.8 0")));
                // The three blue bars join the pile centres (16, 10), (8, 23) and (24, 23).
                group.Children.Add(new GeometryDrawing(null, blue, Geometry.Parse("M8 23 H24 M16 10 L8 23 M16 10 L24 23")));
                // The perimeter line is an inner triangle just inside the footing's outline.
                group.Children.Add(new GeometryDrawing(null, orange, Geometry.Parse("M16 6 L27.5 25.5 H4.5 Z")));
            }
            else
            {
                Poly(group, Top, "M3 3 h26 v26 h-26 Z", Edge);
                // The four piles sit at (9, 9), (23, 9), (9, 23) and (23, 23), built the same way
                // as in the triangular case.
                group.Children.Add(new GeometryDrawing(concrete, Pen(Edge, 0.6), Geometry.Parse("M6.6 9 a2.4 2.4 0 1 0 4.8 0 a2.4 2.4 0 1 0 -4.8 0 M20.6 9 a2.4 2.4 0 1 0 4.8 0 a2.4 2.4 0 1 0 -4.8 0 M6.6 23 a2.4 2.4 0 1 0 4.8 0 a2.4 2.4 0 1 0 -4.8 0 M20.6 23 a2.4 2.4 0 1 0 4.8 0 a2.4 2.4 0 1 0 -4.8 0")));
                group.Children.Add(new GeometryDrawing(null, blue, Geometry.Parse("M7 8 H25 M7 12 H25 M7 16 H25 M7 20 H25 M7 24 H25 M8 7 V25 M12 7 V25 M16 7 V25 M20 7 V25 M24 7 V25")));
                group.Children.Add(new GeometryDrawing(null, orange, Geometry.Parse("M5 5 h22 v22 h-22 Z")));
            }
            return Frozen(group);
        }

        static Drawing ColumnRebar()
        {
            var group = new DrawingGroup();
            Ellipse(group, Shadow, null, 16, 29.5, 10, 1.6);
            Poly(group, Top, "M9 4 L16 2 L23 4 L16 6 Z", Edge);
            Poly(group, Solid("#DCE3EA"), "M9 4 L16 6 L16 30 L9 28 Z", Edge);
            Poly(group, Solid("#E9EEF3"), "M16 6 L23 4 L23 28 L16 30 Z", Edge);
            // Five chevrons cross both faces as ties. They meet at x 16, the front edge of the
            // column.
            group.Children.Add(new GeometryDrawing(null, Pen(Solid("#E8772E"), 1.1), Geometry.Parse("M10 8 L16 10 L22 8 M10 10.5 L16 12.5 L22 10.5 M10 16 L16 18 L22 16 M10 21.5 L16 23.5 L22 21.5 M10 24 L16 26 L22 24")));
            // Four vertical blue bars are drawn after the ties, so they sit on top of them.
            group.Children.Add(new GeometryDrawing(null, Pen(Solid("#2C76CC"), 1.4), Geometry.Parse("M11.5 5 V28 M14.5 6 V29 M18 6 V29 M21 5 V28")));
            return Frozen(group);
        }

        /// <summary>
        /// Each call makes a new 1.4-wide round-capped pen in BeamBar. It is not frozen here; it
        /// becomes frozen with the group when the icon calls Frozen.
        /// </summary>
        static void BarLine(DrawingGroup g, string data) => g.Children.Add(new GeometryDrawing(null,
            new Pen(BeamBar, 1.4) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round }, Geometry.Parse(data)));

        static Drawing BeamSingle()
        {
            var group = new DrawingGroup();
            // Concrete section with the moment diagram underneath.
            Poly(group, Moment, "M5 21 Q16 30 27 21 Z");
            Poly(group, BeamConcrete, "M3 10 H29 V19 H3 Z", Edge);
            // Two grey triangles under the beam ends at x 3 to 7 and 25 to 29 are the supports.
            Poly(group, Solid("#9AA8B6"), "M3 22 L5 19.5 L7 22 Z M25 22 L27 19.5 L29 22 Z", Edge);
            // The lower bar runs nearly the full beam length, and the upper one is shorter and
            // centred.
            BarLine(group, "M4 17.4 H28 M8 15.6 H24");
            return Frozen(group);
        }

        static Drawing BeamContinuous()
        {
            var group = new DrawingGroup();
            // Two sagging curves under the beam, one per span, show the moment shape for the two
            // spans.
            Poly(group, Moment, "M4 21 Q9 26.5 14 21 Z M17 21 Q22 26.5 28 21 Z");
            Poly(group, BeamColumn, "M1 4 H4 V28 H1 Z M14.5 4 H17.5 V28 H14.5 Z M28 4 H31 V28 H28 Z", Edge);
            Poly(group, BeamConcrete, "M1 10 H31 V19 H1 Z", Edge);
            // The column parts inside the beam depth are drawn again after the beam, so the
            // columns read as passing through it.
            Poly(group, BeamColumn, "M1 10 H4 V19 H1 Z M14.5 10 H17.5 V19 H14.5 Z M28 10 H31 V19 H28 Z", Edge);
            // Top bars run over both supports with extensions; bottom bar spans.
            BarLine(group, "M3 11.8 H8 M12 11.8 H20 M24 11.8 H29 M6 17.2 H12 M19 17.2 H26");
            return Frozen(group);
        }

        static Drawing BeamCantilever()
        {
            var group = new DrawingGroup();
            // The moment shape sits above the beam and is deepest at the wall (x 7), tapering to
            // the free end at x 29.
            Poly(group, Moment, "M7 8 L7 4 Q18 7 29 8 Z");
            Poly(group, BeamColumn, "M1 4 H7 V29 H1 Z", Edge);
            Poly(group, BeamConcrete, "M7 10 H29 V18 H7 Z", Edge);
            // The top bar runs from inside the support almost to the tip, and the second bar stops
            // at x 17.
            BarLine(group, "M2 11.8 H28 M2 13.5 H17");
            return Frozen(group);
        }

        static Drawing EditReinforcement()
        {
            var group = new DrawingGroup();
            // Tile is the rounded 28-unit square shared with DeleteReinforcement, and TileMesh is
            // the bar grid drawn over it.
            Poly(group, Solid("#1B5EA6"), Tile);
            // The reinforcement mesh being edited.
            group.Children.Add(new GeometryDrawing(null, Pen(White, 1.4), Geometry.Parse(TileMesh)));
            // Pencil.
            group.Children.Add(new GeometryDrawing(White, Pen(White, 1), Geometry.Parse("M15 25 L25 15 L28.5 18.5 L18.5 28.5 Z")));
            // The open stroke from (15, 25) to (14, 29.5) and on to (18.5, 28.5) forms the pencil
            // tip.
            group.Children.Add(new GeometryDrawing(null, Pen(White, 1), Geometry.Parse("M15 25 L14 29.5 L18.5 28.5")));
            return Frozen(group);
        }

        static Drawing DeleteReinforcement()
        {
            var group = new DrawingGroup();
            Poly(group, Red, Tile);
            // The mesh is drawn in semi-transparent white so the cross stands out over it.
            group.Children.Add(new GeometryDrawing(null, Pen(Solid("#99FFFFFF"), 1.4), Geometry.Parse(TileMesh)));
            // Bold white cross.
            group.Children.Add(new GeometryDrawing(null, Pen(White, 2.8), Geometry.Parse("M16 16 L27 27 M27 16 L16 27")));
            return Frozen(group);
        }

        static Drawing FootingDetail()
        {
            var group = new DrawingGroup();
            Ellipse(group, Shadow, null, 16, 29.5, 13, 1.8);
            // Sheet with an orange rebar plan above the footing section.
            Poly(group, White, "M3 4 h26 v24 h-26 Z", Edge);
            // The grey strip on the right edge is a title column 6 units wide.
            Poly(group, Top, "M23 4 h6 v24 h-6 Z", Edge);
            group.Children.Add(new GeometryDrawing(null, Pen(Solid("#E8772E"), 1.4), Geometry.Parse("M6 7 h13 v8 h-13 Z")));
            group.Children.Add(new GeometryDrawing(null, Pen(Solid("#2C76CC"), 1),
                Geometry.Parse("M8 9 V13 M11 9 V13 M14 9 V13 M17 9 V13 M7.5 11 H18.5")));
            // The base and the stub on it form the footing section. The blue line near the base's
            // bottom is the bottom bar.
            Poly(group, Top, "M6 22 h13 v3 h-13 Z", Edge);
            Poly(group, Top, "M11 17 h3 v5 h-3 Z", Edge);
            group.Children.Add(new GeometryDrawing(null, Pen(Solid("#2C76CC"), 1), Geometry.Parse("M7.5 24 H17.5")));
            return Frozen(group);
        }

        static Drawing DrawingDetail()
        {
            var group = new DrawingGroup();
            // A sheet with a placed plan view and schedule — the detail the tool builds.
            Poly(group, Shadow, "M5 5 h26 v26 h-26 Z", null);
            // The shadow polygon drawn first is offset 2 right and 2 down from the rounded sheet.
            group.Children.Add(new GeometryDrawing(Paper, Pen(Edge, 0.9), new RectangleGeometry(new Rect(3, 3, 26, 26), 2, 2)));
            var box = Pen(Solid("#7B8794"), 0.8);
            // Three viewports are shown: a tall plan on the left, a square view at upper right and
            // a tinted schedule below it.
            group.Children.Add(new GeometryDrawing(White, box, new RectangleGeometry(new Rect(5.5, 6, 10, 14))));
            group.Children.Add(new GeometryDrawing(White, box, new RectangleGeometry(new Rect(17.5, 6, 9, 9))));
            group.Children.Add(new GeometryDrawing(Solid("#E8F0FA"), box, new RectangleGeometry(new Rect(17.5, 17, 9, 9.5))));
            // Title block strip
            group.Children.Add(new GeometryDrawing(null, Pen(Solid("#9AA6B2"), 1), Geometry.Parse("M5.5 23 h10 M5.5 26 h7")));
            // The red U inside the left viewport is drawn with round joins.
            group.Children.Add(new GeometryDrawing(null, new Pen(Solid("#C8545A"), 1.3) { LineJoin = PenLineJoin.Round }, Geometry.Parse("M8 8 V18 H13 V8")));
            // Two horizontal and two vertical lines form a grid in the upper right viewport.
            group.Children.Add(new GeometryDrawing(null, Pen(Solid("#1F5DA8"), 0.9), Geometry.Parse("M19 8.5 H25 M19 12.5 H25 M20 7.5 V14 M24 7.5 V14")));
            group.Children.Add(new GeometryDrawing(null, Pen(Solid("#34414E"), 0.7), Geometry.Parse("M18.5 19 h7 M18.5 21.5 h7 M18.5 24 h5")));
            return Frozen(group);
        }

        static Drawing BendingDetail()
        {
            var group = new DrawingGroup();
            // This uses the same offset shadow and rounded sheet as DrawingDetail, 2 units shorter
            // and shifted down 1.
            Poly(group, Shadow, "M5 6 h26 v24 h-26 Z", null);
            group.Children.Add(new GeometryDrawing(Paper, Pen(Edge, 0.9), new RectangleGeometry(new Rect(3, 4, 26, 24), 2, 2)));
            // The blue header band sits just inside the sheet edge, half a unit in on each side.
            group.Children.Add(new GeometryDrawing(Solid("#1F5DA8"), null, new RectangleGeometry(new Rect(3.5, 4.5, 25, 5.5))));
            group.Children.Add(new GeometryDrawing(null, Pen(Solid("#9AA6B2"), 0.8), Geometry.Parse("M3 16 H29 M3 22 H29 M14 10 V28")));
            // The red strokes in the left column are bar shapes, each a short bent or straight
            // piece.
            group.Children.Add(new GeometryDrawing(null,
                new Pen(Solid("#C8545A"), 1.6) { LineJoin = PenLineJoin.Round, StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round },
                Geometry.Parse("M5.5 11.5 V14.5 H11.5 V11.5 M5.5 19 H11.5 M5.5 24 H11.5 V26.5")));
            // Three grey lines in the right column are its text.
            group.Children.Add(new GeometryDrawing(null, Pen(Solid("#7B8794"), 1.2), Geometry.Parse("M17 13 H26 M17 19 H24 M17 25 H25")));
            return Frozen(group);
        }

        static Drawing DetailList()
        {
            var group = new DrawingGroup();
            Ellipse(group, Shadow, null, 16, 29.5, 13, 1.8);
            // The back sheet is offset 4 right and 4 up from the white front sheet, with the grey
            // strip along the front sheet's right edge.
            Poly(group, Top, "M7 2 h22 v21 h-22 Z", Edge);
            Poly(group, White, "M3 6 h22 v22 h-22 Z", Edge);
            Poly(group, Top, "M20 6 h5 v22 h-5 Z", Edge);
            group.Children.Add(new GeometryDrawing(null, Pen(Solid("#2C76CC"), 1.3), Geometry.Parse("M6 11 H17 M6 15 H17 M6 19 H13")));
            Badge(group, Solid("#E8772E"), 23.5, 23.5);
            // The white arc of radius 3.6 and the arrowhead on the next line form a refresh symbol
            // on the orange badge.
            group.Children.Add(new GeometryDrawing(null, Pen(White, 1.5), Geometry.Parse("M27 22.5 A3.6 3.6 0 1 1 25.6 20.4")));
            Poly(group, White, "M24.6 18.6 L27.6 19.9 L25.2 22.2 Z", null);
            return Frozen(group);
        }

        static Drawing SlabRebar()
        {
            var group = new DrawingGroup();
            Ellipse(group, Shadow, null, 16, 27.5, 14, 1.8);
            // Isometric slab sheet: blue mesh on top, red main bar showing underneath.
            Poly(group, Solid("#E7ECF2"), "M2 14 L16 7 L30 14 L16 21 Z", Edge);
            Poly(group, Solid("#C9D2DC"), "M2 14 L16 21 L16 24 L2 17 Z", Edge);
            Poly(group, Solid("#D5DEE8"), "M16 21 L30 14 L30 17 L16 24 Z", Edge);
            var mesh = Pen(Solid("#2C76CC"), 0.8);
            // The mesh lines run along both isometric directions across the top face.
            group.Children.Add(new GeometryDrawing(null, mesh, Geometry.Parse("M6 12 L20 19 M10 10 L24 17 M14 8 L28 15 M6 16 L20 9 M10 18 L24 11 M14 20 L27 13.5")));
            group.Children.Add(new GeometryDrawing(null, Pen(Solid("#C8545A"), 1.4), Geometry.Parse("M4 15 L11 11.5 M6 16 L13 12.5 M8 17 L15 13.5")));
            return Frozen(group);
        }

        static Drawing WallRebar()
        {
            var group = new DrawingGroup();
            Ellipse(group, Shadow, null, 16, 28.5, 13, 1.6);
            // Thick isometric wall with blue standing bars crossed by red ties.
            Poly(group, Solid("#E7ECF2"), "M3 9 L23 4 L23 24 L3 29 Z", Edge);
            // The narrow right face adds a 5-unit thickness to the wall.
            Poly(group, Solid("#C9D2DC"), "M23 4 L28 6.5 L28 26.5 L23 24 Z", Edge);
            group.Children.Add(new GeometryDrawing(null, Pen(Solid("#2C76CC"), 0.8),
                Geometry.Parse("M7 10.5V26.5M11 9.5V25.5M15 8.5V24.5M19 7.5V23.5M5 14.5L21 10.5M5 19.5L21 15.5M5 24.5L21 20.5")));
            // The white panel is an opening in the wall face, drawn over the mesh.
            Poly(group, White, "M10 14.5 L17 12.7 L17 18.7 L10 20.5 Z", Edge);
            // Four short red strokes meet the opening's corners.
            SlabBar(group, SlabTopBar, 1.4, "M7.5 13.5 L10.5 15.8 M16.5 13.2 L19.5 10.8 M7.5 22 L10.5 20.2 M16.5 18.2 L19.5 20");
            return Frozen(group);
        }

        /// <summary>
        /// This works like BarLine, but the caller chooses the brush and width. The new pen is
        /// frozen later, with its group.
        /// </summary>
        static void SlabBar(DrawingGroup g, Brush brush, double thickness, string data) => g.Children.Add(new GeometryDrawing(null,
            new Pen(brush, thickness) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round }, Geometry.Parse(data)));

        static Drawing SlabOnBeam()
        {
            var group = new DrawingGroup();
            // The slab runs across the full canvas, with two column stubs under its ends.
            Poly(group, BeamConcrete, "M1 11 H31 V17 H1 Z", Edge);
            Poly(group, BeamColumn, "M2 17 H7 V27 H2 Z M25 17 H30 V27 H25 Z", Edge);
            // The bottom bar spans the slab in blue, and the two short red top bars sit over the
            // supports only.
            SlabBar(group, BeamBar, 1.6, "M3 15.4 H29");
            SlabBar(group, SlabTopBar, 1.6, "M2 12.6 H9 M23 12.6 H30");
            return Frozen(group);
        }

        static Drawing SlabOnGround()
        {
            var group = new DrawingGroup();
            Poly(group, BeamConcrete, "M1 13 H31 V19 H1 Z", Edge);
            // The soil layer under the slab is outlined in the soil colour, and diagonal hatching
            // below it marks ground.
            Poly(group, Solid("#E9DFCC"), "M1 19 H31 V22 H1 Z", Soil);
            group.Children.Add(new GeometryDrawing(null, Pen(Soil, 0.9), Geometry.Parse("M3 25 L6 22 M8 25 L11 22 M13 25 L16 22 M18 25 L21 22 M23 25 L26 22 M28 25 L31 22")));
            SlabBar(group, BeamBar, 1.6, "M3 16.6 H29");
            return Frozen(group);
        }

        static Drawing ToppingSlab()
        {
            var group = new DrawingGroup();
            Poly(group, BeamConcrete, "M1 11 H31 V15 H1 Z", Edge);
            // Four equal planks, each 7.5 wide, sit under the 4-unit topping. Two posts under the
            // outer planks carry them.
            Poly(group, BeamColumn, "M1 15 H8.5 V19.5 H1 Z M8.5 15 H16 V19.5 H8.5 Z M16 15 H23.5 V19.5 H16 Z M23.5 15 H31 V19.5 H23.5 Z", Edge);
            Poly(group, Solid("#B9C4D1"), "M2 19.5 H7 V27.5 H2 Z M25 19.5 H30 V27.5 H25 Z", Edge);
            SlabBar(group, BeamBar, 1.4, "M3 13.2 H29");
            return Frozen(group);
        }

        static Drawing CantileverSlab()
        {
            var group = new DrawingGroup();
            // The grey wall on the left carries the slab, which projects to x 30.
            Poly(group, Solid("#B9C4D1"), "M1 4 H7 V29 H1 Z", Edge);
            Poly(group, BeamConcrete, "M7 11 H30 V17 H7 Z", Edge);
            // The red top bar starts inside the wall and runs to the tip, and the thinner blue bar
            // covers only part of the span.
            SlabBar(group, SlabTopBar, 1.6, "M2 12.6 H29");
            SlabBar(group, BeamBar, 1.1, "M8 15.4 H22");
            return Frozen(group);
        }

        static Drawing StairStraight()
        {
            var group = new DrawingGroup();
            // One polygon covers the whole flight: five 4-unit risers climbing right, then a
            // sloped soffit back to the foot.
            Poly(group, BeamConcrete, "M2 27 H6 V23 H11 V19 H16 V15 H21 V11 H26 V7 H31 V13 L8 31 H2 Z", Edge);
            // The blue bar runs along the soffit, parallel to it.
            SlabBar(group, BeamBar, 1.6, "M4 29.5 L29.5 10.5");
            // Each nosing mark is an arc that ends 0.01 from where it starts. An arc whose end
            // point equals its start draws nothing, and this keeps an almost full circle of radius
            // 1.2.
            group.Children.Add(new GeometryDrawing(StairNosing, null, Geometry.Parse("M7.2 24.6 a1.2 1.2 0 1 0 0.01 0 M12.2 20.6 a1.2 1.2 0 1 0 0.01 0 M17.2 16.6 a1.2 1.2 0 1 0 0.01 0 M22.2 12.6 a1.2 1.2 0 1 0 0.01 0")));
            return Frozen(group);
        }

        static Drawing StairLanding()
        {
            var group = new DrawingGroup();
            // Four risers lead to a flat landing from x 17 to 31, with a soffit sloping back to
            // the foot.
            Poly(group, BeamConcrete, "M1 28 H5 V24 H9 V20 H13 V16 H17 V12 H31 V17 H20 L5 31 H1 Z", Edge);
            // The blue bar follows the soffit and then turns level under the landing, while the
            // red top bar spans the landing only.
            SlabBar(group, BeamBar, 1.5, "M3 29.5 L19.5 14.2 H29.5");
            SlabBar(group, SlabTopBar, 1.3, "M16 13.6 H29.5");
            return Frozen(group);
        }

        static Drawing StairStepped()
        {
            var group = new DrawingGroup();
            // Two grey supports hold the lower and upper ends of the stepped slab.
            Poly(group, BeamColumn, "M1 25 H6 V31 H1 Z M26 9 H31 V15 H26 Z", Edge);
            Poly(group, BeamConcrete, "M4 25 V21 H10 V16 H16 V11 H22 V6 H28 V10 H26 V15 H20 V20 H14 V25 Z", Edge);
            // The blue bar follows every step of the slab at a fixed offset, ending beside the
            // upper support.
            SlabBar(group, BeamBar, 1.2, "M5.8 29 V23.3 H12 V18.3 H18 V13.3 H24 V8.3 H27");
            return Frozen(group);
        }

        static Drawing DetailLayout()
        {
            var group = new DrawingGroup();
            Ellipse(group, Shadow, null, 16, 28.5, 14, 1.8);
            // The white sheet has a light grid and a grey title strip on its right.
            Poly(group, White, "M1.5 6 h29 v21 h-29 Z", Edge);
            group.Children.Add(new GeometryDrawing(null, Pen(Solid("#C9D6E4"), 0.5),
                Geometry.Parse("M7 6 V27 M12.5 6 V27 M18 6 V27 M1.5 11 H25 M1.5 16.5 H25 M1.5 22 H25")));
            Poly(group, Top, "M25 6 h5.5 v21 h-5.5 Z", Edge);
            // Coloured blocks laid out on the grid stand for placed views: one wide block, a row
            // of three, and two in the bottom row.
            Poly(group, Solid("#BFD7F6"), "M3.5 8 h19.5 v6 h-19.5 Z", Solid("#2C76CC"));
            Poly(group, Solid("#F6C9C9"), "M3.5 15.5 h6 v4 h-6 Z M10.25 15.5 h6 v4 h-6 Z M17 15.5 h6 v4 h-6 Z", Solid("#C8545A"));
            Poly(group, Solid("#C7E8D2"), "M3.5 20.5 h10 v4.5 h-10 Z", Solid("#3C9A5F"));
            Poly(group, Solid("#F8E3AE"), "M14.5 20.5 h8.5 v4.5 h-8.5 Z", Solid("#C99A2E"));
            // The arrow leaves the small square handle at (23, 14) and points up and to the right.
            group.Children.Add(new GeometryDrawing(null, Pen(Solid("#1B5EA6"), 1.2), Geometry.Parse("M23 14 L27.5 2.8 M24.8 3 H27.8 V6")));
            Poly(group, Solid("#1B5EA6"), "M21.6 12.6 h2.8 v2.8 h-2.8 Z", null);
            return Frozen(group);
        }

        static Drawing FamilyList()
        {
            var group = new DrawingGroup();
            Ellipse(group, Shadow, null, 15, 29, 12, 2);
            Poly(group, Paper, "M3 5 h22 v22 h-22 Z", Edge);
            Poly(group, Blue, "M3 5 h22 v5 h-22 Z", Edge);
            group.Children.Add(new GeometryDrawing(null, Pen(Ink, 0.9), Geometry.Parse("M3 15.5 H25 M3 21 H25 M10 10 V27")));
            Poly(group, BlueLight, "M11.5 12 h11 v2 h-11 Z M11.5 17.5 h8 v2 h-8 Z M11.5 23 h10 v2 h-10 Z", null);
            // The gold strip on the right is drawn over the table's edge, with a dark dot on it.
            Poly(group, Gold, "M22 13 L30 11 L30 30 L22 28 Z", Edge);
            Ellipse(group, Edge, null, 24, 21, 0.8, 0.8);
            return Frozen(group);
        }

        static Drawing Sheets()
        {
            // Sheet returns an unfrozen group, so this icon adds its own shapes to it before
            // calling Frozen.
            var group = Sheet();
            Poly(group, BlueLight, "M8 9 h7 v6 h-7 Z", null);
            Outline(group, "M8 9 h7 v6 h-7 Z", 0.8);
            Badge(group, Green, 23.5, 23.5);
            // The white plus is built from two bars 1.6 thick and 7.4 long that cross at the badge
            // centre (23.5, 23.5).
            Poly(group, White, "M22.7 19.8 h1.6 v7.4 h-1.6 Z M19.8 22.7 h7.4 v1.6 h-7.4 Z", null);
            return Frozen(group);
        }

        static Drawing SheetNumbering()
        {
            var group = new DrawingGroup();
            // The local Digit sets each number at x 6.5 with its baseline on y, so a 7-unit step
            // between rows keeps them evenly spaced.
            void Digit(string digit, double y)
            {
                var formatted = new FormattedText(digit, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                    new Typeface(new FontFamily("Arial"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal), 6, Solid("#1B5EA6"), 1);
                group.Children.Add(new GeometryDrawing(Solid("#1B5EA6"), null, formatted.BuildGeometry(new Point(6.5, y - formatted.Baseline))));
            }
            Poly(group, Paper, "M3 4 h20 v24 h-20 Z", Edge);
            Digit("1", 12);
            Digit("2", 19);
            Digit("3", 26);
            group.Children.Add(new GeometryDrawing(null, Pen(Ink, 1.2), Geometry.Parse("M12 10 h8 M12 17 h8 M12 24 h8")));
            // The bolt is the same shape as the gold bolts elsewhere, with slightly different
            // points, placed at the upper right.
            Poly(group, Gold, "M27 2 L22 11 H25.5 L23 18 L30 8 H26.5 L29 2 Z", Solid("#B36A12"));
            return Frozen(group);
        }

        static Drawing SheetOrganization()
        {
            var group = new DrawingGroup();
            Poly(group, Paper, "M2 12 h8.5 v12 h-8.5 Z", Edge);
            Poly(group, BlueLight, "M11.8 12 h8.5 v12 h-8.5 Z", Solid("#1B5EA6"));
            Poly(group, Paper, "M21.6 12 h8.5 v12 h-8.5 Z", Edge);
            group.Children.Add(new GeometryDrawing(null, Pen(Ink, 1.0), Geometry.Parse("M3.8 15.5 h5 M3.8 18 h5 M13.6 15.5 h5 M13.6 18 h5 M23.4 15.5 h5 M23.4 18 h5")));
            // Each badge is centred over a page: the pages start at x 2, 11.8 and 21.6 and are 8.5
            // wide, so their centres are 6.25, 16.05 and 25.85.
            foreach (var (cx, label) in new[] { (6.25, "1"), (16.05, "2"), (25.85, "3") })
            {
                group.Children.Add(new GeometryDrawing(Solid("#1B5EA6"), null, new EllipseGeometry(new Point(cx, 6.5), 3.6, 3.6)));
                var formatted = new FormattedText(label, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                    new Typeface(new FontFamily("Arial"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal), 5.5, White, 1);
                // The number is centred on the circle using the line box Width and Height, not the
                // ink bounds that Label uses.
                group.Children.Add(new GeometryDrawing(White, null, formatted.BuildGeometry(new Point(cx - formatted.Width / 2, 6.5 - formatted.Height / 2))));
            }
            group.Children.Add(new GeometryDrawing(null, Pen(Ink, 1.2), Geometry.Parse("M3 28 h26")));
            return Frozen(group);
        }

        static Drawing Export()
        {
            var group = Sheet();
            // The red band with a white bar is a header on the sheet.
            Poly(group, Red, "M6 9 h12 v4.5 h-12 Z", null);
            Poly(group, White, "M7.5 10.3 h9 v1.9 h-9 Z", null);
            // The upload arrow is drawn twice: an outer dark shape with an edge, then a smaller
            // blue shape inside it.
            Poly(group, BlueDark, "M17 29 L17 23 L14.5 23 L21.5 15 L28.5 23 L26 23 L26 29 Z", Edge);
            Poly(group, Blue, "M18 28 L18 22 L16.6 22 L21.5 16.4 L26.4 22 L25 22 L25 28 Z", null);
            return Frozen(group);
        }

        static Drawing ExportPdf()
        {
            var group = Sheet();
            PdfLabel(group, 0);
            return Frozen(group);
        }

        static Drawing CombinePdf()
        {
            var group = new DrawingGroup();
            // Sheets fanned behind the sheet being merged — several pages in, one out.
            Poly(group, Solid("#E4E9EF"), "M10 2 h13 l6 6 v19 h-19 Z", Edge);
            Poly(group, Solid("#EEF2F6"), "M7 3 h13 l6 6 v19 h-19 Z", Edge);
            var sheet = Sheet();
            // Sheet is still unfrozen here, so its Transform can be set; shifting it down 1 makes
            // room for the two pages behind. PdfLabel(group, 1) moves the label by the same
            // amount.
            sheet.Transform = new TranslateTransform(0, 1);
            group.Children.Add(sheet);
            PdfLabel(group, 1);
            return Frozen(group);
        }

        static Drawing TrussBuilder()
        {
            // The local P builds round-capped, round-joined pens that are not frozen, so they are
            // frozen with the group at the end.
            Pen P(Brush brush, double w) => new Pen(brush, w)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round,
                LineJoin = PenLineJoin.Round
            };
            var group = new DrawingGroup();
            Ellipse(group, Shadow, null, 16, 28.6, 13, 1.8);
            var members = Geometry.Parse("M9.25 15.75 V24 M16 7.5 V24 M22.75 15.75 V24 M9.25 15.75 L16 24 M22.75 15.75 L16 24");
            var chord = Geometry.Parse("M2.5 24 H29.5");
            var apex = Geometry.Parse("M2.5 24 L16 7.5 L29.5 24");
            // Each part is stroked twice: a wide Edge pen and then a narrower coloured pen over
            // the same geometry. With 4.2 and 2.6, a 0.8 dark border shows on each side.
            group.Children.Add(new GeometryDrawing(null, P(Edge, 4.2), chord));
            group.Children.Add(new GeometryDrawing(null, P(Vertical("#9AA6B3", "#5B6673"), 2.6), chord));
            group.Children.Add(new GeometryDrawing(null, P(Edge, 2.8), members));
            group.Children.Add(new GeometryDrawing(null, P(Vertical("#8FD06A", "#4C9A2E"), 1.5), members));
            group.Children.Add(new GeometryDrawing(null, P(Edge, 4.2), apex));
            group.Children.Add(new GeometryDrawing(null, P(Vertical("#5B9BEA", "#1F5FB8"), 2.6), apex));
            // White circles mark the joints. The apex and the two supports get radius 1.5, and the
            // inner joints are smaller.
            foreach (var (x, y, r) in new[] { (16.0, 7.5, 1.5), (2.5, 24.0, 1.5), (29.5, 24.0, 1.5),
                (16.0, 24.0, 1.3), (9.25, 15.75, 1.2), (22.75, 15.75, 1.2) })
            {
                group.Children.Add(new GeometryDrawing(White, new Pen(Edge, 0.9), new EllipseGeometry(new Point(x, y), r, r)));
            }
            return Frozen(group);
        }

        static Drawing TrussColumn()
        {
            Pen P(Brush brush, double w) => new Pen(brush, w)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round,
                LineJoin = PenLineJoin.Round
            };
            var group = new DrawingGroup();
            Ellipse(group, Shadow, null, 16, 29.4, 11, 1.6);
            Poly(group, Vertical("#9AA6B3", "#5B6673"), "M8 27.2 h16 v2 h-16 Z", Edge);
            var ties = Geometry.Parse("M10.5 6 H21.5 M10.5 25 H21.5 M10.5 6 L21.5 12.3 L10.5 18.6 L21.5 25");
            var chords = Geometry.Parse("M10.5 2.5 V27 M21.5 2.5 V27");
            // The ties are drawn before the chords, so the chords cover the tie ends where they
            // meet.
            group.Children.Add(new GeometryDrawing(null, P(Edge, 2.8), ties));
            group.Children.Add(new GeometryDrawing(null, P(Vertical("#8FD06A", "#4C9A2E"), 1.5), ties));
            group.Children.Add(new GeometryDrawing(null, P(Edge, 4.2), chords));
            group.Children.Add(new GeometryDrawing(null, P(Vertical("#5B9BEA", "#1F5FB8"), 2.6), chords));
            // The four joint circles sit where the zigzag meets the chords.
            foreach (var (x, y) in new[] { (10.5, 6.0), (21.5, 12.3), (10.5, 18.6), (21.5, 25.0) })
            {
                group.Children.Add(new GeometryDrawing(White, new Pen(Edge, 0.9), new EllipseGeometry(new Point(x, y), 1.3, 1.3)));
            }
            return Frozen(group);
        }

        static Drawing RebarBom()
        {
            var group = Sheet();
            var coil = new Pen(Solid("#D9412B"), 1.4) { LineJoin = PenLineJoin.Round, StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
            group.Children.Add(new GeometryDrawing(null, coil, Geometry.Parse("M7 5.2 V8.6 H12.5")));
            group.Children.Add(new GeometryDrawing(null, new Pen(Solid("#2C76CC"), 1.4) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round }, Geometry.Parse("M7 11 H15")));
            // The orange box spans x 2 to 20, so both words are centred on x 11 using Width. Their
            // baselines are placed by subtracting Baseline.
            Poly(group, Solid("#E8772E"), "M2 13 h18 v11 h-18 Z", Solid("#9A4A12"));
            var type = new Typeface(new FontFamily("Arial"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);
            var rebar = new FormattedText("REBAR", System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                type, 4.6, White, 1);
            group.Children.Add(new GeometryDrawing(White, null,
                rebar.BuildGeometry(new Point(11 - rebar.Width / 2, 17.6 - rebar.Baseline))));
            var bom = new FormattedText("BOM", System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                type, 6.6, White, 1);
            group.Children.Add(new GeometryDrawing(White, null,
                bom.BuildGeometry(new Point(11 - bom.Width / 2, 23 - bom.Baseline))));
            return Frozen(group);
        }

        static void PdfLabel(DrawingGroup g, double dy)
        {
            // The red box spans x 2 to 20 and the text is centred on 11. dy moves both down
            // together; with dy 0 or 1 the interpolated numbers stay whole.
            Poly(g, Red, $"M2 {11 + dy} h18 v9 h-18 Z", Solid("#8E2415"));
            var label = new FormattedText("PDF", System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                new Typeface(new FontFamily("Arial"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal), 7.2, White, 1);
            g.Children.Add(new GeometryDrawing(White, null, label.BuildGeometry(new Point(11 - label.Width / 2, 18.2 + dy - label.Baseline))));
        }

        static Drawing Revise()
        {
            var group = Sheet();
            // The cloud is built from eight arcs of radius 2 that go round a closed loop.
            var cloud = Geometry.Parse("M8 15 a2 2 0 0 1 3 -2 a2 2 0 0 1 3.5 0 a2 2 0 0 1 3 1.5 a2 2 0 0 1 0 3.5 a2 2 0 0 1 -2.5 2 a2 2 0 0 1 -3.5 0 a2 2 0 0 1 -3 -1.5 a2 2 0 0 1 -0.5 -3.5 Z");
            group.Children.Add(new GeometryDrawing(null, Pen(Red, 1.3), cloud));
            // The small red warning triangle at lower right has an exclamation mark made of a bar
            // and a dot.
            Poly(group, Solid("#FBE3DF"), "M18.5 29 L23.5 20 L28.5 29 Z", Red);
            Poly(group, Red, "M22.9 23.5 h1.2 v3 h-1.2 Z M22.9 27 h1.2 v1 h-1.2 Z", null);
            return Frozen(group);
        }

        static Drawing Tag()
        {
            var group = new DrawingGroup();
            Ellipse(group, Shadow, null, 17, 28.8, 10, 2);
            var outline = "M4 6 h11 L28 19 L17 30 L4 17 Z";
            // The tag outline is drawn with its gold fill, and the translucent white shape on the
            // next line adds a highlight along its upper edges.
            Poly(group, Gold, outline, Edge);
            Poly(group, Solid("#40FFFFFF"), "M5.2 7.2 h9.3 L26 18.7 L25 19.7 L14 8.7 H5.2 Z");
            Ellipse(group, White, Edge, 9, 11, 2.2, 2.2);
            // The two lines are text lines on the tag, parallel to its slanted edge.
            group.Children.Add(new GeometryDrawing(null, Pen(Solid("#8A5A12"), 1.1), Geometry.Parse("M11.5 16 L20 24.5 M14 14 L21.5 21.5")));
            return Frozen(group);
        }

        static Drawing Dimension()
        {
            var group = new DrawingGroup();
            Ellipse(group, Shadow, null, 16, 29, 12, 2);
            // The three faces form a flat block on the base. The dimension lines above it have
            // extension lines at x 7, 18 and 29.
            Poly(group, Left, "M3 19 L7 21 L7 28 L3 26 Z");
            Poly(group, Right, "M7 21 L29 21 L29 28 L7 28 Z");
            Poly(group, Top, "M3 19 L25 19 L29 21 L7 21 Z");
            Outline(group, "M3 19 L25 19 L29 21 L29 28 L7 28 L3 26 Z M3 19 L7 21 L29 21 M7 21 L7 28");
            group.Children.Add(new GeometryDrawing(null, Pen(Solid("#1F5DA8"), 1.2), Geometry.Parse("M7 17.5 V9 M18 17.5 V9 M29 17.5 V9 M5 13 H31")));
            // The short diagonal ticks mark where the dimension line crosses each extension line.
            group.Children.Add(new GeometryDrawing(null, Pen(Solid("#1F5DA8"), 2), Geometry.Parse("M5.6 14.8 L8.4 11.2 M16.6 14.8 L19.4 11.2 M27.6 14.8 L30.4 11.2")));
            // The two small dark bars are the dimension values written over each span.
            Poly(group, Edge, "M10 8.2 h5 v1.6 h-5 Z M21 8.2 h5 v1.6 h-5 Z", null);
            return Frozen(group);
        }

        static DrawingGroup Sheet()
        {
            var group = new DrawingGroup();
            // The shadow is the page shape shifted 2 right and 2 down, drawn first.
            Poly(group, Shadow, "M6 5 h13 l6 6 v19 h-19 Z", null);
            Poly(group, Paper, "M4 3 h13 l6 6 v19 h-19 Z", Edge);
            // The fold is a closed triangle in the cut corner of the page.
            Poly(group, PaperFold, "M17 3 v6 h6 Z", Edge);
            group.Children.Add(new GeometryDrawing(null, Pen(Ink, 0.9), Geometry.Parse("M7 18 h9 M7 21 h7")));
            Poly(group, BlueLight, "M4 25 h19 v3 h-19 Z", null);
            Outline(group, "M4 25 h19", 0.8);
            // The group is returned without Frozen, so callers can add shapes or set a Transform.
            // Every caller shown passes it to Frozen itself or through a parent group.
            return group;
        }

        static void Badge(DrawingGroup g, Brush fill, double x, double y)
        {
            // The shadow is slightly larger (6.2) and offset 0.6 right and 0.8 down. The fill is
            // radius 6, and a translucent white ellipse in the upper left adds a highlight.
            Ellipse(g, Shadow, null, x + 0.6, y + 0.8, 6.2, 6.2);
            Ellipse(g, fill, Edge, x, y, 6, 6);
            Ellipse(g, Solid("#33FFFFFF"), null, x - 1.2, y - 2, 3.8, 2.4);
        }

        static void Poly(DrawingGroup g, Brush fill, string data, Brush edge = null)
            => g.Children.Add(new GeometryDrawing(fill, edge == null ? null : Pen(edge, 0.9), Geometry.Parse(data)));

        static void Outline(DrawingGroup g, string data, double thickness = 0.9)
            => g.Children.Add(new GeometryDrawing(null, Pen(Edge, thickness), Geometry.Parse(data)));

        static void Ellipse(DrawingGroup g, Brush fill, Brush edge, double x, double y, double rx, double ry)
            => g.Children.Add(new GeometryDrawing(fill, edge == null ? null : Pen(edge, 0.9),
                new EllipseGeometry(new Point(x, y), rx, ry)));

        static Pen Pen(Brush brush, double thickness)
        {
            // Pens get round joins and caps, so thick strokes and sharp path corners end smoothly.
            // Freezing lets the pen be shared, and a caller that changes one has to Clone it
            // first.
            var pen = new Pen(brush, thickness) { LineJoin = PenLineJoin.Round, StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
            pen.Freeze();
            return pen;
        }

        static Brush Solid(string color)
        {
            // The colour string is parsed by ColorConverter: six hex digits give an opaque colour,
            // and eight digits put alpha first, as in Shadow.
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
            brush.Freeze();
            return brush;
        }

        static Brush Vertical(string top, string bottom)
        {
            // An angle of 90 runs the gradient from the top colour at the top of each shape's
            // bounds to the bottom colour at its foot.
            var brush = new LinearGradientBrush((Color)ColorConverter.ConvertFromString(top), (Color)ColorConverter.ConvertFromString(bottom), 90);
            brush.Freeze();
            return brush;
        }

        static Drawing Frozen(DrawingGroup g)
        {
            // Freezing a DrawingGroup also freezes its children, including pens built unfrozen by
            // BarLine, SlabBar and local helpers.
            g.Freeze();
            return g;
        }

        /// <summary>
        /// Edge is the default outline colour for Poly, Ellipse, Outline and Badge.
        /// </summary>
        static readonly Brush Edge = Solid("#34414E");
        static readonly Brush Paper = Vertical("#FFFFFF", "#EEF2F6");
        static readonly Brush PaperFold = Solid("#D5DDE6");
        static readonly Brush Ink = Solid("#8A97A5");
        /// <summary>
        /// Top, Left and Right are the light, medium and darker greys for the three visible faces
        /// of isometric boxes.
        /// </summary>
        static readonly Brush Top = Solid("#EEF1F4");
        static readonly Brush Left = Solid("#C9D0D8");
        static readonly Brush Right = Solid("#A7B1BC");
        static readonly Brush Blue = Vertical("#7DBBF3", "#2C76CC");
        static readonly Brush BlueDark = Vertical("#4C93DE", "#1F5DA8");
        static readonly Brush BlueLight = Solid("#CFE5FA");
        static readonly Brush Green = Vertical("#6CC46F", "#2E8B3E");
        static readonly Brush Red = Solid("#D9412B");
        static readonly Brush Gold = Vertical("#FFD978", "#F2A33A");
        /// <summary>
        /// Shadow is translucent black used under icons and behind sheets.
        /// </summary>
        static readonly Brush Shadow = Solid("#26000000");
        static readonly Brush White = Solid("#FFFFFF");
        static readonly Brush BeamBar = Solid("#2C76CC");
        static readonly Brush BeamConcrete = Solid("#E9EEF3");
        static readonly Brush BeamColumn = Solid("#C9D2DC");
        static readonly Brush Moment = Solid("#F6C9C9");
        static readonly Brush SlabTopBar = Solid("#C8545A");
        static readonly Brush Soil = Solid("#A08660");
        static readonly Brush StairNosing = Solid("#8E5BD0");
    }
