/*
 * Draws the pond cross-section onto the workbench's section canvas and provides the small styled
 * pieces (chip buttons and faces, volume pills, cards, number parsing) that the main part of
 * PondBar assembles. DrawSection takes the points stored by the last ShowResult and the tiers
 * currently typed in the table. It maps along-distance and level to canvas pixels, then layers
 * shaded cut/fill polygons, the dashed ground line, the design line, the road strip and the level
 * labels. It runs again on every ShowResult and every canvas resize, so it starts by clearing the
 * canvas.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Obtalix.Core.Pond;
using Obtalix.Ui.Theme;
using Media = System.Windows.Media;
using Controls = System.Windows.Controls;

namespace Obtalix.Ui;

public sealed partial class PondBar
{
    /// <summary>Section through the pond: original ground dashed, design line solid, cut and fill
    /// shaded between them, the road in orange and the tier levels labelled.</summary>
    private void DrawSection()
    {
        var canvas = _wb.Section;
        // Clearing first makes each call a full redraw; without it, every resize would stack
        // another copy of the drawing.
        canvas.Children.Clear();
        // Only points with a ground level take part, so every later Ground!.Value is non-null.
        var points = _section.Where(p => p.Ground.HasValue).ToList();
        // Before layout ActualWidth is 0, so the 100 px floor keeps the horizontal scale positive.
        var width = Math.Max(100, canvas.ActualWidth);
        var height = canvas.Height;
        // Fewer than two points cannot form a line, so a hint is shown instead and nothing else is
        // drawn.
        if (points.Count < 2)
        {
            canvas.Children.Add(new TextBlock { Text = "ยังไม่มีรูปตัด — นำเข้าผิวดินเดิมแล้ววาดแนวบ่อ", FontSize = 11.5, Foreground = Arctic.Brush("Muted"), Margin = new Thickness(8) });
            return;
        }
        // The vertical range spans both lines, with a missing design level falling back to ground,
        // so both lines fit on the canvas.
        var values = points.SelectMany(p => new[] { p.Ground!.Value, p.Design ?? p.Ground!.Value }).ToList();
        var z0 = values.Min();
        var z1 = values.Max();
        var a0 = points[0].Along;
        var a1 = points[^1].Along;
        const double Margin = 18;
        // This is a linear map of along onto [Margin, width − Margin], and Max(1e-6) guards a zero
        // span. Example: width 500, along 0..100 gives 4.64 px/m, so along 50 lands at 18 + 232 =
        // 250.
        double Sx(double along) => Margin + (along - a0) * ((width - 2 * Margin) / Math.Max(1e-6, a1 - a0));
        // The vertical scale fits the height but is capped at 5× the horizontal scale, which
        // limits exaggeration. Example: height 200 and a 2 m range would give 82 px/m, but at 4.64
        // px/m horizontal the cap makes it 23.2.
        var sz = Math.Min((height - 2 * Margin) / Math.Max(1e-6, z1 - z0), ((width - 2 * Margin) / Math.Max(1e-6, a1 - a0)) * 5);
        // Y is flipped because canvas y grows downward; z0 sits on the bottom margin.
        System.Windows.Point Point(double along, double z) => new(Sx(along), height - Margin - (z - z0) * sz);
        System.Windows.Point Ground(SectionPoint p) => Point(p.Along, p.Ground!.Value);
        System.Windows.Point Design(SectionPoint p) => Point(p.Along, p.Design ?? p.Ground!.Value);

        for (var i = 1; i < points.Count; i++)
        {
            var a = points[i - 1];
            var b = points[i];
            var da = a.Design ?? a.Ground!.Value;
            var db = b.Design ?? b.Ground!.Value;
            // A pair counts as cut if the design is below ground at either end, so a segment
            // crossing from cut to fill is shaded wholly as cut.
            var cutLike = da < a.Ground.Value || db < b.Ground!.Value;
            // When both ends lie within 1 mm of ground there is nothing to shade.
            if (Math.Abs(da - a.Ground.Value) < 1e-3 && Math.Abs(db - b.Ground.Value) < 1e-3)
            {
                continue;
            }
            var fill = new System.Windows.Shapes.Polygon();
            // Ground a→b followed by design b→a closes the quadrilateral without a twist.
            fill.Points = new PointCollection { Point(a.Along, a.Ground.Value), Point(b.Along, b.Ground.Value), Point(b.Along, db), Point(a.Along, da) };
            // Alpha 112 of 255 keeps the shading translucent under the lines drawn next.
            fill.Fill = new SolidColorBrush(Media.Color.FromArgb(112, (cutLike ? CutColour : FillColour).R, (cutLike ? CutColour : FillColour).G, (cutLike ? CutColour : FillColour).B));
            canvas.Children.Add(fill);
        }
        // The lines are added after the fills so they paint on top of them.
        canvas.Children.Add(new System.Windows.Shapes.Polyline { Points = new PointCollection(points.Select(Ground)), Stroke = new SolidColorBrush(Media.Color.FromRgb(138, 147, 157)), StrokeThickness = 1.2, StrokeDashArray = [4, 3] });
        canvas.Children.Add(new System.Windows.Shapes.Polyline { Points = new PointCollection(points.Select(Design)), Stroke = new SolidColorBrush(Media.Color.FromRgb(31, 111, 209)), StrokeThickness = 2 });
        // Tiers come from the table as it stands now, while the points are those of the last
        // result.
        var tiers = Tiers();
        // The road strip in orange, from its inner edge outward, labelled with its width and
        // outer slope.
        if (tiers.Count > 1)
        {
            // The road exists only with more than one tier, matching Tiers(), where the top tier
            // carries the road values; PondProfile.From gives the offset where the road starts.
            var from = PondProfile.From(tiers).RoadFrom;
            // The 1e-6 tolerance lets a point lying exactly on the road's inner edge count.
            var road = points.Where(p => p.Design.HasValue && p.Offset >= from - 1e-6).ToList();
            if (road.Count > 1)
            {
                canvas.Children.Add(new System.Windows.Shapes.Polyline
                {
                    Points = new PointCollection(road.Select(p => Point(p.Along, p.Design!.Value))),
                    Stroke = new SolidColorBrush(RoadColour),
                    StrokeThickness = 3
                });
                // The label sits up and left of the first road point, clamped at 0 so it stays on
                // the canvas.
                var at = Point(road[0].Along, road[0].Design!.Value);
                canvas.Children.Add(new TextBlock
                {
                    Text = $"ถนน {tiers[^1].Flat:0.00} ม. · ลาดนอก 1:{tiers[^1].Slope:0.0#}",
                    FontSize = 10,
                    Foreground = new SolidColorBrush(Darker(RoadColour)),
                    Margin = new Thickness(Math.Max(0, at.X - 40), Math.Max(0, at.Y - 16), 0, 0)
                });
            }
        }
        // Level labels on the right — skipped where a label would crowd the previous one.
        var shown = double.MaxValue;
        // Levels run upward, so each y is smaller than the last; a label is skipped when less than
        // 11 px above the last one drawn. Example: at 23.2 px/m, +156.00 and +156.30 are 7 px
        // apart, so +156.30 is dropped.
        foreach (var level in tiers.Select(t => t.Level).Distinct().OrderBy(l => l))
        {
            // Levels outside the plotted range would fall off the drawing.
            if (level < z0 - 1e-6 || level > z1 + 1e-6)
            {
                continue;
            }
            // Y depends only on the level; a0 is just a convenient along value.
            var y = Point(a0, level).Y;
            if (shown - y < 11)
            {
                continue;
            }
            shown = y;
            canvas.Children.Add(new TextBlock
            {
                Text = $"+{level:0.00}",
                FontSize = 10,
                Foreground = new SolidColorBrush(Media.Color.FromRgb(18, 62, 117)),
                Margin = new Thickness(width - Margin - 44, y - 13, 0, 0)
            });
        }
    }

    /// <summary>
    /// This is the shared button shell for the ground and bottom chips; PaintChips supplies their
    /// content.
    /// </summary>
    private static Controls.Button Chip() => new()
    {
        Height = 44,
        Margin = new Thickness(0, 0, 6, 0),
        Padding = new Thickness(6, 0, 8, 0),
        Background = Media.Brushes.White,
        Cursor = System.Windows.Input.Cursors.Hand,
        BorderBrush = new Media.SolidColorBrush(Line),
        BorderThickness = new Thickness(1),
        HorizontalContentAlignment = HorizontalAlignment.Left
    };

    /// <summary>
    /// When on is false the swatch turns grey and the value is muted; long values are trimmed with
    /// an ellipsis at 260 px.
    /// </summary>
    private static System.Windows.FrameworkElement ChipFace(Media.Color colour, string name, string value, bool on)
    {
        var face = new Controls.StackPanel { Orientation = Controls.Orientation.Horizontal };
        face.Children.Add(new Controls.Border { Width = 22, Height = 22, CornerRadius = new CornerRadius(4), Background = new Media.SolidColorBrush(on ? colour : Media.Color.FromRgb(227, 232, 238)), Margin = new Thickness(0, 0, 7, 0) });
        var caption = new Controls.StackPanel { VerticalAlignment = VerticalAlignment.Center };
        caption.Children.Add(new Controls.TextBlock { Text = name, FontSize = 11, Foreground = Arctic.Brush("Muted") });
        caption.Children.Add(new Controls.TextBlock { Text = value, FontSize = 12.5, MaxWidth = 260, TextTrimming = TextTrimming.CharacterEllipsis, Foreground = on ? Arctic.Brush("Text") : Arctic.Brush("Muted") });
        face.Children.Add(caption);
        face.Children.Add(new Controls.TextBlock { Text = "▾", Margin = new Thickness(8, 0, 0, 0), Foreground = Arctic.Brush("Muted"), VerticalAlignment = VerticalAlignment.Center });
        return face;
    }

    /// <summary>
    /// "–" is the not-set placeholder; comparing against it decides whether each chip looks active.
    /// </summary>
    private void PaintChips()
    {
        _groundChip.Content = ChipFace(Media.Color.FromRgb(201, 184, 154), "ผิวดินเดิม", _ground, _ground != "–");
        _groundChip.ToolTip = "นำเข้า OBJ · PLY (เมตร · Z ขึ้น · Z = ระดับ) หรือใช้ Toposolid ในไฟล์ · วาดขอบเขต = ใช้เฉพาะผิวดินในกรอบ";
        _bottomChip.Content = ChipFace(Media.Color.FromRgb(156, 196, 238), "ก้นบ่อ", _bottom, _bottom != "–");
        _bottomChip.ToolTip = "ขนาดก้นบ่อที่ได้จากแนวที่วาด — คลิก = วาดแนวบ่อใหม่ หรือเลือก Toposolid ที่วาดไว้ / บ่อที่สร้างแล้ว";
    }

    private static Controls.TextBlock Big(Media.Color colour) => new()
    {
        FontSize = 20,
        FontWeight = FontWeights.Medium,
        Foreground = new Media.SolidColorBrush(Darker(colour))
    };

    /// <summary>
    /// Each channel is scaled to 55% and truncated; RoadColour (224,122,16) becomes (123,67,8).
    /// </summary>
    private static Media.Color Darker(Media.Color c) => Media.Color.FromRgb((byte)(c.R * 0.55), (byte)(c.G * 0.55), (byte)(c.B * 0.55));

    /// <summary>
    /// The value TextBlock is passed in, so the caller keeps it and later updates its Text (_cut
    /// and _fill).
    /// </summary>
    private static Controls.Border Volume(string label, Controls.TextBlock value, Media.Color colour)
    {
        var border = new Controls.Border { CornerRadius = new CornerRadius(4), Background = new Media.SolidColorBrush(Media.Color.FromArgb(36, colour.R, colour.G, colour.B)), Padding = new Thickness(10, 6, 10, 6) };
        var stack = new Controls.StackPanel();
        stack.Children.Add(new Controls.TextBlock { Text = label, FontSize = 11, Foreground = new Media.SolidColorBrush(Darker(colour)) });
        stack.Children.Add(value);
        border.Child = stack;
        return border;
    }

    private static Border Card(System.Windows.UIElement child, Thickness padding) => new()
    {
        BorderBrush = new Media.SolidColorBrush(Line),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(8),
        Padding = padding,
        Margin = new Thickness(0, 0, 0, 8),
        Child = child
    };

    /// <summary>
    /// Parsing uses the invariant culture, so "." is the decimal mark whatever the system locale
    /// is. Text that does not parse returns fallback; for example "1,5" fails under
    /// NumberStyles.Float.
    /// </summary>
    private static double Number(string text, double fallback) =>
        double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value) ? value : fallback;
}
