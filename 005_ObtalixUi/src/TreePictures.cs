/*
 * Turns the tree outline that TreeShapes.Draw returns for a style number into a frozen
 * DrawingImage and caches it, so later calls for that style return the same instance. Each picture
 * stacks, in paint order, an invisible 2.4-unit square, the filled polygons, the open lines and an
 * optional centre dot, all in Core units with y flipped for WPF.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Obtalix.Core.Views;

namespace Obtalix.Ui;

// แปลงเรขาคณิตจาก Obtalix.Core ไปเป็น DrawingImage — โหมดแสดงอย่างเดียว
// จึงไม่มี Expression/Binding และใช้ DrawingImage ตรง ๆ
// Core เก็บพิกัดแบบคณิต (y ขึ้น) UI พลิกเป็น y-down ตอนสร้าง Geometry
public static class TreePictures
{
    private static readonly Brush Light = Frozen(Color.FromRgb(185, 213, 154));  // สว่าง (#B9D59A)
    private static readonly Brush Dark = Frozen(Color.FromRgb(79, 122, 52));   // เข้ม   (#4F7A34)
    private static readonly Dictionary<int, ImageSource> Made = [];

    public static ImageSource Of(int style)
    {
        if (Made.TryGetValue(style, out var done)) return done;

        var shape = TreeShapes.Draw(style);

        // The thickness is in shape units, one ninety-sixth of the 2.4 frame width.
        var pen = new Pen(Dark, 0.025)
        {
            LineJoin = PenLineJoin.Round,
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round
        };
        pen.Freeze();

        var group = new DrawingGroup();

        // สี่เหลี่ยมโปร่งใส 2.4×2.4 หน่วย ศูนย์กลางที่ 0,0 — ให้ทุกรูปมีกรอบเท่ากัน
        group.Children.Add(new GeometryDrawing(Brushes.Transparent, null,
            new RectangleGeometry(new Rect(-1.2, -1.2, 2.4, 2.4))));

        // Fills go first so that lines and the dot paint over them; Edge decides whether a fill
        // gets the dark outline.
        foreach (var f in shape.Fills)
            group.Children.Add(new GeometryDrawing(f.Dark ? Dark : Light, f.Edge ? pen : null,
                Shape(f.Points, closed: true)));

        foreach (var l in shape.Lines)
            group.Children.Add(new GeometryDrawing(null, pen, Shape(l, closed: false)));

        // A Dot of zero or less skips the circle.
        if (shape.Dot > 0)
            group.Children.Add(new GeometryDrawing(Dark, null,
                new EllipseGeometry(new Point(0, 0), shape.Dot, shape.Dot)));

        group.Freeze();
        var image = new DrawingImage(group);
        image.Freeze();

        Made[style] = image;
        return image;
    }

    // y พลิก — Core ใช้ y ขึ้น
    private static StreamGeometry Shape(IReadOnlyList<TreePoint> points, bool closed)
    {
        var geometry = new StreamGeometry();
        using (var ctx = geometry.Open())
        {
            // At least one point is required, since points[0] on an empty list throws; closed sets
            // both filled and closed, so open lines are never filled, and (0.3, 0.8) becomes (0.3,
            // -0.8), above the centre.
            ctx.BeginFigure(new Point(points[0].X, -points[0].Y), closed, closed);
            ctx.PolyLineTo(points.Skip(1).Select(p => new Point(p.X, -p.Y)).ToList(),
                isStroked: true, isSmoothJoin: true);
        }
        geometry.Freeze();
        return geometry;
    }

    private static Brush Frozen(Color colour)
    {
        var b = new SolidColorBrush(colour);
        b.Freeze();
        return b;
    }
}
