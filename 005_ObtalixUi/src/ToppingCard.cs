/*
 * Shows a section card inside a borderless, transparent, click-through window laid over a screen
 * rectangle given in device pixels. The constructor builds a fixed-width card on a Canvas inside
 * that window. Once the native handle exists, SourceInitialized adds the extended styles, captures
 * the device-to-layout transform, sizes the window with Fit and pins the card near the top-right.
 * Each Set call may first re-fit the window to the follow delegate's rectangle, then either hides
 * the card on null or rebuilds all of its content. After Close, Show and Set do nothing.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;

namespace Obtalix.Ui;

// บัตรข้อมูลเสริม — หน้าต่างโปร่งใส (layered, คลิกทะลุ) คลุมพื้นที่รายการ แยกจากบัตรรายการ
// เหมือนแถบเงา: จะได้ไม่บังปุ่มและสกรอลล์ได้ปกติ ตำแหน่งอิงพื้นที่บัตร
public sealed class ToppingCard
{
    /// <summary>
    /// Win32 extended-style index and flags that make the window click-through, layered, a tool
    /// window kept out of Alt+Tab, and never activated by a click.
    /// </summary>
    private const int ExStyle = -20, Transparent = 0x20, Layered = 0x00080000, ToolWindow = 0x80, NoActivate = 0x08000000;

    private readonly Window _window;
    private readonly Border _card;
    /// <summary>
    /// Set once by Close; it guards Show because a closed WPF window cannot be shown again.
    /// </summary>
    private bool _closed;
    /// <summary>
    /// Screen rectangle in device pixels that Fit maps onto the window; Set replaces it when the
    /// follow delegate reports a new area.
    /// </summary>
    private Rect _area;
    /// <summary>
    /// Optional source of the current area, polled on every Set call rather than through an event.
    /// </summary>
    private readonly Func<Rect>? _follow;

    public ToppingCard(Rect area, IntPtr owner, Func<Rect>? follow = null)
    {
        _area = area;
        _follow = follow;

        // บัตร — บางเรียบตามสัดส่วน ไม่มีแถบสี ไล่น้ำหนัก
        _card = new Border
        {
            Width = 340,
            Background = Brushes.White,
            BorderBrush = Hex("#D7E0EA"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(12, 8, 12, 10),
            Visibility = Visibility.Collapsed,
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = 14, ShadowDepth = 3, Opacity = 0.18
            }
        };

        // ใช้ Canvas วางบัตร — บัตรสูงตามเนื้อหาของตัวเอง ไม่ยืดเต็มหน้าต่าง
        var canvas = new Canvas { IsHitTestVisible = false };
        // Hit testing is turned off on the canvas and on the window, and the window also has the
        // click-through style, so mouse input reaches whatever lies underneath.
        canvas.Children.Add(_card);
        _window = new Window
        {
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            ShowInTaskbar = false,
            ShowActivated = false,
            ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.Manual,
            Focusable = false,
            IsHitTestVisible = false,
            Content = canvas,
            FontFamily = new System.Windows.Media.FontFamily("Kanit, Segoe UI")
        };
        // A zero handle leaves the overlay unowned.
        if (owner != IntPtr.Zero) new WindowInteropHelper(_window).Owner = owner;

        _window.SourceInitialized += (_, _) =>
        {
            var h = new WindowInteropHelper(_window).Handle;
            SetWindowLong(h, ExStyle,
                GetWindowLong(h, ExStyle) | Transparent | Layered | ToolWindow | NoActivate);
            // The transform only exists once the window has a presentation source, which is why
            // sizing waits for this event; if there is no source, identity is used.
            _fromDevice = PresentationSource.FromVisual(_window)?.CompositionTarget?.TransformFromDevice
                          ?? Matrix.Identity;
            Fit();
            // บัตรลอยมุมบนขวา เผื่อความกว้างบัตรข้อมูล (340)
            Canvas.SetRight(_card, 150);
            Canvas.SetTop(_card, 16);
        };
    }

    public void Show()
    {
        // A window that is open but hidden can be shown repeatedly; after Close this call is a
        // no-op.
        if (!_closed) _window.Show();
    }

    private Matrix _fromDevice = Matrix.Identity;

    public void Close()
    {
        if (_closed) return;
        _closed = true;
        _window.Close();
    }

    /// <summary>
    /// At 150% scaling the transform divides by 1.5, so the area (300,150)-(900,750) gives Left
    /// 200, Top 100, Width 400 and Height 400.
    /// </summary>
    private void Fit()
    {
        // พื้นที่เป็นพิกเซลจอ แต่หน้าต่างตั้งเป็นหน่วยผังงาน — ไม่แปลงก็คลาด
        var tl = _fromDevice.Transform(_area.TopLeft);
        var br = _fromDevice.Transform(_area.BottomRight);
        _window.Left = tl.X;
        _window.Top = tl.Y;
        _window.Width = br.X - tl.X;
        _window.Height = br.Y - tl.Y;
    }

    public void Set(ToppingSection? s)
    {
        if (_closed) return;

        // ตามพื้นที่รายการ — ถ้ารายการย้ายที่ ก็ย้ายหน้าต่างตาม
        if (_follow?.Invoke() is { } now && !now.IsEmpty && now != _area)
        {
            _area = now;
            Fit();
        }

        // Null only hides the card; its last content and the window stay in place.
        if (s is null)
        {
            _card.Visibility = Visibility.Collapsed;
            return;
        }

        // The content is rebuilt from scratch on every call and replaces the previous child
        // wholesale.
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock
        {
            Text = "รูปตัด · " + s.Level,
            FontSize = 13, FontWeight = FontWeights.Medium, Foreground = Hex("#18283C")
        });

        // รูปตัด — คอนกรีตทับหน้า แผ่นพื้นสำเร็จ และคานสองข้าง
        var section = new Canvas { Width = 314, Height = 120, Margin = new Thickness(0, 6, 0, 4) };
        var topping = Hex("#553E7BD6");
        var toppingLine = Hex("#3E7BD6");
        var beam = Hex("#E4ECF6");
        var beamLine = Hex("#34414E");
        Box(section, 10, 30, 294, 14, topping, toppingLine, dashed: true);
        Box(section, 44, 44, 226, 10, Hex("#E3E9F0"), Hex("#8A97A5"));
        // Edge fills topping into x 10–32 and x 282–304 down to the beam tops, which leaves a
        // 12-unit gap beside each end of the plank.
        if (s.Edge)
        {
            Box(section, 10, 44, 22, 10, topping, toppingLine);
            Box(section, 282, 44, 22, 10, topping, toppingLine);
        }
        Box(section, 10, 54, 34, 56, beam, beamLine);
        Box(section, 270, 54, 34, 56, beam, beamLine);
        // Labels are centred on x 157, half the canvas width.
        Label(section, 157, 12, $"คอนกรีตทับหน้า {s.ThicknessMm:0} มม. ถึงขอบนอกคาน", Hex("#1D4278"));
        Label(section, 157, 56, $"แผ่นพื้นสำเร็จ {s.PlankMm:0} มม.", Hex("#55657A"));
        Label(section, 157, 92, "คาน", Hex("#55657A"));
        stack.Children.Add(section);

        var wrap = new TextBlock
        {
            Text = "ผิวบน " + s.Top + " · ผิวล่าง = ผิวแผ่น " + s.Bottom
                                + (s.Edge ? $" · ขอบพื้น {s.PlankMm:0}×100" : ""),
            FontSize = 12, Foreground = Hex("#55657A"), TextWrapping = TextWrapping.Wrap
        };
        stack.Children.Add(wrap);

        _card.Child = stack;
        _card.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// The rectangle's top-left corner lands at x,y; with dashed set, the stroke runs 4 units on
    /// and 3 off, measured in multiples of the stroke thickness.
    /// </summary>
    private static void Box(Canvas c, double x, double y, double w, double h,
                            Brush fill, Brush stroke, bool dashed = false)
    {
        var r = new System.Windows.Shapes.Rectangle
        {
            Width = w, Height = h, Fill = fill, Stroke = stroke,
            StrokeThickness = 1
        };
        if (dashed) r.StrokeDashArray = [4, 3];
        Canvas.SetLeft(r, x);
        Canvas.SetTop(r, y);
        c.Children.Add(r);
    }

    private static void Label(Canvas c, double centreX, double top, string text, Brush brush)
    {
        var t = new TextBlock { Text = text, FontSize = 11, Foreground = brush };
        // Measuring with unbounded space gives the text's natural width before any layout pass, so
        // a 100-wide label centred at 157 starts at 107.
        t.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
        Canvas.SetLeft(t, centreX - t.DesiredSize.Width / 2);
        Canvas.SetTop(t, top);
        c.Children.Add(t);
    }

    private static System.Windows.Media.SolidColorBrush Hex(string hex)
    {
        // The frozen brush is immutable and can be shared; a string the converter cannot parse
        // makes it throw.
        var b = (System.Windows.Media.SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;
        b.Freeze();
        return b;
    }

    /// <summary>
    /// These read and write the extended style bits used in SourceInitialized.
    /// </summary>
    [DllImport("user32.dll")] private static extern int GetWindowLong(IntPtr window, int index);
    [DllImport("user32.dll")] private static extern int SetWindowLong(IntPtr window, int index, int value);
}
