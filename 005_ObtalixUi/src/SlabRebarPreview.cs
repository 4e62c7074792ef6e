using System.Windows.Input;
using System.Windows.Shapes;
using Obtalix.Core.Rebar;

namespace Obtalix.Ui;

/// <summary>
/// The plan of one floor and its bars: each bay tinted by its slab type, the beams and openings,
/// and every bar line of the plan in its layer's colour. The page being edited can put one layer
/// in front; the others go pale. Also holds the drawing helpers the other rebar previews share.
/// </summary>
public sealed class SlabRebarPreview
{
    /// <summary>One floor as the planner reads it: its outline, bays, thickness, covers and openings.</summary>
    public sealed record Floor(IReadOnlyList<SbPt> Outline, IReadOnlyList<SbBay> Bays, double Thickness,
        double CoverTop, double CoverBottom, IReadOnlyList<IReadOnlyList<SbPt>>? Holes = null);

    /// <summary>One tint per slab type, in the order the types are listed.</summary>
    public static readonly Color[] TypeColours =
    [
        Color.FromRgb(0xDC, 0xE8, 0xF6), Color.FromRgb(0xE2, 0xF1, 0xE4), Color.FromRgb(0xF8, 0xE9, 0xD8),
        Color.FromRgb(0xEE, 0xE3, 0xF5), Color.FromRgb(0xF6, 0xE0, 0xE0), Color.FromRgb(0xE0, 0xF2, 0xF2),
    ];

    /// <summary>The colour of extra bars: additional, corner and nosing bars.</summary>
    public static readonly Color Extra = Color.FromRgb(0x8E, 0x44, 0xAD);

    private static readonly SolidColorBrush Ink = new(Color.FromRgb(74, 97, 121));
    private static readonly SolidColorBrush Pale = new(Color.FromRgb(205, 212, 220));
    private static readonly SolidColorBrush Beam = new(SlabRebarPictures.Beam);

    private readonly Canvas _canvas = new() { ClipToBounds = true, Background = Brushes.White, MinHeight = 320 };
    private readonly TextBlock _title = new() { FontSize = 12, Foreground = Ink, Margin = new Thickness(2, 0, 2, 6), TextWrapping = TextWrapping.Wrap };
    private Floor? _floor;
    private SbPlan? _plan;
    private IReadOnlyList<string> _marks = [];
    private IReadOnlyDictionary<int, string> _typeOf = new Dictionary<int, string>();
    private int _sample;

    public SlabRebarPreview()
    {
        _canvas.SizeChanged += (_, _) => Draw();
        var panel = new DockPanel();
        DockPanel.SetDock(_title, Dock.Top);
        panel.Children.Add(_title);
        panel.Children.Add(Zoomable(_canvas));
        Element = panel;
    }

    public FrameworkElement Element { get; }

    /// <summary>A topping slab sits on the floor below, so it draws no beams.</summary>
    public bool Topping { get; set; }

    /// <summary>The layer in front: "bottom", "top", or empty for all.</summary>
    public string Focus { get; set; } = "";

    /// <summary>Draws a floor and its plan; <paramref name="sampleBay"/> is outlined as the sample.</summary>
    public void Show(Floor floor, SbPlan plan, IReadOnlyList<string> marks, IReadOnlyDictionary<int, string> typeOf,
        int sampleBay, string title)
    {
        (_floor, _plan, _marks, _typeOf, _sample) = (floor, plan, marks, typeOf, sampleBay);
        _title.Text = title;
        Draw();
    }

    private void Draw()
    {
        _canvas.Children.Clear();
        if (_floor is not { Outline.Count: > 2 } floor || _canvas.ActualWidth < 20 || _canvas.ActualHeight < 20) return;
        double x0 = floor.Outline.Min(p => p.X), x1 = floor.Outline.Max(p => p.X);
        double y0 = floor.Outline.Min(p => p.Y), y1 = floor.Outline.Max(p => p.Y);
        // One scale for both axes, with a 24 px margin; model y points up, the screen's down.
        var k = Math.Min((_canvas.ActualWidth - 48) / Math.Max(x1 - x0, 1), (_canvas.ActualHeight - 48) / Math.Max(y1 - y0, 1));
        Point P(double x, double y) => new(24 + (x - x0) * k, _canvas.ActualHeight - 24 - (y - y0) * k);

        foreach (var bay in floor.Bays)
        {
            var mark = _typeOf.TryGetValue(bay.No, out var m) ? m : null;
            var index = mark is null ? -1 : _marks.ToList().IndexOf(mark);
            var fill = index < 0 ? Brushes.White : new SolidColorBrush(TypeColours[index % TypeColours.Length]);
            Add(Outline([P(bay.X0, bay.Y0), P(bay.X1, bay.Y0), P(bay.X1, bay.Y1), P(bay.X0, bay.Y1)], fill,
                bay.No == _sample ? Ink : Pale, bay.No == _sample ? 2 : 1));
            var label = new TextBlock { Text = $"{mark ?? "–"} · {bay.No}", FontSize = 11, Foreground = Ink };
            var centre = P((bay.X0 + bay.X1) / 2, (bay.Y0 + bay.Y1) / 2);
            Canvas.SetLeft(label, centre.X - 14);
            Canvas.SetTop(label, centre.Y - 8);
            _canvas.Children.Add(label);
            if (Topping) continue;
            foreach (var (side, a, b) in new[]
            {
                (bay.LeftBeam, P(bay.X0, bay.Y0), P(bay.X0, bay.Y1)), (bay.RightBeam, P(bay.X1, bay.Y0), P(bay.X1, bay.Y1)),
                (bay.BottomBeam, P(bay.X0, bay.Y0), P(bay.X1, bay.Y0)), (bay.TopBeam, P(bay.X0, bay.Y1), P(bay.X1, bay.Y1)),
            })
                if (side is not null) Add(new Line { X1 = a.X, Y1 = a.Y, X2 = b.X, Y2 = b.Y, Stroke = Beam, StrokeThickness = 5, Opacity = 0.8 });
        }
        Add(Outline(floor.Outline.Select(p => P(p.X, p.Y)).ToList(), null, Ink, 1.5));
        foreach (var hole in floor.Holes ?? [])
            Add(Outline(hole.Select(p => P(p.X, p.Y)).ToList(), Brushes.White, Ink, 1));

        foreach (var bar in _plan?.Bars ?? [])
        {
            var colour = bar.Role.Contains("extra", StringComparison.OrdinalIgnoreCase) || bar.Role.Contains("corner", StringComparison.OrdinalIgnoreCase)
                ? Extra
                : bar.Top ? (bar.Role.Contains("minor", StringComparison.OrdinalIgnoreCase) ? SlabRebarPictures.TopMinor : SlabRebarPictures.Top)
                : bar.Role.Contains("minor", StringComparison.OrdinalIgnoreCase) ? SlabRebarPictures.BottomMinor : SlabRebarPictures.Bottom;
            // The layer not being edited goes pale, so the one in front reads at once.
            var behind = Focus == "bottom" && bar.Top || Focus == "top" && !bar.Top;
            var a = P(bar.A.X, bar.A.Y);
            var b = P(bar.B.X, bar.B.Y);
            Add(new Line
            {
                X1 = a.X, Y1 = a.Y, X2 = b.X, Y2 = b.Y, StrokeThickness = behind ? 1 : 2,
                Stroke = behind ? Pale : new SolidColorBrush(colour), StrokeDashArray = bar.Top ? new DoubleCollection { 5, 3 } : null,
                ToolTip = $"{bar.Mark} · {bar.Role} · {bar.Count} เส้น",
            });
        }
    }

    private void Add(UIElement element) => _canvas.Children.Add(element);

    private static Polygon Outline(IReadOnlyList<Point> points, Brush? fill, Brush stroke, double thickness) =>
        new() { Points = [.. points], Fill = fill, Stroke = stroke, StrokeThickness = thickness };

    /// <summary>
    /// The canvas in a frame that zooms with the wheel about the cursor and pans with a drag;
    /// a double click puts it back.
    /// </summary>
    public static FrameworkElement Zoomable(Canvas canvas)
    {
        var zoom = new MatrixTransform();
        canvas.RenderTransform = zoom;
        var frame = new Border { ClipToBounds = true, Background = Brushes.White, Child = canvas };
        Point? drag = null;
        frame.MouseWheel += (_, e) =>
        {
            var at = e.GetPosition(canvas);
            var m = zoom.Matrix;
            var f = Math.Pow(1.15, e.Delta / 120.0);
            m.ScaleAtPrepend(f, f, at.X, at.Y);
            zoom.Matrix = m;
            e.Handled = true;
        };
        frame.MouseLeftButtonDown += (_, e) =>
        {
            if (e.ClickCount == 2) { zoom.Matrix = Matrix.Identity; return; }
            drag = e.GetPosition(frame);
            frame.CaptureMouse();
        };
        frame.MouseMove += (_, e) =>
        {
            if (drag is not { } from || e.LeftButton != MouseButtonState.Pressed) return;
            var now = e.GetPosition(frame);
            var m = zoom.Matrix;
            m.Translate(now.X - from.X, now.Y - from.Y);
            zoom.Matrix = m;
            drag = now;
        };
        frame.MouseLeftButtonUp += (_, _) => { drag = null; frame.ReleaseMouseCapture(); };
        return frame;
    }

    /// <summary>
    /// A dimension from (x1, y1) to (x2, y2) with its text: along it when <paramref name="horizontal"/>,
    /// above the line when <paramref name="above"/>, turned upright for a vertical one when
    /// <paramref name="turn"/>. <paramref name="from1"/> and <paramref name="from2"/> are where the
    /// measured points sit across the line (y for a horizontal dimension, x for a vertical one);
    /// given, an extension line runs from there to the dimension.
    /// </summary>
    public static void Dimension(Canvas canvas, double x1, double y1, double x2, double y2, string text,
        bool horizontal, bool above, double? from1, double? from2, bool turn)
    {
        var brush = new SolidColorBrush(Color.FromRgb(90, 106, 124));
        void Draw(double ax, double ay, double bx, double by, double width) =>
            canvas.Children.Add(new Line { X1 = ax, Y1 = ay, X2 = bx, Y2 = by, Stroke = brush, StrokeThickness = width });
        if (from1 is { } f1) { if (horizontal) Draw(x1, f1, x1, y1, 0.6); else Draw(f1, y1, x1, y1, 0.6); }
        if (from2 is { } f2) { if (horizontal) Draw(x2, f2, x2, y2, 0.6); else Draw(f2, y2, x2, y2, 0.6); }
        Draw(x1, y1, x2, y2, 0.9);
        // A short slash at each end, as a drawing marks a dimension's limits.
        foreach (var (x, y) in new[] { (x1, y1), (x2, y2) }) Draw(x - 3, y + 3, x + 3, y - 3, 1.2);

        var label = new TextBlock { Text = text, FontSize = 10.5, Foreground = brush };
        label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var (w, h) = (label.DesiredSize.Width, label.DesiredSize.Height);
        var (mx, my) = ((x1 + x2) / 2, (y1 + y2) / 2);
        if (horizontal)
        {
            Canvas.SetLeft(label, mx - w / 2);
            Canvas.SetTop(label, above ? my - h - 1 : my + 1);
        }
        else if (turn)
        {
            label.RenderTransform = new RotateTransform(-90);
            Canvas.SetLeft(label, mx - h - 1);
            Canvas.SetTop(label, my + w / 2);
        }
        else
        {
            Canvas.SetLeft(label, mx + 3);
            Canvas.SetTop(label, my - h / 2);
        }
        canvas.Children.Add(label);
    }
}
