using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace Obtalix.Ui;

/// <summary>
/// The village-map elastic band: the dashed line drawn from the press point to
/// the cursor while a drag is in progress. It lives in its own click-through,
/// layered, top-left-anchored ToolWindow owned by the caller. The coordinate
/// bookkeeping uses per-monitor DPI, with the origin at the view's top-left in
/// device px.
/// </summary>
public sealed class MapRubberBand
{
    private const int ExStyle = -20;
    private const int Transparent = 0x20;
    private const int Layered = 0x80000;
    private const int ToolWindow = 0x80;
    private const int NoActivate = 0x08000000;

    private readonly Window _window;
    private readonly Line _line = new()
    {
        Stroke = new SolidColorBrush(Color.FromRgb(217, 84, 30)),
        StrokeThickness = 2,
        StrokeDashArray = [4, 3],
        IsHitTestVisible = false
    };
    private readonly Ellipse _dot = new()
    {
        Width = 8,
        Height = 8,
        Fill = new SolidColorBrush(Color.FromRgb(217, 84, 30)),
        IsHitTestVisible = false
    };
    private readonly DispatcherTimer _timer;
    private readonly Rect _area;
    private readonly Func<Point?> _anchor;
    private Matrix _fromDevice = Matrix.Identity;

    [DllImport("user32.dll")] private static extern int GetWindowLong(nint window, int index);
    [DllImport("user32.dll")] private static extern int SetWindowLong(nint window, int index, int value);
    [DllImport("user32.dll")] private static extern bool GetCursorPos(out Native point);

    /// <param name="area">The map, in device px relative to its top-left.</param>
    /// <param name="anchor">The press point in device px relative to the same origin; null once dismissed.</param>
    /// <param name="owner">Owning window handle, so the band stays above it.</param>
    public MapRubberBand(Rect area, Func<Point?> anchor, nint owner)
    {
        // Both the area and the anchor share one origin, so the cursor test and the line ends
        // compare like with like.
        _area = area;
        _anchor = anchor;

        var canvas = new Canvas { IsHitTestVisible = false };
        canvas.Children.Add(_line);
        canvas.Children.Add(_dot);

        _window = new Window
        {
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            ShowInTaskbar = false,
            ShowActivated = false,
            ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.Manual,
            IsHitTestVisible = false,
            Focusable = false,
            Content = canvas
        };
        if (owner != 0) new WindowInteropHelper(_window).Owner = owner;
        _window.SourceInitialized += (_, _) =>
        {
            var handle = new WindowInteropHelper(_window).Handle;
            // The band must never take clicks or focus from the map under it: Transparent lets
            // mouse input fall through, NoActivate keeps the owner active, and ToolWindow keeps it
            // out of Alt+Tab.
            SetWindowLong(handle, ExStyle, GetWindowLong(handle, ExStyle)
                | Transparent | Layered | ToolWindow | NoActivate);

            // Position in device px on the monitor the band is on, so the
            // map-relative coordinates map 1:1 under per-monitor DPI at any
            // scale; WPF's own Left/Top DIP positioning would drift wherever
            // the scale factor isn't exactly 1.
            if (PresentationSource.FromVisual(_window) is { CompositionTarget: { } target })
                _fromDevice = target.TransformFromDevice;
            // The area is converted with the same matrix later used for the cursor, so window
            // position and line ends stay consistent at any scale.
            var topLeft = _fromDevice.Transform(area.TopLeft);
            var bottomRight = _fromDevice.Transform(area.BottomRight);
            _window.Left = topLeft.X;
            _window.Top = topLeft.Y;
            // Width and height come from the converted corners; at 150% scale a 900 device-px map
            // gives a 600 DIP window.
            _window.Width = bottomRight.X - topLeft.X;
            _window.Height = bottomRight.Y - topLeft.Y;
        };

        // Render priority with 25 ms gives about 40 updates a second, enough to follow the cursor
        // without a mouse hook.
        _timer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(25) };
        _timer.Tick += (_, _) => Update();
    }

    public void Show()
    {
        _window.Show();
        _timer.Start();
        // Draw at once so the first frame doesn't wait a full timer interval.
        Update();
    }

    public void Close()
    {
        // Stop the timer first so no tick reads the window after it has closed.
        _timer.Stop();
        _window.Close();
    }

    private void Update()
    {
        // The anchor is re-read on every tick so the caller can end the band by returning null,
        // without calling Close.
        var anchor = _anchor();
        // Shown only while the cursor is over the map; a band left dangling
        // at the edge would point the wrong way.
        if (anchor == null || !GetCursorPos(out var cursor)
            || !_area.Contains(new Point(cursor.X, cursor.Y)))
        {
            _dot.Visibility = _line.Visibility = Visibility.Hidden;
            return;
        }

        // Both ends are converted into the band's window.
        var at = new Point(cursor.X, cursor.Y);
        var a = Local(anchor.Value);
        var b = Local(at);
        _line.X1 = a.X;
        _line.Y1 = a.Y;
        _line.X2 = b.X;
        _line.Y2 = b.Y;
        // Offset by half the 8 px dot so its centre sits on the press point.
        Canvas.SetLeft(_dot, a.X - 4);
        Canvas.SetTop(_dot, a.Y - 4);
        _dot.Visibility = _line.Visibility = Visibility.Visible;
    }

    /// <summary>Map-relative device px → position inside the band's window.</summary>
    private Point Local(Point screen)
    {
        // Subtracting Left and Top turns the converted point into a position inside the band's
        // window, whose canvas starts at its top-left.
        var px = _fromDevice.Transform(screen);
        return new Point(px.X - _window.Left, px.Y - _window.Top);
    }

    private struct Native { public int X; public int Y; }
}
