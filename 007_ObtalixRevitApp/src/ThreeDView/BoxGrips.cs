using System.Runtime.InteropServices;
using System.Windows;
using System;
using UiPoint = System.Windows.Point;

namespace Obtalix.Revit.App.ThreeDView;

/// <summary>Drag the 3D View box's corners: a low-level mouse hook sees a left-press on a corner
/// before Revit does and swallows it, reporting the grab; the moves after that are reported as they
/// happen and the release once more. System-wide, so a press only counts where Revit owns the
/// window under the cursor.</summary>
internal sealed class BoxGrips : IDisposable
{
    /// <summary>
    /// Pick radius in screen pixels; a press further than this from every corner goes through to
    /// Revit.
    /// </summary>
    public const double ReachPx = 14;

    private const int WhMouseLl = 14;
    private const int WmMouseMove = 0x0200;
    private const int WmLButtonDown = 0x0201;
    private const int WmLButtonUp = 0x0202;
    private const uint GaRoot = 2;

    private readonly HookProc _proc;
    private readonly nint _revit;
    private readonly Func<UiPoint[]?> _corners;

    private nint _hook;
    private int _dragging = -1;

    public BoxGrips(nint revit, Func<UiPoint[]?> corners)
    {
        _revit = revit;
        _corners = corners;
        // The delegate is held in a field so the garbage collector cannot free it while the native
        // hook still calls it.
        _proc = Hook;
        // Thread 0 makes this a global low-level hook, which is why Hit checks the window under
        // the cursor.
        _hook = SetWindowsHookEx(WhMouseLl, _proc, GetModuleHandle(null), 0);
        if (_hook == nint.Zero)
            Serilog.Log.Warning("3D View: mouse hook not set ({Error})", Marshal.GetLastWin32Error());
    }

    public bool Dragging => _dragging >= 0;

    /// <summary>The corner under the cursor became a drag — drop it at this spot.</summary>
    public event Action<int, UiPoint>? Grabbed;

    /// <summary>The grip was dragged to this spot.</summary>
    public event Action<UiPoint>? Moved;

    /// <summary>The drag ended here.</summary>
    public event Action<UiPoint>? Released;

    public void Dispose()
    {
        if (_hook == nint.Zero) return;
        UnhookWindowsHookEx(_hook);
        _hook = nint.Zero;
    }

    private nint Hook(int code, nint message, nint data)
    {
        if (code >= 0)
        {
            try
            {
                MouseInfo info = Marshal.PtrToStructure<MouseInfo>(data);
                UiPoint point = new(info.X, info.Y);
                switch ((int)message)
                {
                    // A press starts a drag only when none is running and it lands on a corner;
                    // returning 1 hides that press from Revit.
                    case WmLButtonDown when _dragging < 0:
                        int corner = Hit(point);
                        if (corner >= 0)
                        {
                            _dragging = corner;
                            Grabbed?.Invoke(corner, point);
                            return 1;
                        }
                        break;
                    // Moves are reported but passed on, so the cursor still moves normally.
                    case WmMouseMove when _dragging >= 0:
                        Moved?.Invoke(point);
                        break;
                    // The release is swallowed as well, matching the swallowed press so Revit
                    // never sees half a click.
                    case WmLButtonUp when _dragging >= 0:
                        _dragging = -1;
                        Released?.Invoke(point);
                        return 1;
                }
            }
            catch (Exception ex)
            {
                // Interop hooks must never throw into Revit's message loop.
                _dragging = -1;
                Serilog.Log.Error(ex, "3D View: corner drag failed");
            }
        }
        // Everything not consumed above, including negative codes, is passed down the hook chain.
        return CallNextHookEx(_hook, code, message, data);
    }

    /// <summary>The corner within reach of the cursor — Revit owns the window under it.</summary>
    private int Hit(UiPoint at)
    {
        // The press counts only when the root window under the cursor is the Revit window handed
        // in.
        if (GetAncestor(WindowFromPoint(new Pt { X = (int)at.X, Y = (int)at.Y }), GaRoot) != _revit)
            return -1;
        UiPoint[]? corners = _corners();
        if (corners is null) return -1;
        int found = -1;
        double reach = ReachPx;
        for (int i = 0; i < corners.Length; i++)
        {
            double distance = (corners[i] - at).Length;
            // Keeps the nearest corner: reach shrinks to each hit, so a later, closer corner wins,
            // and on a tie the later one wins.
            if (distance <= reach) { found = i; reach = distance; }
        }
        return found;
    }

    private delegate nint HookProc(int code, nint message, nint data);

    [StructLayout(LayoutKind.Sequential)]
    private struct MouseInfo
    {
        public int X;
        public int Y;
        public uint MouseData;
        public uint Flags;
        public uint Time;
        public nint ExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Pt
    {
        public int X;
        public int Y;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWindowsHookEx(int hook, HookProc proc, nint module, uint thread);

    [DllImport("user32.dll")]
    private static extern bool UnhookWindowsHookEx(nint hook);

    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint hook, int code, nint message, nint data);

    [DllImport("kernel32.dll")]
    private static extern nint GetModuleHandle(string? name);

    [DllImport("user32.dll")]
    private static extern nint WindowFromPoint(Pt point);

    [DllImport("user32.dll")]
    private static extern nint GetAncestor(nint window, uint flags);
}
