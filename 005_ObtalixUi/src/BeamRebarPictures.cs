/*
 * Builds small WPF pictures of beam reinforcement. Each public method fills a new DrawingGroup
 * with filled and stroked path geometries in its own coordinate space, then passes it to
 * RP.Picture with a width and height derived from size. Colours and the Fill, Stroke, Dots and
 * Picture helpers come from RebarPictures, so beam and column pictures share one palette. Box and
 * Beam are private helpers that several pictures draw on. Shapes are added in painting order, so
 * later ones cover earlier ones.
 */
using System;
using System.Windows;
using System.Windows.Media;
using Obtalix.Core.Rebar;
using Obtalix.Ui.Rebar;
using RP = Obtalix.Ui.Rebar.RebarPictures;

namespace Obtalix.Ui
{
    /// <summary>梁鉄筋が参照する図の入口。鉄筋の色と画材は柱と共通。梁に固有の図だけをここで描く。</summary>
    public static class BeamRebarPictures
    {
        /// <summary>
        /// Public re-exports of the shared palette, so callers can colour beam legends from this
        /// class alone.
        /// </summary>
        public static readonly Color Main = RP.Main;
        public static readonly Color Extra = RP.Extra;
        public static readonly Color Tie = RP.Tie;
        public static readonly Color Special = RP.Special;
        static readonly Color Concrete = RP.Concrete, Edge = RP.Edge, Col = RP.Column, RedC = RP.Red;

        /// <summary>梁固有の分類図。</summary>
        public static UIElement Category(string key, double size = 40)
        {
            // 領域の図は柱と共有する。
            if (key is "preset" or "summary" or "check")
                return ColumnRebarPictures.Category(key == "check" ? "summary" : key, size);
            // The root picture is drawn at 0.7 of size; for size 40, Root receives 28 and returns
            // a 44.8 by 28 element.
            if (key == "root")
                return Root(BmRoot.Beam, size * 0.7);

            // Any key not matched below leaves the group empty, and it still reaches RP.Picture.
            DrawingGroup d = new();
            switch (key)
            {
                case "section":
                    RP.Fill(d, Concrete, Edge, "M12 4 H28 V28 H12 Z");
                    RP.Stroke(d, Tie, 1.4, "M14.5 6.5 H25.5 V25.5 H14.5 Z");
                    RP.Dots(d, Main, 1.6, (16.5, 8.5), (23.5, 8.5), (16.5, 23.5), (20, 23.5), (23.5, 23.5));
                    break;
                case "cover":
                    RP.Fill(d, Concrete, Edge, "M10 4 H30 V28 H10 Z");
                    // Built directly rather than through RP.Stroke because it needs a dash style:
                    // dashes 2 long with 1.5 gaps, between the concrete outline and the tie.
                    d.Children.Add(new GeometryDrawing(null, new Pen(new SolidColorBrush(RedC), 1)
                    { DashStyle = new DashStyle(new[] { 2.0, 1.5 }, 0) }, Geometry.Parse("M14 8 H26 V24 H14 Z")));
                    RP.Stroke(d, Tie, 1.4, "M15.5 9.5 H24.5 V22.5 H15.5 Z");
                    break;
                case "main":
                    // Beam paints columns, beam and joints first, so the bars stroked next sit on
                    // top.
                    Beam(d);
                    RP.Stroke(d, Main, 2.0, "M4 12 H36 M4 20 H36");
                    break;
                case "extra":
                    Beam(d);
                    RP.Stroke(d, Main, 1.2, "M4 12 H36 M4 20 H36");
                    // Extra bars lie just inside the main bars: one near the top at mid-span, two
                    // near the bottom at the ends.
                    RP.Stroke(d, Extra, 2.2, "M13 14 H27 M6 18 H16 M24 18 H34");
                    break;
                case "ends":
                    RP.Fill(d, Col, Edge, "M2 4 H10 V30 H2 Z"); // 左端の柱
                    RP.Fill(d, Concrete, Edge, "M10 10 H38 V22 H10 Z");
                    RP.Stroke(d, Main, 2, "M5 19 V12 H36 M5 13 V20 H36"); // 「]」状
                    RP.Stroke(d, RedC, 0.9, "M18 6 V10 M28 6 V10 M18 8 H28");
                    break;
                case "ties":
                    Beam(d);
                    RP.Stroke(d, Tie, 1.3, "M12 11 V21 M14 11 V21 M16 11 V21 M21 11 V21 M26 11 V21 M28 11 V21");
                    RP.Stroke(d, Main, 1.0, "M4 12 H36 M4 20 H36");
                    break;
            }

            // Width is size and height is 0.8 of size, e.g. 40 by 32.
            return RP.Picture(d, size, size * 0.8);
        }

        /// <summary>あばら筋の配置。</summary>
        public static UIElement TiePattern(BmTiePattern pattern, double size = 40)
        {
            DrawingGroup d = new();
            RP.Fill(d, Concrete, Edge, "M7 2 H33 V38 H7 Z");
            // Double draws two overlapping hoops, the second in the Special colour, which share
            // the middle of the section; any other pattern draws one hoop.
            if (pattern == BmTiePattern.Double)
            {
                RP.Stroke(d, Tie, 1.6, "M10 5 H22.5 V35 H10 Z");
                RP.Stroke(d, Special, 1.6, "M17.5 5.8 H30 V34.2 H17.5 Z");
            }
            else RP.Stroke(d, Tie, 1.8, "M10 5 H30 V35 H10 Z");
            RP.Dots(d, Main, 1.9, (12.5, 7.5), (20, 7.5), (27.5, 7.5), (12.5, 32.5), (20, 32.5), (27.5, 32.5));
            return RP.Picture(d, size, size);
        }

        /// <summary>既定密度と密度ゾーン。端部の密な間隔を図に乗せる。</summary>
        public static UIElement TieMode(bool zoned, double size = 40)
        {
            DrawingGroup d = new();
            RP.Fill(d, Col, Edge, "M2 4 H8 V36 H2 Z M56 4 H62 V36 H56 Z");
            RP.Fill(d, Concrete, Edge, "M8 12 H56 V28 H8 Z");
            // Zoned ties are 3 apart at both ends (11 to 20, 44 to 53) and 6 apart in between; the
            // default ties are evenly 5 apart from 11 to 51. Invariant formatting keeps the
            // decimal point a dot whatever the culture.
            foreach (double x in zoned
                    ? new[] { 11.0, 14, 17, 20, 26, 32, 38, 44, 47, 50, 53 }
                    : new double[] { 11, 16, 21, 26, 31, 36, 41, 46, 51 })
                RP.Stroke(d, Tie, 1.3, FormattableString.Invariant($"M{x} 14 V26"));
            RP.Stroke(d, Main, 1.6, "M8 15 H56 M8 25 H56");
            return RP.Picture(d, size * 1.6, size);
        }

        /// <summary>
        /// Draws an oblique block: a front rectangle, a top face shifted dx right and dy up, and a
        /// right side face.
        /// </summary>
        static void Box(DrawingGroup g, double x, double y, double w, double h, double dx, double dy, Color face)
        {
            // The top is 18 lighter per channel, clamped at 255, and the side is 85% of the face,
            // truncated; face (201, 210, 220) gives top (219, 228, 238) and side (170, 178, 187).
            Color top = Color.FromRgb((byte)Math.Min(255, face.R + 18), (byte)Math.Min(255, face.G + 18), (byte)Math.Min(255, face.B + 18));
            Color side = Color.FromRgb((byte)(face.R * 0.85), (byte)(face.G * 0.85), (byte)(face.B * 0.85));
            RP.Fill(g, face, Edge, FormattableString.Invariant($"M{x} {y} H{x + w} V{y + h} H{x} Z"));
            RP.Fill(g, top, Edge, FormattableString.Invariant($"M{x} {y} L{x + dx} {y - dy} H{x + w + dx} L{x + w} {y} Z"));
            RP.Fill(g, side, Edge, FormattableString.Invariant($"M{x + w} {y} L{x + w + dx} {y - dy} V{y + h - dy} L{x + w} {y + h} Z"));
        }

        /// <summary>差し筋の加工。</summary>
        public static UIElement Root(BmRoot root, double size = 40)
        {
            DrawingGroup d = new();
            // c colours the vertical member and cut faces; mol colours the beam bodies.
            Color c = Color.FromRgb(201, 210, 220), mol = Color.FromRgb(228, 233, 239);
            switch (root)
            {
                case BmRoot.Column:
                    Box(d, 8, 6, 8, 32, 4, 3, c);
                    Box(d, 16, 12, 40, 9, 4, 3, mol);
                    break;
                case BmRoot.Beam:
                    RP.Fill(d, c, Edge, "M4 26 L20 14 H26 L10 26 Z"); // 上向きの切り口
                    RP.Fill(d, Color.FromRgb(184, 195, 207), Edge, "M4 26 H10 V33 H4 Z M10 26 L26 14 V21 L10 33 Z"); // 下向きの切り口
                    Box(d, 17, 15, 39, 9, 4, 3, mol);
                    break;
                // Covers Midspan and every value other than Column and Beam.
                default:
                    Box(d, 24, 6, 7, 32, 4, 3, c); // 柱
                    Box(d, 2, 12, 22, 9, 4, 3, mol); // 梁の左端
                    Box(d, 31, 12, 25, 9, 4, 3, mol); // 梁の右端 (紙面の右へ抜ける)
                    break;
            }
            // top is the x where the upper bar starts: 19 for Beam, 4 for Midspan, 12 otherwise;
            // the bar runs to x 54 and turns down to y 19.
            double top = root == BmRoot.Beam ? 19 : root == BmRoot.Midspan ? 4 : 12;
            RP.Stroke(d, Main, 1.4, FormattableString.Invariant($"M{top} 14.5 H54 V19"));
            // The lower bar starts 4 right of the upper bar, except for Midspan, where it starts
            // at 26.
            RP.Stroke(d, Main, 1.4, FormattableString.Invariant($"M{(root == BmRoot.Midspan ? 26 : top + 4)} 19 H54"));
            RP.Stroke(d, Tie, 1, "M40 13.5 V20 M45 13.5 V20 M50 13.5 V20");
            return RP.Picture(d, size * 1.6, size);
        }

        /// <summary>片持梁の主筋 (上端筋)。</summary>
        public static UIElement CantTop(bool bend, double size = 40)
        {
            DrawingGroup d = new();
            RP.Fill(d, Col, Edge, "M18 4 H28 V36 H18 Z");
            // When bent, the beam starts at the column face and the bar turns down into the
            // column. When straight, the beam runs through the column, the joint is repainted over
            // it, and the bar runs past the column to x 6.
            RP.Fill(d, Concrete, Edge, bend ? "M28 10 H62 V22 H28 Z" : "M2 10 H62 V22 H2 Z");
            if (!bend) RP.Fill(d, Col, Edge, "M18 10 H28 V22 H18 Z");
            RP.Stroke(d, Main, 2.2, bend ? "M60 13 H20 V28" : "M60 13 H6");
            return RP.Picture(d, size * 1.6, size);
        }
        /// <summary>片持梁の先端での主筋の納まり。</summary>
        public static UIElement CantFree(bool toBottom, double size = 40)
        {
            DrawingGroup d = new();
            RP.Fill(d, Concrete, Edge, "M2 8 H58 V30 H2 Z");
            RP.Stroke(d, Main, 2.2, toBottom ? "M4 11 H55 V27 H4" : "M4 11 H55 V19");
            if (!toBottom) RP.Stroke(d, Main, 2.2, "M4 27 H55");
            return RP.Picture(d, size * 1.6, size);
        }
        /// <summary>片持梁の主筋 (下端筋)。</summary>
        public static UIElement CantBottom(double size = 40)
        {
            DrawingGroup d = new();
            RP.Fill(d, Col, Edge, "M4 2 H14 V38 H4 Z");
            RP.Fill(d, Concrete, Edge, "M14 12 H60 V26 H14 Z");
            RP.Stroke(d, Main, 2.2, "M8 23 H57 V17");
            // A red dimension spans from the bar's start at x 8 to the column face at x 14.
            RP.Stroke(d, RedC, 1, "M8 30 H14 M8 28 V32 M14 28 V32");
            return RP.Picture(d, size * 1.6, size);
        }

        static void Beam(DrawingGroup g)
        {
            // Columns are drawn first, then the beam over them, then the joints over the beam, so
            // the column reads as continuous through the beam.
            RP.Fill(g, Col, Edge, "M8 4 H12 V30 H8 Z M28 4 H32 V30 H28 Z");
            RP.Fill(g, Concrete, Edge, "M2 10 H38 V22 H2 Z");
            RP.Fill(g, Col, Edge, "M8 10 H12 V22 H8 Z M28 10 H32 V22 H28 Z");
        }
    }
}
