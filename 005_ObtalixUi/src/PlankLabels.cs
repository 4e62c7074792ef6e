/*
 * Shows a borderless, transparent overlay window above a plan view, with a badge per label and a
 * card that draws a plank's cross-section. The constructor builds the window and a 60 ms timer;
 * Show starts the timer, whose ticks call Place to re-project every badge through the supplied
 * toScreen callback and refit the window to the follow rectangle. SetLabels rebuilds the badges
 * and SetSection rebuilds or hides the card; each public method does nothing once Close has run.
 * Clicking a badge's swap button raises Turn with that label's Index.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using DispatcherTimer = System.Windows.Threading.DispatcherTimer;

namespace Obtalix.Ui;

/// <summary>
/// ป้ายข้อมูลค้างบนภาพแปลน + การ์ดสรุปรูปตัดของแผ่นที่ถูกเลือก
/// </summary>
public sealed class PlankLabels
{
    /// <summary>
    /// Win32 extended-style index and flags: a tool window stays out of the taskbar and Alt+Tab,
    /// and a no-activate window does not take focus when clicked.
    /// </summary>
    const int ExStyle = -20;
    const int ToolWindow = 0x80;
    const int NoActivate = 0x08000000;

    [DllImport("user32.dll")] static extern int GetWindowLong(nint window, int index);
    [DllImport("user32.dll")] static extern int SetWindowLong(nint window, int index, int value);

    readonly Window _window;
    readonly Border _card;
    readonly DispatcherTimer _timer;
    readonly Func<double, double, Point?> _toScreen;
    readonly Func<Rect>? _follow;
    readonly Canvas _canvas = new();
    readonly List<(PlankLabel, FrameworkElement)> _labels = new();
    /// <summary>
    /// Converts device pixels to device-independent units; it stays the identity until the window's
    /// presentation source exists.
    /// </summary>
    Matrix _fromDevice = Matrix.Identity;
    /// <summary>
    /// Overlay bounds in device pixels; Fit converts them to window units.
    /// </summary>
    Rect _area;
    bool _closed;

    public PlankLabels(Rect area, Func<double, double, Point?> toScreen, nint owner,
        Func<Rect>? follow = null)
    {
        _toScreen = toScreen;
        _area = area;
        _follow = follow;

        _card = new Border { Width = 360, Background = Brushes.White, BorderBrush = Line,
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Padding = new Thickness(12, 8, 12, 10),
            Visibility = Visibility.Collapsed,
            Effect = new DropShadowEffect { BlurRadius = 14, ShadowDepth = 3, Opacity = 0.18 } };
        // The card is added once and stays on the canvas; SetLabels removes only badges.
        _canvas.Children.Add(_card);

        _window = new Window
        {
            WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = Brushes.Transparent,
            ShowInTaskbar = false, ShowActivated = false, ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.Manual, Focusable = false,
            Content = _canvas, FontFamily = new FontFamily("Kanit, Segoe UI")
        };
        if (owner != nint.Zero) new WindowInteropHelper(_window).Owner = owner;

        // The handle and the DPI transform exist only after SourceInitialized, so the style change
        // and the first Fit happen here rather than in the constructor.
        _window.SourceInitialized += (_, _) =>
        {
            nint handle = new WindowInteropHelper(_window).Handle;
            SetWindowLong(handle, ExStyle, GetWindowLong(handle, ExStyle) | ToolWindow | NoActivate);
            var pm = PresentationSource.FromVisual(_window)?.CompositionTarget;
            // On a 150% display the transform scales by 1/1.5, so a 1500-pixel-wide area becomes a
            // 1000-unit window.
            if (pm is not null) _fromDevice = pm.TransformFromDevice;
            Fit();
            // Pins the card 150 units from the overlay's right edge and 16 from its top.
            Canvas.SetRight(_card, 150); Canvas.SetTop(_card, 16);
        };

        // Render priority and a 60 ms interval let badges follow the plan as it pans or zooms,
        // even though no change event is raised.
        _timer = new DispatcherTimer(System.Windows.Threading.DispatcherPriority.Render)
            { Interval = TimeSpan.FromMilliseconds(60) };
        _timer.Tick += (_, _) => Place();
    }

    public event Action<int>? Turn;

    public void Show()
    {
        // After Close the window cannot be shown again, so the flag turns Show into a no-op.
        if (_closed) return;
        _window.Show();
        _timer.Start();
        Place();
    }

    public void Close()
    {
        if (_closed) return;
        // The flag is set first so a tick that is already queued returns at the top of Place.
        _closed = true;
        _timer.Stop();
        _window.Close();
    }

    public void SetLabels(IReadOnlyList<PlankLabel> labels)
        {
            if (_closed) return;
            // Removes each badge's element from the canvas before the list is cleared; the new
            // labels are then placed at once instead of on the next tick.
            foreach (var (_, element) in _labels) _canvas.Children.Remove(element);
            _labels.Clear();
            foreach (var l in labels)
            {
                var element = Badge(l);
                _canvas.Children.Add(element);
                _labels.Add((l, element));
            }
            Place();
        }

        public void SetSection(PlankSection? section)
        {
            if (_closed) return;
            // A null section only collapses the card and leaves its last content in place.
            if (section is null) { _card.Visibility = Visibility.Collapsed; return; }

            var stack = new StackPanel();
            var head = new DockPanel();
            var tag = new TextBlock { Text = "ตามแนวพาด", FontSize = 12, Foreground = Muted };
            DockPanel.SetDock(tag, Dock.Right);
            head.Children.Add(tag);
            head.Children.Add(new TextBlock
            {
                Text = "รูปตัด · " + section.Bay, FontSize = 13, FontWeight = FontWeights.Medium,
                Foreground = Hex("#18283C")
            });
            stack.Children.Add(head);
            stack.Children.Add(Drawing(section));
            stack.Children.Add(new TextBlock
            {
                Text = section.Note, FontSize = 12, TextWrapping = TextWrapping.Wrap, LineHeight = 18,
                Foreground = section.Ok ? Muted : Orange
            });
            _card.Child = stack;
            _card.Visibility = Visibility.Visible;
        }

        FrameworkElement Badge(PlankLabel label)
        {
            var accent = label.Ok ? Blue : Orange;
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            row.Children.Add(new Border
            {
                Background = Brushes.White, BorderBrush = accent, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4), Padding = new Thickness(8, 3, 8, 3),
                Child = new TextBlock { Text = label.Text, FontSize = 13, FontWeight = FontWeights.Medium,
                    Foreground = label.Ok ? BlueText : Orange }
            });
            var swap = new Button
            {
                Content = "⇄ " + label.TurnTo, FontSize = 12,
                Margin = new Thickness(4, 0, 0, 0), Padding = new Thickness(8, 2, 8, 2),
                Background = BlueSoft, BorderBrush = Blue, Foreground = BlueText,
                Cursor = Cursors.Hand, Focusable = false, ToolTip = "สลับทิศพาดเฉพาะช่องนี้"
            };
            swap.Template = RoundButton();
            // The lambda captures this badge's label, so each button reports its own Index.
            swap.Click += (_, _) => Turn?.Invoke(label.Index);
            row.Children.Add(swap);
            return row;
        }

        /// <summary>
        /// Replacing the template drops the default button chrome; the bindings still carry the
        /// Background, BorderBrush and Padding that Badge sets onto the rounded border.
        /// </summary>
        static ControlTemplate RoundButton()
        {
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
            border.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            border.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background")
            { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            border.SetBinding(Border.BorderBrushProperty, new System.Windows.Data.Binding("BorderBrush")
            { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            border.SetBinding(Border.PaddingProperty, new System.Windows.Data.Binding("Padding")
            { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            border.AppendChild(content);
            return new ControlTemplate(typeof(Button)) { VisualTree = border };
        }

        void Fit()
        {
            // Both corners pass through the DPI transform, so the window's size and position are
            // in the same units.
            var tl = _fromDevice.Transform(_area.TopLeft);
            var br = _fromDevice.Transform(_area.BottomRight);
            _window.Left = tl.X; _window.Top = tl.Y;
            _window.Width = br.X - tl.X; _window.Height = br.Y - tl.Y;
        }

        void Place()
        {
            if (_closed) return;
            // With no follow callback, or an empty result, the current area is kept; the window is
            // refitted only when a non-empty rectangle differs from the stored one.
            var area = _follow?.Invoke() ?? System.Windows.Rect.Empty;
            if (!area.IsEmpty && area != _area) { _area = area; Fit(); }
            foreach (var (label, element) in _labels)
            {
                // A null projection hides the badge, for example when the point falls off the plan
                // view.
                var point = _toScreen(label.Xmm, label.Ymm);
                if (point is null) { element.Visibility = Visibility.Hidden; continue; }
                // The projected point comes back in device pixels and is converted to window units
                // before it is compared with Left and Top.
                Point device = _fromDevice.Transform(point.Value);
                // Measuring with unlimited space gives the badge's natural size, which is used to
                // centre it on the point.
                element.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                double left = device.X - _window.Left - element.DesiredSize.Width / 2;
                double top = device.Y - _window.Top - element.DesiredSize.Height / 2;
                // A badge is hidden only when it lies entirely outside the window: with a width of
                // 100, a left of -99 still shows one unit of it.
                bool visible = left > -element.DesiredSize.Width && top > -element.DesiredSize.Height
                               && left < _window.Width && top < _window.Height;
                element.Visibility = visible ? Visibility.Visible : Visibility.Hidden;
                Canvas.SetLeft(element, left);
                Canvas.SetTop(element, top);
            }
        }

        static Canvas Drawing(PlankSection s)
        {
            var panel = new Canvas { Width = 334, Height = 150 };
            const double scale = 46;
            // Bearing as a fraction of beam width, clamped to 0 through 1, with a floor of 1 on
            // the divisor to avoid dividing by zero. For example, 100 over 200 gives 0.5.
            double start = System.Math.Clamp(s.BearingStartMm / System.Math.Max(1, s.BeamWidthStartMm), 0, 1);
            double end = System.Math.Clamp(s.BearingEndMm / System.Math.Max(1, s.BeamWidthEndMm), 0, 1);
            const double top = 30;
            // With start = 0.5, y1 = 30 + 46 − 23 = 53. With end = 0.5, y2 = 258 + 23 = 281, so
            // the plank rectangle below spans 228 units.
            double x = 30, x2 = 258, y1 = top + scale - scale * start, y2 = x2 + scale * end;

            Rect(panel, x, 70, 46, 56, Hex("#E4ECF6"), Hex("#34414E"));
            Rect(panel, x2, 70, 46, 56, Hex("#E4ECF6"), Hex("#34414E"));
            // Plank fill uses an alpha-prefixed colour, and it and the outline switch to orange
            // when the section is not Ok.
            Rect(panel, y1, 58, y2 - y1, 12, s.Ok ? Hex("#73A5D9E6") : Hex("#55F0B080"), s.Ok ? Blue : Orange);
            panel.Children.Add(new Line
            {
                X1 = x - 14, X2 = 326, Y1 = 70, Y2 = 70, Stroke = Hex("#7B8794"), StrokeThickness = 0.8,
                StrokeDashArray = new DoubleCollection { 5, 3 }
            });

            Text(panel, 167, 74, "ผิวบนคาน = ท้องแผ่น " + s.BeamTop, Muted, 11);
            Text(panel, 167, 40, $"ผิวบนแผ่น {s.PlankTop} (หนา {s.ThicknessMm:0})", BlueText, 11);
            Text(panel, x + 23, 90, "คาน", Muted, 11);
            Text(panel, x2 + 23, 90, "คาน", Muted, 11);
            // Draws one dimension for each bearing: a line at y 136 with end ticks from 131 to
            // 141, and the rounded millimetre value centred above it.
            foreach (var (from, to, value) in new[] { (y1, x + 46, s.BearingStartMm), (x2, y2, s.BearingEndMm) })
            {
                panel.Children.Add(new Line { X1 = from, X2 = to, Y1 = 136, Y2 = 136,
                    Stroke = Orange, StrokeThickness = 1.2 });
                panel.Children.Add(new Line { X1 = from, X2 = from, Y1 = 131, Y2 = 141,
                    Stroke = Orange, StrokeThickness = 1.2 });
                panel.Children.Add(new Line { X1 = to, X2 = to, Y1 = 131, Y2 = 141,
                    Stroke = Orange, StrokeThickness = 1.2 });
                Text(panel, (from + to) / 2, 117, value.ToString("0"), Orange, 10);
            }
            Text(panel, 167, 130, $"ช่องโล่ง {s.ClearSpanMm:#,0} · แผ่นยาว {s.LengthMm:#,0}", Muted, 11);
            return panel;
        }

        static void Rect(Canvas canvas, double x, double y, double w, double h, Brush fill, Brush stroke)
        {
            // The width is clamped to zero because a negative Width is not a valid value for the
            // element.
            var rect = new Rectangle { Width = Math.Max(0, w), Height = h, Fill = fill, Stroke = stroke,
                StrokeThickness = 1 };
            Canvas.SetLeft(rect, x); Canvas.SetTop(rect, y);
            canvas.Children.Add(rect);
        }

        static void Text(Canvas canvas, double centreX, double top, string text, Brush brush, double size)
        {
            var label = new TextBlock { Text = text, FontSize = size, Foreground = brush };
            label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // Measures first so the text can be centred on centreX rather than left-aligned there.
            Canvas.SetLeft(label, centreX - label.DesiredSize.Width / 2);
            Canvas.SetTop(label, top);
            canvas.Children.Add(label);
        }

        static SolidColorBrush Hex(string hex)
        {
            // BrushConverter accepts both #RRGGBB and #AARRGGBB forms. Freezing the brush makes it
            // immutable, so the static brushes below can be shared by every element.
            var brush = (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;
            brush.Freeze();
            return brush;
        }

        static readonly Brush Blue = Hex("#5F8FC8");
        static readonly Brush BlueText = Hex("#1D4278");
        static readonly Brush BlueSoft = Hex("#EAF2FB");
        static readonly Brush Orange = Hex("#D9822B");
        static readonly Brush Muted = Hex("#55657A");
        static readonly Brush Line = Hex("#D7E0EA");
}
