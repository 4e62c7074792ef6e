/*
 * Draws a length annotation onto a WPF Canvas: faint extension lines from the measured points to
 * an offset dimension line, then the line with dot caps, then a tinted label. Each call only
 * appends children to the canvas and keeps no state.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Obtalix.Ui;

/// <summary>
/// Shared dimensioning kit (WPF side). <c>off</c> is the offset perpendicular from
/// line <c>a→b</c> to the dimension line.
/// </summary>
public static class DimKit
{
    public static void Draw(Canvas canvas, Point a, Point b, Vector off, string text, Color colour)
    {
        var brush = new SolidColorBrush(colour);
        var d1 = a + off;
        var d2 = b + off;

        // Below half a unit, the offset gives no usable direction, so extension lines are skipped.
        // They start 3 units out from a and b and overrun the line by 4.
        if (off.Length > 0.5)
        {
            var u = off; u.Normalize();
            var lead = new SolidColorBrush(Color.FromArgb(110, colour.R, colour.G, colour.B));
            canvas.Children.Add(new Line { X1 = a.X + u.X * 3, Y1 = a.Y + u.Y * 3, X2 = d1.X + u.X * 4, Y2 = d1.Y + u.Y * 4, Stroke = lead, StrokeThickness = 0.8 });
            canvas.Children.Add(new Line { X1 = b.X + u.X * 3, Y1 = b.Y + u.Y * 3, X2 = d2.X + u.X * 4, Y2 = d2.Y + u.Y * 4, Stroke = lead, StrokeThickness = 0.8 });
        }
        canvas.Children.Add(new Line { X1 = d1.X, Y1 = d1.Y, X2 = d2.X, Y2 = d2.Y, Stroke = brush, StrokeThickness = 1 });
        foreach (var p in new[] { d1, d2 })
        {
            var cap = new Ellipse { Width = 5, Height = 5, Fill = brush };
            Canvas.SetLeft(cap, p.X - 2.5); Canvas.SetTop(cap, p.Y - 2.5);
            canvas.Children.Add(cap);
        }

        // Blends the colour 12% over white, so a channel of 0 becomes 224.
        var tb = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(255,
                (byte)(255 - (255 - colour.R) * 0.12), (byte)(255 - (255 - colour.G) * 0.12), (byte)(255 - (255 - colour.B) * 0.12))),
            CornerRadius = new CornerRadius(3), Padding = new Thickness(4, 0, 4, 1),
            Child = new TextBlock { Text = text, FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = brush }
        };
        // Measuring unbounded gives the label's natural size before placement.
        tb.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var size = tb.DesiredSize;

        var mid = new Point((d1.X + d2.X) / 2, (d1.Y + d2.Y) / 2);
        var len = d2 - d1;
        // Uses the label width for mostly horizontal lines and its height otherwise.
        var needed = Math.Abs(len.X) > Math.Abs(len.Y) ? size.Width : size.Height;
        // For example, a 40-unit horizontal line with a 38-wide label gives 40 < 48, so the label
        // moves out along the offset (or the line's normal if there is none).
        if (len.Length < needed + 10)
        {
            var u2 = off.Length > 0.5 ? off : new Vector(-len.Y, len.X);
            u2.Normalize();
            mid = mid + new Vector(u2.X * (size.Width / 2 + 5), u2.Y * (size.Height / 2 + 4));
        }
        Canvas.SetLeft(tb, mid.X - size.Width / 2);
        Canvas.SetTop(tb, mid.Y - size.Height / 2);
        canvas.Children.Add(tb);
    }
}
