using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

using Point = System.Windows.Point;

namespace Obtalix.Ui;

/// <summary>
/// The drag half of the point picker. It does not sit in the way of Revit's mouse: the window is
/// transparent to input and never activates, and the mouse is polled instead.
///
/// A press, move and release inside the area, over Revit's own window, is read as a drag and a
/// dashed box is drawn while it lasts. A movement under <see cref="DragDips"/> device-independent
/// pixels is a tap, not a drag.
/// </summary>
public sealed class PickDrag
{
	private const int ExStyle = -20;
	private const int Transparent = 0x20;
	private const int Layered = 0x80000;
	private const int ToolWindow = 0x80;
	private const int NoActivate = 0x8000000;
	private const int LeftButton = 0x1;
	private const uint RootAncestor = 2;
	private const double DragDips = 10;

	private readonly Window _window;
	private readonly Rectangle _box;
	private readonly DispatcherTimer _timer;
	private Rect _area;
	private readonly Func<Rect>? _follow;
	private readonly IntPtr _revit;
	private Matrix _fromDevice = Matrix.Identity;
	private bool _down;
	private bool _dragging;
	private Point _from;
	private DateTime _downAt;
	private bool _closed;
	private bool _active;
	private bool _shown;

	/// <summary>Reported as screen coordinates, with the time of the press that began it.</summary>
	public event Action<Point, Point, DateTime>? Dragged;

	/// <summary>
	/// The drag only listens while this is on. Turning it off drops a press in progress and hides
	/// the box.
	/// </summary>
	public bool Active
	{
		get => _active;
		set
		{
			_active = value;
			// Clearing `_down` here means a press held across reactivation is seen as a new press.
			if (!value) { _down = _dragging = false; _box.Visibility = Visibility.Collapsed; }
			// Polling runs only while the window is both shown and not closed, whichever of these
			// is set last.
			if (value && _shown && !_closed) _timer.Start(); else _timer.Stop();
		}
	}

	/// <summary>
	/// Area is where a press may begin, in screen coordinates. <paramref name="follow"/> is asked
	/// at every press, and a non-empty area it gives that differs from the current one replaces it.
	/// </summary>
	public PickDrag(Rect area, IntPtr revit, Func<Rect>? follow = null)
	{
		_box = new Rectangle
		{
			Stroke = new SolidColorBrush(Color.FromRgb(0x5F, 0x8F, 0xC8)),
			StrokeThickness = 1,
			StrokeDashArray = new DoubleCollection { 4, 3 },
			Fill = new SolidColorBrush(Color.FromArgb(0x12, 0x5F, 0x8F, 0xC8)),
			IsHitTestVisible = false,
			Visibility = Visibility.Collapsed
		};
		_area = area;
		_follow = follow;
		_revit = revit;
		var canvas = new Canvas { IsHitTestVisible = false };
		canvas.Children.Add(_box);
		_window = new Window
		{
			WindowStyle = WindowStyle.None, AllowsTransparency = true,
			Background = Brushes.Transparent,
			ShowInTaskbar = false, ShowActivated = false, ResizeMode = ResizeMode.NoResize,
			WindowStartupLocation = WindowStartupLocation.Manual,
			IsHitTestVisible = false, Focusable = false,
			Content = canvas
		};
		// An owned window stays above its owner and is minimized with it.
		if (revit != IntPtr.Zero) new WindowInteropHelper(_window).Owner = revit;
		_window.SourceInitialized += (_, _) =>
		{
			var handle = new WindowInteropHelper(_window).Handle;
			// Transparent and Layered let clicks fall through to the window beneath. NoActivate
			// keeps focus where it is, and ToolWindow keeps it off the task switcher.
			SetWindowLong(handle, ExStyle, GetWindowLong(handle, ExStyle) | Transparent | Layered | ToolWindow | NoActivate);
			// Asked before the handle exists, this comes back as the identity, which would send
			// the box to the wrong place.
			var presentation = PresentationSource.FromVisual(_window);
			if (presentation?.CompositionTarget != null) _fromDevice = presentation.CompositionTarget.TransformFromDevice;
			Fit();
		};
		// Polling at about 15 ms keeps the box close to the cursor. Input priority keeps ticks
		// ahead of rendering work.
		_timer = new DispatcherTimer(DispatcherPriority.Input) { Interval = TimeSpan.FromMilliseconds(15) };
		_timer.Tick += (_, _) => Watch();
	}

	/// <summary>Shows the window; the mouse is only watched while the picker is Active.</summary>
	public void Show()
	{
		// A closed window cannot be shown again.
		if (_closed) return;
		_window.Show();
		_shown = true;
		if (_active) _timer.Start();
	}

	public void Close()
	{
		if (_closed) return;
		_closed = true;
		_timer.Stop();
		_window.Close();
	}

	private void Watch()
	{
		// The high bit of `GetAsyncKeyState` is set while the button is held at the moment of the
		// call.
		var down = (GetAsyncKeyState(LeftButton) & 0x8000) != 0;
		if (!GetCursorPos(out var native)) return;
		Point now = new(native.X, native.Y);

		if (down && !_down)
		{
			// The area is refreshed only on the tick where the button first goes down, so a drag
			// in progress keeps the area it began with.
			if (_follow?.Invoke() is { IsEmpty: false } area && area != _area)
			{
				_area = area;
				Fit();
			}
		}

		// A press that begins outside the area, or over another window, is never a drag.
		if (down && !_down)
		{
			_down = true;
			_dragging = false;
			_from = now;
			_downAt = DateTime.UtcNow;
			// The top-level window under the cursor must be the owner window itself. Any other
			// window, such as a dialog over it, rejects the press.
			if (!_area.Contains(now) || GetAncestor(WindowFromPoint(native), RootAncestor) != _revit)
				_downAt = DateTime.MinValue;
			return;
		}
		// A rejected press stays in `_down` with a `MinValue` stamp, so nothing more happens until
		// the button is released and a fresh press can begin.
		if (!_down || _downAt == DateTime.MinValue) { if (!down) _down = false; return; }

		if (down)
		{
			if (!_dragging && (now - _from).Length > DragPixels) _dragging = true;
			if (_dragging) Draw(_from, now);
		}
		else
		{
			_down = false;
			_box.Visibility = Visibility.Collapsed;
			// A movement under DragPixels is a tap, not a drag, and is not reported.
			if (_dragging || (now - _from).Length > DragPixels)
				Dragged?.Invoke(_from, now, _downAt);
			_dragging = false;
		}
	}

	/// <summary>
	/// The drag threshold in device pixels. For example, at 150% scaling `M11` is about 0.667, so
	/// 10 / 0.667 = 15 pixels. The floor of 0.1 keeps a zero scale from dividing by zero.
	/// </summary>
	private double DragPixels => DragDips / Math.Max(0.1, _fromDevice.M11);

	private void Fit()
	{
		// The area is in device pixels, while WPF places windows in device-independent units.
		var topLeft = _fromDevice.Transform(_area.TopLeft);
		var bottomRight = _fromDevice.Transform(_area.BottomRight);
		_window.Left = topLeft.X;
		_window.Top = topLeft.Y;
		_window.Width = bottomRight.X - topLeft.X;
		_window.Height = bottomRight.Y - topLeft.Y;
	}

	private void Draw(Point from, Point now)
	{
		var a = Local(from);
		var b = Local(now);
		Canvas.SetLeft(_box, Math.Min(a.X, b.X));
		Canvas.SetTop(_box, Math.Min(a.Y, b.Y));
		_box.Width = Math.Abs(b.X - a.X);
		_box.Height = Math.Abs(b.Y - a.Y);
		_box.Visibility = Visibility.Visible;
	}

	private Point Local(Point screen)
	{
		var device = _fromDevice.Transform(screen);
		// The window's `Left` and `Top` are in device-independent units, so the point is converted
		// before the subtraction.
		return new(device.X - _window.Left, device.Y - _window.Top);
	}

	/// <summary>A screen point in device pixels, as the OS cursor API gives it.</summary>
	[StructLayout(LayoutKind.Sequential)]
	private struct Native { public int X, Y; }

	[DllImport("user32.dll")] private static extern int GetWindowLong(IntPtr window, int index);
	[DllImport("user32.dll")] private static extern int SetWindowLong(IntPtr window, int index, int value);
	[DllImport("user32.dll")] private static extern bool GetCursorPos(out Native point);
	[DllImport("user32.dll")] private static extern short GetAsyncKeyState(int key);
	[DllImport("user32.dll")] private static extern IntPtr WindowFromPoint(Native point);
	[DllImport("user32.dll")] private static extern IntPtr GetAncestor(IntPtr window, uint flags);
}
