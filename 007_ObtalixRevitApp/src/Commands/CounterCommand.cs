/*
 * Runs the kitchen builder command. It keeps one modeless builder window open at a time, saves and
 * opens kitchen files from it, and starts a placement session when the user asks to build. The
 * user picks the corner and the turn in the active floor plan. CounterPlacer handles that step: it
 * installs desktop-wide low-level mouse and keyboard hooks, draws an outline that follows the
 * cursor, and raises Ended with the corner and turn. The command then converts the corner from
 * millimetres to feet and builds the kitchen on the Revit thread. The static fields carry the
 * window, the last spec, the last turn and the live session from one run of the command to the
 * next.
 */
namespace Obtalix.Revit.App.Commands;

using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using Obtalix.Core.Counter;
using Obtalix.Ui;
using Microsoft.Win32;
using Serilog;
using XYZ = Autodesk.Revit.DB.XYZ;

/// <summary>
/// Kitchen Builder — a window where the joinery designer lays out a kitchen, saves it
/// and reopens it, then places it in a floor plan.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class CounterCommand : CommandBase
{
    /// <summary>
    /// The single builder window; while it is not closed, running the command again brings it
    /// forward instead of opening a second one.
    /// </summary>
    private static KitchenBuilderWindow? _open;
    /// <summary>
    /// Spec of the last closed window; a copy of it seeds the next window, so edits survive closing
    /// and reopening.
    /// </summary>
    private static KitchenSpec? _last;

    /// <summary>
    /// The corner the joinery has turned to. It is kept after the form closes, so a
    /// second kitchen against the same wall starts turned the same way. It is never
    /// saved with a .kitchen.json — where things stand is decided once it is placed.
    /// </summary>
    private static KitchenTurn? _turn;

    /// <summary>The active placement session, if any — replaced rather than stacked.</summary>
    private static CounterPlacer? _placing;

    /// <summary>
    /// Used after hiding the window so that Revit becomes the foreground window; the placer's key
    /// hook only reacts while Revit is foreground.
    /// </summary>
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint window);

    /// <summary>Where kitchen files are kept — created on demand.</summary>
    private static string Folder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "OBTALIX", "Revit", "kitchens");

    protected override string CommandName => "Counter";

    protected override Result Run(ExternalCommandData commandData)
    {
        var document = commandData.Application.ActiveUIDocument?.Document;
        // Family documents are turned away as well as a missing document, because the kitchen is
        // built into a project model.
        if (document is null || document.IsFamilyDocument)
        {
            Tell("เปิดไฟล์โมเดลก่อนแล้วลองใหม่", MessageKind.Info);
            return Result.Failed;
        }

        if (_open is { IsClosed: false } open)
        {
            open.Activate();
            return Result.Succeeded;
        }

        var revit = commandData.Application.MainWindowHandle;
        // The window gets a copy, so _last changes only when the window closes and stores its own
        // Spec.
        var window = new KitchenBuilderWindow(_last?.Copy(), revit);
        _open = window;

        window.Closed += () => _last = window.Spec;
        window.SaveFile += spec => Save(window, spec);
        window.OpenFile += () => Open(window);
        // The window is modeless, so the build is queued through RevitTask to run with access to
        // the Revit API; a Revit OperationCanceledException is left out of the catch and
        // propagates.
        window.Create += spec => RevitTask.Current.Run(CommandName, app =>
        {
            try
                { Create(app.ActiveUIDocument, window, spec, revit); }
            catch (Exception error) when (error is not Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                Log.Error(error, "Counter failed");
                window.Activate();
                window.SetStatus("สร้างไม่สำเร็จ: " + error.Message, true);
            }
        });

        // Show does not block, so the command returns Succeeded while the window stays open and
        // its events do the work later.
        window.Show();
        return Result.Succeeded;
    }

    private static void Save(KitchenBuilderWindow window, KitchenSpec spec)
    {
        // CreateDirectory does nothing if the folder exists; it makes sure InitialDirectory points
        // at a real folder.
        Directory.CreateDirectory(Folder);
        // The suggested file name is spec.Name with each character that is invalid in a file name
        // replaced by '_', so "A/B" becomes "A_B".
        var dialog = new SaveFileDialog
        {
            InitialDirectory = Folder,
            FileName = new string(spec.Name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray()),
            DefaultExt = ".kitchen.json",
            Filter = "ชุดครัว OBTALIX (*.kitchen.json)|*.kitchen.json",
        };
        // ShowDialog returns a nullable bool; both false and null count as cancel.
        if (dialog.ShowDialog(window.Window) != true)
            return;
        File.WriteAllText(dialog.FileName, spec.ToJson());
        window.SetStatus("บันทึกแบบแล้ว: " + Path.GetFileName(dialog.FileName), false);
    }

    private static void Open(KitchenBuilderWindow window)
    {
        Directory.CreateDirectory(Folder);
        var dialog = new OpenFileDialog
        {
            InitialDirectory = Folder,
            Filter = "ชุดครัว OBTALIX (*.kitchen.json)|*.kitchen.json|JSON (*.json)|*.json",
        };
        if (dialog.ShowDialog(window.Window) != true)
            return;
        try
        {
            // Only format, IO and access errors are shown in the window's status; any other
            // exception from parsing or loading propagates.
            window.Load(KitchenSpec.FromJson(File.ReadAllText(dialog.FileName)));
        }
        catch (Exception error) when (error is FormatException or IOException or UnauthorizedAccessException)
        {
            window.SetStatus("เปิดแบบไม่ได้: " + error.Message, true);
        }
    }

    /// <summary>
    /// Start placing the kitchen and leave. Its corner and where it faces are chosen
    /// by clicks in the floor plan; the window is hidden while they are chosen.
    /// Everything that touches the document runs afterwards, on the Revit thread,
    /// under a TransactionGroup so one Ctrl+Z takes the whole kitchen back.
    /// </summary>
    private static void Create(
        UIDocument ui,
        KitchenBuilderWindow window,
        KitchenSpec spec,
        nint revit)
    {
        var view = ui.ActiveView;
        // The view must be a non-template plan with a generating level; that level later gives the
        // kitchen's elevation and is passed to the placement.
        if (view is not Autodesk.Revit.DB.ViewPlan plan || view.IsTemplate || plan.GenLevel is not { } level)
        {
            window.SetStatus(
                "เปิดแปลน (Floor Plan) ของชั้นที่จะวางชุดครัวก่อน แล้วกดสร้างอีกครั้ง",
                true);
            return;
        }

        // A session still running is disposed, which removes its hooks, before a new one starts,
        // so two sets of hooks never run together.
        _placing?.Dispose();
        window.Hide();
        SetForegroundWindow(revit);

        // The last turn is passed in, so a new placement starts turned the way the previous one
        // ended.
        var placer = CounterPlacer.Start(ui, plan, spec, _turn, revit);
        // A null result means the plan is not on screen; the window comes back with a hint instead
        // of staying hidden.
        if (placer is null)
        {
            window.Activate();
            window.SetStatus("แปลนนี้ไม่ได้เปิดอยู่บนจอ — เปิดแปลนแล้วลองใหม่", true);
            return;
        }
        _placing = placer;
        placer.Ended += (at, turn) =>
        {
            _placing = null;
            // The turn is kept even on cancel, so the next attempt starts from it.
            _turn = turn;
            if (at is not { } corner)
            {
                window.Activate();
                window.SetStatus("ยกเลิกการวาง — แก้ต่อแล้วกดสร้างชุดครัวใหม่ได้", false);
                return;
            }

            // The build is queued to the Revit thread again; a failure there is logged and
            // reported in the window, which is brought back.
            RevitTask.Current.Run("Counter", _ =>
            {
                try
                {
                    var (alongX, alongY) = turn.AlongA;
                    var (intoX, intoY) = turn.IntoRoom;
                    // The corner arrives in millimetres and Revit works in feet, so (3048, 1524)
                    // becomes (10, 5); Z is the level's ProjectElevation. AlongA and IntoRoom
                    // become horizontal direction vectors with Z at 0.
                    var origin = new XYZ(corner.X / 304.8, corner.Y / 304.8, level.ProjectElevation);
                    Build(
                        ui.Document,
                        window,
                        spec,
                        new KitchenPlace(
                            origin,
                            new XYZ(alongX, alongY, 0),
                            new XYZ(intoX, intoY, 0),
                            level));
                }
                catch (Exception error) when (error is not Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    Log.Error(error, "Counter failed");
                    window.Activate();
                    window.SetStatus("สร้างไม่สำเร็จ: " + error.Message, true);
                }
            });
        };
    }

    /// <summary>Load the families the kitchen needs, then build it, all under one transaction group.</summary>
    private static void Build(
        Autodesk.Revit.DB.Document document,
        KitchenBuilderWindow window,
        KitchenSpec spec,
        KitchenPlace place)
    {
        var watch = System.Diagnostics.Stopwatch.StartNew();
        // Busy is switched off in the finally block, so a failed build does not leave the window
        // locked.
        window.SetBusy(true);
        try
        {
            CounterBuilder.Result result;
            int made;
            using (var group = new Autodesk.Revit.DB.TransactionGroup(document, "Kitchen Builder: " + spec.Name))
            {
                group.Start();
                // Families are loaded inside the group but outside the Transaction below; made
                // receives how many families are new.
                var families = CounterBuilder.Families(document, spec, place, out made);
                using (var transaction = new Autodesk.Revit.DB.Transaction(document, "Kitchen Builder: " + spec.Name))
                {
                    transaction.Start();
                    result = CounterBuilder.Build(document, spec, place, families);
                    transaction.Commit();
                }
                // Assimilate merges everything done inside the group into one undo step.
                group.Assimilate();
            }

            Log.Information(
                "Counter: {Name} {Shape} {Build} — {Cabinets} cabinets, {Floors} floors, {Walls} walls, {New} new families, {Ms} ms",
                spec.Name, spec.Shape, spec.Build, result.Cabinets, result.Floors, result.Walls, made, watch.ElapsedMilliseconds);

            window.Activate();
            // The partition-wall and new-family counts appear only when they are above zero, and
            // the group name appears only when the build returned one.
            window.SetStatus(
                $"สร้าง {spec.Name} แล้ว · ตู้ {result.Cabinets}" +
                (result.Walls > 0 ? $" · ผนังกั้น {result.Walls}" : "") +
                $" · พื้น/ท็อป {result.Floors}" +
                (made > 0 ? $" · Family ใหม่ {made}" : "") +
                (result.Group is { } ? " · Group " + result.Group + " (ย้ายได้ทั้งชุด)" : "") +
                " · Ctrl+Z ย้อนได้ทั้งชุด",
                false);
        }
        finally
        {
            window.SetBusy(false);
        }
    }
}

/// <summary>
/// Shows the kitchen being placed — its outline at the cursor on the plan — and ends
/// it on the first click. Clicks and keys are read through low-level hooks at the
/// desktop, while Revit keeps drawing the preview.
/// </summary>
internal sealed class CounterPlacer : IDisposable
{
    /// <summary>
    /// Signature of a Windows hook procedure, used for both the mouse hook and the keyboard hook.
    /// </summary>
    private delegate nint HookProc(int code, nint message, nint data);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWindowsHookEx(int hook, HookProc proc, nint module, uint thread);
    [DllImport("user32.dll")] private static extern bool UnhookWindowsHookEx(nint hook);
    [DllImport("user32.dll")] private static extern nint CallNextHookEx(nint hook, int code, nint message, nint data);
    [DllImport("kernel32.dll")] private static extern nint GetModuleHandle(string? name);
    [StructLayout(LayoutKind.Sequential)]
    private struct MouseInfo
    {
        public int X, Y;
        public uint MouseData, Flags, Time;
        public nint ExtraInfo;
    }
    /// <summary>
    /// Win32 ids for the low-level keyboard hook and the low-level mouse hook.
    /// </summary>
    private const int WhKeyboardLl = 13, WhMouseLl = 14;
    private const int WmMouseMove = 0x200, WmLButtonDown = 0x201, WmLButtonUp = 0x202, WmKeyDown = 0x100;
    private const int VkEscape = 27, VkSpace = 0x20, VkF = 0x46;

    /// <summary>
    /// WindowFromPoint and GetAncestor with GaRoot find the top-level window under the cursor;
    /// OnView uses them.
    /// </summary>
    [DllImport("user32.dll")] private static extern nint WindowFromPoint(Pt point);
    [DllImport("user32.dll")] private static extern nint GetAncestor(nint window, uint flags);
    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    [StructLayout(LayoutKind.Sequential)] private struct Pt { public int X, Y; }
    private const uint GaRoot = 2;

    private readonly Autodesk.Revit.UI.UIDocument _ui;
    private readonly Autodesk.Revit.DB.ViewPlan _plan;
    /// <summary>
    /// Maps screen pixels to plan coordinates in millimetres and reports the view's current screen
    /// area.
    /// </summary>
    private readonly ViewScreen _screen;
    private readonly KitchenSpec _spec;
    private readonly nint _revit;
    private readonly BoxPreview _preview;
    private readonly PickBar _bar;
    /// <summary>
    /// The delegates are kept in fields so the garbage collector does not free them while the
    /// native hooks still call them.
    /// </summary>
    private readonly HookProc _mouseProc, _keyProc;

    /// <summary>The room colours are switched off while the kitchen is placed — they were
    /// drawn over the paint Revit lays down for hovering and selecting. Hidden as a
    /// temporary view change, so closing Revit without placing leaves the view as it was.</summary>
    private bool _hidRooms;
    /// <summary>
    /// Hook handles; each is zero when the hook could not be set or after Dispose.
    /// </summary>
    private nint _mouse, _keys;
    /// <summary>
    /// Last cursor position in plan millimetres; it stays null until the cursor first moves over
    /// the view, and Draw draws nothing until then.
    /// </summary>
    private (double X, double Y)? _at;
    /// <summary>
    /// _swallowUp eats the button-up that follows the placing click; _refreshing lets only one
    /// refresh wait in the queue; _done lets End run only once.
    /// </summary>
    private bool _swallowUp, _refreshing, _done;

    public KitchenTurn Turn { get; private set; }

    /// <summary>Fires once, on the Revit thread. The corner is null when cancelled.</summary>
    public event Action<(double X, double Y)?, KitchenTurn>? Ended;

    private CounterPlacer(
        UIDocument ui,
        Autodesk.Revit.DB.ViewPlan plan,
        ViewScreen screen,
        KitchenSpec spec,
        KitchenTurn turn,
        nint revit)
    {
        (_ui, _plan, _screen, _spec, Turn, _revit) = (ui, plan, screen, spec, turn, revit);
        _preview = BoxPreview.Start(ui.Document, plan);
        _bar = new PickBar(
            "Counter",
            "Kitchen Builder — วาง " + spec.Name,
            "เลื่อนเมาส์ = ขอบเขตชุดครัว (มุมหลังที่เคอร์เซอร์) · คลิก = วาง · Space = หมุน 90° · F = กลับด้าน · Esc = ยกเลิก",
            false,
            revit);
        // Cancelling from the bar ends the session the same way Esc does, with no corner.
        _bar.Cancel += () => End(null);
        _mouseProc = Mouse;
        _keyProc = Keys;
        // Thread 0 makes these hooks global for the desktop; low-level hooks are called on the
        // thread that installed them.
        _mouse = SetWindowsHookEx(WhMouseLl, _mouseProc, GetModuleHandle(null), 0);
        _keys = SetWindowsHookEx(WhKeyboardLl, _keyProc, GetModuleHandle(null), 0);
        // A failed hook is only logged; the session stays open and can still be cancelled from the
        // bar.
        if (_mouse == nint.Zero || _keys == nint.Zero)
            Log.Warning("Counter: placing hook not set ({Error})", Marshal.GetLastWin32Error());
    }

    /// <summary>
    /// Returns null when the plan is not on screen — the command then asks for an open
    /// view instead. It does not wait; the caller reacts to Ended.
    /// </summary>
    public static CounterPlacer? Start(
        UIDocument ui,
        Autodesk.Revit.DB.ViewPlan plan,
        KitchenSpec spec,
        KitchenTurn? turn,
        nint revit)
    {
        var screen = ViewScreen.Of(ui, plan);
        if (screen is null)
            return null;
        // A null turn becomes the default KitchenTurn value.
        var placer = new CounterPlacer(ui, plan, screen, spec, turn.GetValueOrDefault(), revit);
        placer.HideRoomFill();
        placer._bar.Show();
        return placer;
    }

    private void HideRoomFill()
    {
        var fill = new Autodesk.Revit.DB.ElementId(Autodesk.Revit.DB.BuiltInCategory.OST_Rooms);
        // Nothing is hidden when the plan has no room colour scheme, or when a temporary
        // hide/isolate is already active, which leaves the user's own temporary mode alone.
        if (_plan.GetColorFillSchemeId(fill) == Autodesk.Revit.DB.ElementId.InvalidElementId ||
            _plan.IsTemporaryHideIsolateActive())
            return;
        using var transaction = new Autodesk.Revit.DB.Transaction(
            _ui.Document, "Kitchen Builder: ซ่อนสีห้องระหว่างวาง");
        transaction.Start();
        _plan.HideCategoryTemporary(fill);
        transaction.Commit();
        // The flag records that this session turned the temporary mode on, so ShowRoomFill only
        // undoes what it set.
        _hidRooms = true;
    }

    private void ShowRoomFill()
    {
        if (!_hidRooms)
            return;
        // The flag is cleared before the work is queued, so a second call does nothing.
        _hidRooms = false;
        RevitTask.Current.Run("Counter", _ =>
        {
            // The queued work may run after the document or view has closed or the temporary mode
            // has been turned off, so it checks all three first.
            if (!_ui.Document.IsValidObject || !_plan.IsValidObject || !_plan.IsTemporaryHideIsolateActive())
                return;
            using var transaction = new Autodesk.Revit.DB.Transaction(
                _ui.Document, "Kitchen Builder: คืนสีห้อง");
            transaction.Start();
            // This turns off the whole temporary hide/isolate mode, not just the room category.
            _plan.DisableTemporaryViewMode(Autodesk.Revit.DB.TemporaryViewMode.TemporaryHideIsolate);
            transaction.Commit();
        });
    }

    public void Dispose()
    {
        // Handles are zeroed after unhooking, so a second Dispose does not unhook again.
        if (_mouse != nint.Zero) UnhookWindowsHookEx(_mouse);
        if (_keys != nint.Zero) UnhookWindowsHookEx(_keys);
        _mouse = _keys = nint.Zero;
        _preview.Stop();
        _bar.Close();
    }

    /// <summary>
    /// The order matters: hooks come off first so no more events arrive, then the room colours come
    /// back, the view refreshes to clear the preview, and only then do listeners hear of the end.
    /// </summary>
    private void End((double X, double Y)? at)
    {
        if (_done) return;
        _done = true;
        Dispose();
        ShowRoomFill();
        Refresh();
        Ended?.Invoke(at, Turn);
    }

    private void Draw()
    {
        if (_at is not { } at)
            return;
        // Just under the top of the view range, measured from the level its top is tied to.
        var z = BoxPreview.TopClip(_plan) - 0.1;
        // Outline points in millimetres are divided by 304.8 to get feet, so a point at (600, 0)
        // lands near (1.9685, 0) at height z.
        _preview.Show(Turn.Outline(_spec, at.X, at.Y).Select(p => new XYZ(p.Item1 / 304.8, p.Item2 / 304.8, z)).ToArray(), false);
        Refresh();
    }

    private void Refresh()
    {
        if (_refreshing)
            return;
        _refreshing = true;
        RevitTask.Current.Run("Counter", _ =>
        {
            // The flag is cleared before refreshing, so cursor moves during the refresh can queue
            // the next one.
            _refreshing = false;
            try
            {
                // The refresh happens only while this plan is still the active view; a Revit
                // InvalidOperationException is ignored.
                if (_ui.Document.IsValidObject && _ui.ActiveView?.Id == _plan.Id)
                    _ui.RefreshActiveView();
            }
            catch (Autodesk.Revit.Exceptions.InvalidOperationException) { }
        });
    }

    /// <summary>
    /// The cursor counts as on the view only if the top-level window under it is Revit's main
    /// window and it lies inside the view's current screen area.
    /// </summary>
    private bool OnView(System.Windows.Point at) =>
        GetAncestor(WindowFromPoint(new Pt { X = (int)at.X, Y = (int)at.Y }), GaRoot) == _revit
        && _screen.Now().Contains(at);

    private nint Mouse(int code, nint message, nint data)
    {
        // A negative code must go straight to CallNextHookEx; a finished session also passes
        // events on.
        if (code >= 0 && !_done)
        {
            try
            {
                var info = Marshal.PtrToStructure<MouseInfo>(data);
                var at = new System.Windows.Point(info.X, info.Y);
                switch ((int)message)
                {
                    case WmMouseMove when OnView(at):
                        _at = _screen.FromScreen(at);
                        Draw();
                        break;
                    // Returning 1 keeps the placing click away from Revit, so it does not also
                    // select something in the plan.
                    case WmLButtonDown when OnView(at):
                        _at = _screen.FromScreen(at);
                        _swallowUp = true;
                        End(_at);
                        return 1;
                    case WmLButtonUp when _swallowUp:
                        _swallowUp = false;
                        return 1;
                }
            }
            catch (Exception error)
            {
                Log.Error(error, "Counter: placing failed");
                End(null);
            }
        }
        else if (code >= 0 && _swallowUp && (int)message == WmLButtonUp)
        {
            _swallowUp = false;
            return 1;
        }
        return CallNextHookEx(_mouse, code, message, data);
    }

    private nint Keys(int code, nint message, nint data)
    {
        // Only key-down messages count, and only while Revit is the foreground window; other keys
        // and windows are passed on.
        if (code >= 0 && !_done && (int)message == WmKeyDown &&
            GetForegroundWindow() == _revit)
        {
            // The first field of the low-level keyboard structure is the virtual-key code.
            switch (Marshal.ReadInt32(data))
            {
                case VkSpace:
                    // Space moves to the next turn and F flips it; both redraw the outline at once
                    // and keep the key from Revit.
                    Turn = Turn.Next();
                    Draw();
                    return 1;
                case VkF:
                    Turn = Turn.Flipped();
                    Draw();
                    return 1;
                case VkEscape:
                    End(null);
                    return 1;
            }
        }
        return CallNextHookEx(_keys, code, message, data);
    }
}
