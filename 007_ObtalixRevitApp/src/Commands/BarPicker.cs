using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Obtalix.Ui;
using Serilog;
using System.Collections;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using Point = System.Windows.Point;

namespace Obtalix.Revit.App.Commands;

/// <summary>
/// Pick elements the way Revit itself does it — the cursor over a view — so panning and
/// zooming keep working. The window only shows what is under the cursor and what the pick
/// set is; every pick or drop runs on Revit's own command thread.
///
/// How the parts work:
/// - <b>Clicks</b> run <c>PickObject</c> in a loop; each click toggles the part under it.
/// - <b>Hover</b> is reported by a <c>SelectionFilter</c>, and the view is refreshed so
///   the highlight follows the cursor.
/// - <b>Drags</b> come from an overlay over the view; everything of the chosen categories
///   whose points fall inside the box is added.
/// - <b>A round</b> ends by cancelling Revit's pick. Finishing keeps the round's picks,
///   cancelling drops them; work asked for during a round runs once it has ended.
/// </summary>
internal sealed class BarPicker
{
    private readonly string _name;
    private readonly UIDocument _ui;
    private readonly Document _document;
    private readonly nint _revit;
    private readonly BarWorkbench _wb;
    private readonly Func<Element, Element?> _top;
    private readonly string _prompt;
    private readonly ICollection<BuiltInCategory> _categories;

    /// <summary>Points of an element to test against a drag box; without it, the middle of its bounding box.</summary>
    public Func<Element, IEnumerable<XYZ>>? Where { get; init; }

    public List<ElementId> Picks { get; set; } = [];
    public ElementId? Hover { get; private set; }
    public bool Picking { get; private set; }

    /// <summary>Folds refresh requests: it fires 450 ms after the last one.</summary>
    private readonly DispatcherTimer _refresh = new() { Interval = TimeSpan.FromMilliseconds(450) };
    private int _round;
    private bool _forceRefresh;
    private bool _toldRefresh;
    /// <summary>The picks at the start of the round — a dropped round goes back to them.</summary>
    private List<ElementId> _roundStart = [];
    /// <summary>Work asked for during a round — it runs once the round has ended.</summary>
    private Action? _afterPick;
    /// <summary>Whether picking starts again after that work.</summary>
    private bool _resume;
    /// <summary>The view's on-screen region, captured at the start.</summary>
    private ViewScreen? _screen;
    /// <summary>Whether the workbench is docked into Revit, so it is not placed beside the view.</summary>
    private readonly bool _docked;
    /// <summary>The overlay that catches drags — it is active only while a round runs.</summary>
    private PickDrag? _drag;
    /// <summary>Whether the round's changes are dropped when it ends.</summary>
    private bool _dropRound;
    /// <summary>A hover repaint is running; hover reports from inside it are ignored.</summary>
    private bool _refreshing;
    /// <summary>The next round starts without bringing Revit to the front.</summary>
    private bool _quiet;
    /// <summary>The last click and the picks before it, so a drag that began as that click can undo it.</summary>
    private (DateTime At, List<ElementId> Before) _lastClick = (DateTime.MinValue, []);

    /// <param name="name">Names this window in the Activity log.</param>
    /// <param name="ui">The open document and its UI.</param>
    /// <param name="revit">Revit's main window, for handing it the keyboard while picking.</param>
    /// <param name="wb">The window that asks for the picks.</param>
    /// <param name="top">From what Revit shows up to the part worth picking. The hover, the
    /// clicks and the drags apply the same function, so they always agree.</param>
    /// <param name="prompt">The status bar's text while the window picks.</param>
    /// <param name="categories">What a drag catches.</param>
    public BarPicker(string name, UIDocument ui, nint revit, BarWorkbench wb,
        Func<Element, Element?> top, string prompt, ICollection<BuiltInCategory> categories)
    {
        _name = name;
        _ui = ui;
        _document = ui.Document;
        _revit = revit;
        _wb = wb;
        _top = top;
        _prompt = prompt;
        _categories = categories;
        _refresh.Tick += (_, _) => Refresh(force: false);
        _docked = !wb.NoPanel && ObtalixPane.Dock(wb, ui.Application, name);
        // The window's buttons start, finish or cancel a round.
        wb.Pick += () =>
        {
            if (!Picking) Task(PickLoop);
        };
        wb.FinishPick += () =>
        {
            if (!Picking) return;
            _dropRound = false;
            EndPick(force: true);
        };
        wb.CancelPick += () =>
        {
            if (!Picking) return;
            _dropRound = true;
            EndPick(force: true);
        };
        wb.Closed += () =>
        {
            _refresh.Stop();
            _drag?.Close();
            if (!Picking) return;
            _dropRound = false;
            EndPick(force: true);
        };
    }

    /// <summary>Fires after the pick set or the hover changes.</summary>
    public event Action? Changed;
    /// <summary>A drag pick just added these many — for the window's summary line.</summary>
    public event Action<int>? Dragged;
    /// <summary>The command thread is about to wait for a round.</summary>
    public event Action? Started;
    /// <summary>A round has ended with its picks kept — on the command thread.</summary>
    public event Action? Finished;

    /// <summary>Picking and hovering start here.</summary>
    /// <remarks>The view's own selection at the start counts as already picked.</remarks>
    public void Start()
    {
        TakeSelection();
        _screen = ViewScreen.Of(_ui, _ui.ActiveView);
        if (_screen != null)
        {
            // Unless docked, the workbench goes beside the view; the drag overlay covers the view.
            if (!_docked)
                _wb.PlaceBeside(_screen.Area);
            _drag = new PickDrag(_screen.Area, _revit, () => _screen?.Now() ?? Rect.Empty);
            _drag.Dragged += (from, to, at) => Request(() => DragBox(from, to, at), resume: true);
            _drag.Show();
        }
        Changed?.Invoke();
        Task(PickLoop);
    }

    /// <summary>
    /// Work that needs the elements itself — an alignment, a rotation — cannot run in the
    /// middle of a round. Instead the round ends and the work runs on Revit's thread;
    /// <paramref name="resume"/> then picks again, with the new positions in view.
    /// </summary>
    /// <param name="force">Whether to press Esc in Revit when the pick does not end by itself.</param>
    public void Request(Action work, bool resume = false, bool force = true)
    {
        if (Picking)
        {
            _afterPick = work;
            _resume = resume;
            _dropRound = false;
            EndPick(force);
        }
        else
            Task(work);
    }

    /// <summary>
    /// End the round now: cancel Revit's pick and send Escape to the view's window. With
    /// <paramref name="force"/>, a round still picking 450 ms later gets Revit brought to
    /// the front and Esc pressed there.
    /// </summary>
    private void EndPick(bool force)
    {
        RevitPickKeys.Cancel(_revit);
        // Escape into the window under the middle of the view.
        var view = ViewWindow();
        if (view != nint.Zero)
        {
            // Escape is posted to the view's window as a key-down/key-up pair (0x0100, 0x0101, key
            // 27); without the key-up Revit can treat Esc as still held. Both go through the
            // message queue, so the round ends later, when the command thread takes them.
            PostMessage(view, 0x0100, 27, nint.Zero);
            PostMessage(view, 0x0101, 27, nint.Zero);
        }
        if (!force) return;
        // The round number is captured so the fallback only fires for this round; if the round
        // ended and a new one began within 450 ms, the check sees a different _round and leaves it
        // alone.
        var round = _round;
        var check = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(450) };
        check.Tick += (_, _) =>
        {
            check.Stop();
            if (!Picking || round != _round || _wb.IsClosed) return;
            // The pick ignored the message — a key pressed in Revit is the fallback.
            Log.Information("{Name}: the pick did not end — Esc pressed in Revit", _name);
            // keybd_event reaches only the foreground window, so Revit is brought forward first;
            // flag 2 makes the second call the key release.
            SetForegroundWindow(_revit);
            keybd_event(27, 0, 0, nint.Zero);
            keybd_event(27, 0, 2, nint.Zero);
        };
        check.Start();
    }

    /// <summary>The window under the middle of this window's view.</summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern nint WindowFromPoint(Native point);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool PostMessage(nint window, uint message, nint w, nint l);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern void keybd_event(byte key, byte scan, uint flags, nint extra);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint window);
    /// <summary>
    /// When no screen area is known, zero is returned and no message is posted; the forced fallback
    /// is then the only thing that can end a stuck pick.
    /// </summary>
    private nint ViewWindow() => _screen?.Area is { IsEmpty: false } area
        ? WindowFromPoint(new Native { X = (int)(area.X + area.Width / 2), Y = (int)(area.Y + area.Height / 2) })
        : nint.Zero;

    /// <summary>Run work on Revit's command thread — the only place the API may be touched.</summary>
    /// <remarks>Skipped once the window is closed; when the file is gone, the window closes instead.</remarks>
    public void Task(Action work)
    {
        _wb.SetBusy(true);
        RevitTask.Current.Run(_name, app =>
        {
            try
            {
                // Work queued before the window closed still arrives here; it is dropped rather
                // than run against a closed window.
                if (_wb.IsClosed) return;
                if (!_document.IsValidObject)
                {
                    _wb.Close();
                    CommandBase.Say(_name, MessageKind.Info, "ไฟล์ถูกปิดไปแล้ว — สั่งใหม่อีกครั้ง");
                    return;
                }
                work();
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // Not a failure: the pick or the work was cancelled.
            }
            catch (Exception e)
            {
                Log.Error(e, "{Name} failed", _name);
                _wb.SetStatus("ทำไม่สำเร็จ: " + e.Message, true);
            }
            finally
            {
                // A closed window is not touched again, even to clear its busy state.
                if (!_wb.IsClosed) _wb.SetBusy(false);
            }
        });
    }

    private static void Later(Action work)
    {
        // The 350 ms delay runs the work from a later dispatcher tick, after the finally block
        // that ended the round has fully unwound.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            work();
        };
        timer.Start();
    }
    /// <summary>Refresh the view once 450 ms pass without another request.</summary>
    public void RefreshSoon()
    {
        _refresh.Stop();
        _refresh.Start();
    }

    /// <summary>Repaint at once.</summary>
    public void RefreshNow() => Refresh(force: true);

    /// <summary>One refresh per burst: only the last request per 450 ms of quiet runs.
    /// While picking, the round ends for the refresh and then picks again.</summary>
    private void Refresh(bool force)
    {
        // The flag is read inside Request below; a burst of soft requests after a forced one turns
        // it back to soft.
        _forceRefresh = force;
        _refresh.Stop();
        if (_wb.IsClosed) return;
        if (Picking)
        {
            // The refresh ends the round and picks again; the new round is not quiet, so it skips
            // bringing Revit to the front, which would take focus from the workbench each time the
            // view repaints.
            _quiet = true;
            Request(() =>
            {
                if (_document.IsValidObject) _ui.RefreshActiveView();
            }, resume: true, force: _forceRefresh);
            return;
        }
        RevitTask.Current.Run(_name, _ =>
        {
            if (_document.IsValidObject) _ui.RefreshActiveView();
        });
    }

    /// <summary>
    /// Zoom the active view to an element, with a margin around it.
    /// </summary>
    public void ZoomTo(ElementId? id)
    {
        if (id is null || _document.GetElement(id) is not { } element
            || element.get_BoundingBox(null) is not { } box)
        {
            _wb.SetStatus("ยังไม่มีตัวอย่าง — ชี้หรือเลือกก่อน", true);
            return;
        }
        // Only an open view that is the active one can be zoomed; otherwise nothing happens.
        if (_ui.GetOpenUIViews().FirstOrDefault(v => v.ViewId == _ui.ActiveView.Id) is not { } view)
            return;
        // The margin is 0.8 of the box's diagonal on every axis. For a box 1 × 2 × 2 feet the
        // diagonal is 3, so 2.4 feet is added on each side.
        var area = 0.8 * (box.Max - box.Min).GetLength();
        var padding = new XYZ(area, area, area);
        view.ZoomAndCenterRectangle(box.Min - padding, box.Max + padding);
    }

    private void TakeSelection()
    {
        // Only the parts worth picking join the pick set — the same mapping the hover and
        // the drags use. Anything else is left out.
        foreach (var id in _ui.Selection.GetElementIds())
            if (_document.GetElement(id) is { } element
                && _top(element) is { } part
                && !Picks.Contains(part.Id))
                Picks.Add(part.Id);
    }

    /// <summary>One round: hover highlights, each click toggles a pick, at the end the caller's next step runs.</summary>
    /// <remarks>
    /// The round ends when Revit's pick is cancelled. A dropped round goes back to the picks
    /// it started with; otherwise its picks stay.
    /// </remarks>
    private void PickLoop()
    {
        Picking = true;
        _round++;
        _dropRound = false;
        TakeSelection();
        // A copy, not the list itself: clicks change Picks in place, and a dropped round must go
        // back to what it was.
        _roundStart = Picks.ToList();
        Started?.Invoke();
        if (_drag != null) _drag.Active = true;
        _wb.SetPicking(true);
        _wb.SetBusy(false);
        Changed?.Invoke();
        _ui.RefreshActiveView();
        // _quiet applies to one round only and is cleared right after it is read.
        if (!_quiet) SetForegroundWindow(_revit);
        _quiet = false;
        var filter = new HoverFilter(this);
        try
        {
            while (!_wb.IsClosed)
            {
                // One click per call; the hover filter reports the element under the cursor.
                var reference = _ui.Selection.PickObject(ObjectType.Element, filter, _prompt);
                // A click on something that maps to no part is ignored, and the round goes on.
                if (_document.GetElement(reference.ElementId) is not { } element
                    || _top(element) is not { } part) continue;
                // The picks before this click are saved so that a drag starting with the same
                // press can undo the toggle.
                _lastClick = (DateTime.UtcNow, Picks.ToList());
                // Remove returns false when the part was not picked, so one line toggles it in
                // either direction.
                if (!Picks.Remove(part.Id)) Picks.Add(part.Id);
                Changed?.Invoke();
            }
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException) { }
        finally
        {
            // Always, even when a file change destroyed the window.
            Picking = false;
            Hover = null;
            if (_drag != null) _drag.Active = false;
            // The round is dropped before Changed fires below, so listeners only ever see the
            // restored picks.
            if (_dropRound) Picks = _roundStart;
            if (!_wb.IsClosed)
            {
                _wb.SetPicking(false);
                Changed?.Invoke();
                // Work asked for during the round runs next, then picking starts again if asked.
                if (_afterPick is { } next)
                {
                    _afterPick = null;
                    // Read now, because a later round may change _resume before the delayed work
                    // runs.
                    var resume = _resume;
                    Later(() => Task(() =>
                    {
                        next();
                        // The new round is queued as separate work instead of being called here,
                        // so it starts after this work has finished.
                        if (resume && !_wb.IsClosed) Task(PickLoop);
                    }));
                }
                else
                {
                    // Finished is skipped on a dropped round and also when queued work follows,
                    // since the round then only pauses.
                    if (!_dropRound) Finished?.Invoke();
                    if (_document.IsValidObject) _ui.RefreshActiveView();
                }
            }
        }
    }

    /// <summary>A new element under the cursor: highlight it, repainting the view.</summary>
    /// <remarks>
    /// Runs inside <see cref="HoverFilter.AllowElement"/>; reports from the repaint itself are ignored.
    /// </remarks>
    private void Pointed(ElementId? id)
    {
        // RefreshActiveView can call the filter again, and those calls report the same cursor;
        // without this guard each repaint could start another one.
        if (_refreshing || object.Equals(id, Hover)) return;
        Hover = id;
        Changed?.Invoke();
        try
        {
            _refreshing = true;
            _ui.RefreshActiveView();
        }
        catch (Exception e)
        {
            // A failing repaint would fail on every hover move; it is logged only once per picker.
            if (!_toldRefresh)
            {
                _toldRefresh = true;
                Log.Warning(e, "{Name}: refresh while picking", _name);
            }
        }
        finally
        {
            _refreshing = false;
        }
    }

    /// <summary>
    /// Pick everything in the view whose points fall inside a rubber band — Revit's own
    /// multi-select. Elements already picked stay picked.
    /// </summary>
    /// <remarks>
    /// A drag over empty ground changes nothing. And a drag that started as a click —
    /// pressed before the last click was taken — first undoes what that click toggled.
    /// </remarks>
    private void DragBox(Point from, Point to, DateTime pressedAt)
    {
        // Kept so that a drag that catches nothing also gives back the click it undid.
        var before = Picks;
        // Undo what this movement's own click added or removed.
        if (_lastClick.At >= pressedAt) Picks = _lastClick.Before.ToList();
        // The saved click is cleared so that one click can be undone only once.
        _lastClick = (DateTime.MinValue, []);
        var view = _ui.ActiveView;
        if (ViewScreen.Of(_ui, view) is not { } screen)
        {
            Picks = before;
            return;
        }
        // The box is normalised, so a drag in any direction gives the same area.
        var left = Math.Min(from.X, to.X);
        var right = Math.Max(from.X, to.X);
        var top = Math.Min(from.Y, to.Y);
        var bottom = Math.Max(from.Y, to.Y);
        int added = 0;

        foreach (var item in new FilteredElementCollector(_document, view.Id)
            .WherePasses(new ElementMulticategoryFilter(_categories))
            .WhereElementIsNotElementType())
        {
            // Only elements that are themselves the part worth picking.
            if (_top(item) is not { } element || !element.Id.Equals(item.Id)) continue;
            if (Picks.Contains(element.Id)) continue;
            var points = Where?.Invoke(item)
                ?? (item.get_BoundingBox(null) is { } box
                    ? [(box.Min + box.Max) / 2]
                    : Array.Empty<XYZ>());
            // Points are passed in millimetres for X and Y, with Z left in internal units, because
            // that is what ToScreen takes. An element is caught when any one of its points falls
            // inside the box, edges included.
            if (!points.Any(p => screen.ToScreen(Mm(p.X), Mm(p.Y), p.Z) is { } s
                && s.X >= left && s.X <= right && s.Y >= top && s.Y <= bottom)) continue;
            Picks.Add(element.Id);
            added++;
        }
        // Adding nothing also gives back the click it undid, so a drag over empty ground changes
        // nothing.
        if (added == 0) Picks = before;
        Changed?.Invoke();
        _ui.RefreshActiveView();
        if (added > 0) Dragged?.Invoke(added);
    }

    private static double Mm(double feet) => UnitUtils.ConvertFromInternalUnits(feet, UnitTypeId.Millimeters);

    /// <summary>Reports the element under the cursor while Revit picks; only parts worth picking can be clicked.</summary>
    private sealed class HoverFilter(BarPicker picker) : ISelectionFilter
    {
        private DateTime _last = DateTime.MinValue;
        private bool _found;
        public bool AllowElement(Element e)
        {
            var now = DateTime.UtcNow;
            // A quiet gap starts a new pass over the elements under the cursor: nothing found yet.
            if ((now - _last).TotalMilliseconds > 40) _found = false;
            _last = now;
            if (picker._top(e) is not { } found)
            {
                // The cursor only counts as over nothing when nothing in this run has matched yet,
                // so a later miss cannot clear a match already found.
                if (!_found) picker.Pointed(null);
                return false;
            }
            if (!_found)
            {
                _found = true;
                picker.Pointed(found.Id);
            }
            return true;
        }
        /// <summary>
        /// References are never allowed, so PickObject only ever returns whole elements.
        /// </summary>
        public bool AllowReference(Reference r, XYZ p) => false;
    }

    /// <summary>
    /// The same layout as the Win32 POINT, two ints, which WindowFromPoint takes by value.
    /// </summary>
    private struct Native
    {
        public int X;
        public int Y;
    }
}
