/*
 * Runs a modeless wall-tie session in Revit. The command accepts only an open project model,
 * reuses or closes a session that is already open, scans the walls and starts a Session bound to
 * that document. The Session keeps the picked walls, each mapped by global id to a tie profile,
 * plus a stack of earlier pickings and the view changes it made (fading, shading, isolation), so
 * it can put those views back when the bar closes. Bar actions go through Request and Task, which
 * queue the work on the Revit thread, rescan the model first and drop picks whose walls are gone.
 * Show recomputes the plan and refreshes the preview, selection, fading and bar, and Create is the
 * one step that writes ties.
 */
using Autodesk.Revit.UI.Selection;
using Obtalix.Core.Changes;
using Obtalix.Core.Estimate;
using Obtalix.Core.WallTies;
using Obtalix.Revit.Adapter;
using Obtalix.Ui;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Serilog;
using System.Windows;

namespace Obtalix.Revit.App.Commands;

/// <summary>
/// Adds the steel tie beams (over each opening and around the walls) without leaving the work — a
/// floating bar with a picker, the walls and the pattern, where every 'Create' is undone by one
/// Ctrl+Z and yesterday's ties stay where drawn. The pattern kept between sessions.
/// </summary>
public sealed class WallTieCommand : CommandBase
{
    /// <summary>
    /// Key under which the bar's pattern is stored and read back; LoadProfile and SaveProfile must
    /// use the same key, or a saved pattern is no longer found.
    /// </summary>
    private const string BarKey = "bar";
    /// <summary>
    /// Static, so a later run of the command finds the session started by an earlier run; only one
    /// session is held at a time.
    /// </summary>
    private static Session? _open;

    /// <summary>
    /// Used as the task name for every RevitTask run and as the caption of messages.
    /// </summary>
    protected override string CommandName => "เอ็นผนัง";

    protected override Result Run(ExternalCommandData commandData)
    {
        var ui = commandData.Application.ActiveUIDocument;
        var document = ui?.Document;
        // With no active document, or with a family open, nothing is scanned.
        if (document is null || document.IsFamilyDocument)
        {
            Tell("เปิดไฟล์โมเดลก่อนแล้วลองใหม่", MessageKind.Info);
            return Result.Cancelled;
        }
        // A session that is still open is brought forward if it belongs to this document;
        // otherwise it is closed, and the code falls through to a fresh scan and a new session.
        if (_open is { IsOpen: true })
        {
            if (_open.IsOn(document)) { _open.Activate(); return Result.Succeeded; }
            _open.Close();     // for another model
        }

        // This scan feeds the first render only; every later bar action rescans inside Task.
        var scan = Timed("scan walls", () => RevitWallTieReader.Read(document));
        // With no usable wall there is nothing to offer, so no bar opens.
        if (scan.Walls.Count == 0)
        {
            Tell("ไม่พบผนังที่สร้างเอ็นได้ในโมเดลนี้ (ผนังตรงชนิด Basic)", MessageKind.Info);
            return Result.Cancelled;
        }
        Log.Information("Wall ties: {Walls} wall(s), {Skipped} skipped, {Existing} tie(s) made before",
            scan.Walls.Count, scan.Skipped.Count, scan.Existing.Count);
        // ui cannot be null here, because its document was checked above.
        _open = new Session(this, ui!, scan, commandData.Application.MainWindowHandle);
        _open.Start();
        return Result.Succeeded;
    }

    /// <summary>One open bar, one picking moment. Everything runs in the host through
    /// <see cref="RevitTask.Current"/>; the picking in between is Revit's own, Esc delivered by
    /// <see cref="RevitPickKeys"/> above the picking window.</summary>
    private sealed class Session
    {
        private readonly WallTieCommand _command;
        private readonly UIDocument _ui;
        private readonly Document _document;
        /// <summary>
        /// Revit's main window handle, used as the bar's owner and as the target when RevitPickKeys
        /// ends a running pick.
        /// </summary>
        private readonly IntPtr _revit;
        private readonly WallTieBar _bar;
        private readonly TiePreview _preview;

        /// <summary>
        /// Replaced by each Task and after Create, so plans always use the model as it is now.
        /// </summary>
        private WallTieScan _scan;
        /// <summary>
        /// Picked walls by global id (from GlobalIds.Of), each with the profile it will be tied
        /// with; these are not ElementIds.
        /// </summary>
        private readonly Dictionary<string, TieProfile> _picked = [];
        /// <summary>
        /// Snapshots of _picked pushed by Remember before each selection change and popped by Undo;
        /// cleared after a successful Create.
        /// </summary>
        private readonly Stack<Dictionary<string, TieProfile>> _history = [];
        /// <summary>
        /// Global id to ElementId for every wall in this document; rebuilt with each scan, and used
        /// to turn picks into elements.
        /// </summary>
        private Dictionary<string, ElementId> _ids = [];
        /// <summary>
        /// True while PickObjects is waiting; requests made then are parked instead of run.
        /// </summary>
        private bool _picking;
        /// <summary>
        /// At most one parked request: a newer one replaces an older one, so only the last request
        /// made during a pick runs.
        /// </summary>
        private (string WhatLater, Action Resume)? _pending;

        /// <summary>The walls faded so the drawn ties show; back to normal when the picking
        /// changes and when this bar closes, and their earlier overrides are restored exactly
        /// rather than reset.</summary>
        private readonly HashSet<ElementId> _faded = [];
        /// <summary>
        /// Overrides each faded wall had before fading, removed when they are put back.
        /// </summary>
        private readonly Dictionary<ElementId, OverrideGraphicSettings> _before = [];
        /// <summary>
        /// The view in which the walls in _faded are faded.
        /// </summary>
        private View? _fadedIn;
        /// <summary>
        /// A 3D view switched to shaded, with the style it had before, so that style can be
        /// restored.
        /// </summary>
        private (View View, DisplayStyle Style)? _shaded;
        /// <summary>The view with 'just these walls' turned on.</summary>
        private View? _isolatedIn;

        public Session(WallTieCommand command, UIDocument ui, WallTieScan scan, IntPtr revit)
        {
            _command = command;
            _ui = ui;
            _document = ui.Document;
            _revit = revit;
            _scan = scan;
            // LoadProfile reads _document, so the document must be assigned before the bar is
            // built.
            _bar = new WallTieBar(LoadProfile(), revit);
            _preview = TiePreview.Start(_document);

            // Each bar action goes through Request, so it runs on the Revit thread, after a
            // rescan, and never in the middle of a pick.
            _bar.PickWalls += () => Request("pick walls", PickWalls);
            _bar.ClearAll += () => Request("clear", () =>
            {
                // Remembered before clearing, so Undo can bring the cleared picking back.
                Remember();
                _picked.Clear();
                Show("ล้างผนังที่เลือกแล้ว");
            });
            _bar.Create += () => Request("create", Create);
            _bar.Undo += () => Request("undo", Undo);
            _bar.ApplyToPicked += () => Request("apply pattern", () =>
            {
                Remember();
                // The keys are copied first so each value can be replaced during the loop; every
                // picked wall gets the bar's current pattern.
                foreach (var id in _picked.Keys.ToList()) _picked[id] = _bar.Profile;
                Show("ใช้รูปแบบบนแถบกับผนังที่เลือกทั้งหมดแล้ว");
            });
            // Finish and Cancel skip Request: they only send a key to the running Revit pick, and
            // do nothing when no pick is running.
            _bar.FinishPick += () => { if (_picking) RevitPickKeys.Finish(_revit); };
            _bar.CancelPick += () => { if (_picking) RevitPickKeys.Cancel(_revit); };
            // Each pattern change is written to the model's store at once.
            _bar.ProfileChanged += SaveProfile;
            _bar.Isolate += walls => Request("isolate", () => Isolate(walls));
            // On close the preview stops first; the rest runs only while the document is still
            // open, and undoes isolation, fading and shading and then clears the selection.
            _bar.Closed += () => RevitTask.Current.Run(_command.CommandName, _ =>
            {
                _preview.Stop();
                if (!_document.IsValidObject) return;
                // Leave the model the way the session found it.
                var isolated = _isolatedIn;
                if (isolated is not null && isolated.IsValidObject) Reset(isolated);
                // With nothing wanted, every faded wall is restored to the overrides it had
                // before.
                Fade([]);
                Shade(false);
                _ui.Selection.SetElementIds([]);
                _ui.UpdateAllOpenViews();
            });
        }

        public bool IsOpen => !_bar.IsClosed;
        public bool IsOn(Document document) => _document.IsValidObject && _document.Equals(document);
        public void Activate() => _bar.Activate();
        public void Close() => _bar.Close();

        public void Start()
        {
            // The scan handed to the constructor comes without an id map, so it is built before
            // any pick or fade needs it.
            _ids = WallIds();
            _bar.Show();
            // The list is placed against the active view's window.
            var view = _ui.GetOpenUIViews().FirstOrDefault(v => v.ViewId == _ui.ActiveView.Id);
            if (view is not null)
            {
                var rect = view.GetWindowRectangle();
                // Revit gives left, top, right and bottom edges; the bar takes a position and a
                // size.
                _bar.PlaceListAt(new Rect(rect.Left, rect.Top, rect.Right - rect.Left, rect.Bottom - rect.Top));
            }
            // Nothing is picked yet, so the list shows the walls with an empty plan.
            Render();
            _bar.SetStatus("เริ่มจาก เลือกผนัง (คลิกทีละผนัง) · ลากกรอบ · หรือคลิกหัวข้อ Type ในแผงขวา = เลือกทั้ง Type · ตั้งรูปแบบบนแถบก่อนเลือก", false);
        }

        // --- the query round-trip (one pick at a time) ---

        private void Request(string what, Action work)
        {
            // During a pick the work is parked and the pick is cancelled. For example, pressing
            // Create mid-pick sets _pending to Create and sends Esc; PickObjects throws, the
            // earlier picking is kept and shown, and PickWalls' finally block runs Create through
            // RunPending.
            if (_picking) { _pending = (what, work); RevitPickKeys.Cancel(_revit); return; }
            Task(what, work);
        }

        private void Task(string what, Action work)
        {
            // The bar is marked busy until the queued work has finished.
            _bar.SetBusy(true);
            RevitTask.Current.Run(_command.CommandName, _ =>
            {
                try
                {
                    // The bar may have closed between queueing and running.
                    if (_bar.IsClosed) return;
                    // If the model was closed meanwhile, the bar closes and the user is told to
                    // run the command again.
                    if (!_document.IsValidObject)
                    {
                        _bar.Close();
                        CommandBase.Say(_command.CommandName, MessageKind.Info, "ไฟล์ถูกปิดไปแล้ว — สั่งใหม่อีกครั้ง");
                        return;
                    }
                    // A rescan on each action catches walls added, changed or deleted since the
                    // last one.
                    _scan = RevitWallTieReader.Read(_document);
                    _ids = WallIds();
                    // A wall may be deleted since it was picked — it is just not counted.
                    foreach (var id in _picked.Keys
                                 .Where(id => _scan.Walls.All(w => w.Id != id)).ToList())
                        _picked.Remove(id);
                    // The action runs only after the scan, the id map and the picking are current.
                    work();
                }
                catch (Exception ex) when (ex is not Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    // Failures other than a cancelled Revit operation are logged and shown on the
                    // bar as a problem; a cancellation passes out of this task unreported.
                    Log.Error(ex, "Wall ties: {What} failed", what);
                    _bar.SetStatus("ทำไม่สำเร็จ: " + ex.Message, true);
                }
                finally
                {
                    // A closed bar is not touched again.
                    if (!_bar.IsClosed) _bar.SetBusy(false);
                }
            });
        }

        // --- picking ---

        private void PickWalls()
        {
            // Set first, so any request made while Revit waits for the pick is parked.
            _picking = true;
            _bar.SetPicking(true);
            // The bar is released from busy so its Finish and Cancel buttons can be used while
            // Revit waits.
            _bar.SetBusy(false);
            try
            {
                _bar.SetStatus("เลือกผนัง: คลิก · Ctrl+คลิก = เพิ่ม · Shift+คลิก = เอาออก · ลากเมาส์คลุม = หลายผนัง · ✓ Finish = จบ · ✗ Cancel = เลิก (บนแถบนี้ หรือแถบตัวเลือกด้านบน)", false);
                // The walls already chosen come in preselected, so a pick adds to them
                // or takes them off.
                var previous = _picked.Keys.Where(_ids.ContainsKey)
                    .Select(id => new Reference(_document.GetElement(_ids[id]))).ToList();

                // Blocks until Finish or Esc; WallsOnly limits what can be picked, and the result
                // is the whole selection, including the walls that came in preselected.
                var references = _ui.Selection.PickObjects(ObjectType.Element, new WallsOnly(),
                    "เอ็นผนัง — เลือกผนัง แล้วกด Finish",
                    previous);
                // The picked elements become a set of wall global ids; anything that is not a wall
                // is dropped.
                var ids = references
                    .Select(reference => _document.GetElement(reference))
                    .OfType<Wall>()
                    .Select(wall => GlobalIds.Of(_document, wall))
                    .ToHashSet();
                // Only a finished pick leaves an undo step; a cancelled one changes nothing.
                Remember();
                // Walls left out of the result are unpicked, walls still in it keep their profile,
                // and new walls get the bar's pattern. For example, {A:p1, B:p2} picked as {B, C}
                // with bar pattern p3 gives {B:p2, C:p3}.
                foreach (var gone in _picked.Keys.Where(id => !ids.Contains(id)).ToList())
                    _picked.Remove(gone);
                foreach (var fresh in ids.Where(id => !_picked.ContainsKey(id)))
                    _picked[fresh] = _bar.Profile;
                Show();
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { Show(); }
            finally
            {
                // Cleared before the parked work runs, so that work sees no pick in progress.
                _picking = false;
                _bar.SetPicking(false);
                RunPending();
            }
        }

        private void RunPending()
        {
            // Returns when nothing is parked; otherwise the tuple is taken apart into its name and
            // work.
            if (_pending is not var (what, work)) return;
            // Cleared before running, so parked work runs once.
            _pending = null;
            Task(what, work);
        }

        private void Remember()
        {
            // A copy of the map, so later changes to _picked leave the snapshot as it was.
            _history.Push(new Dictionary<string, TieProfile>(_picked));
        }

        private void Undo()
        {
            // Undo covers the picking only; ties already created are undone with Revit's own undo.
            if (_history.Count == 0)
            {
                _bar.SetStatus("ไม่มีการเลือกให้ย้อนแล้ว (เอ็นที่สร้างแล้ว ใช้ Ctrl+Z ของ Revit)", false);
                return;
            }

            // The snapshot is copied back into the same dictionary.
            var before = _history.Pop();
            _picked.Clear();
            foreach (var (id, profile) in before) _picked[id] = profile;
            Show("ย้อนการเลือกแล้ว");
        }

        // --- what is drawn ---

        /// <summary>The picked walls are made see-through so the ties previewed inside them show.
        /// Their own colours are kept, and the overrides they had before are put back when they
        /// are let go.</summary>
        private void Fade(IReadOnlyList<ElementId> walls)
        {
            // Only the difference between what is faded and what is wanted is applied.
            var view = _ui.ActiveView;
            var wanted = walls.ToHashSet();
            // A different view, or walls deleted since, leave their mark behind — clear that first.
            var from = _fadedIn;
            // If the active view changed, every wall faded in the old view is restored there
            // first. For example, with {A, B} faded in view 1 and {A} wanted in view 2, A and B
            // are restored in view 1, then A is faded in view 2.
            if (from is not null && from.IsValidObject && from.Id != view.Id && _faded.Count > 0)
            {
                Override(from, _faded.ToList(), fade: false);
                _faded.Clear();
            }
            var clear = _faded.Where(id => !wanted.Contains(id)).ToList();
            var fade = wanted.Where(id => !_faded.Contains(id)).ToList();
            // With no change, no transaction is opened.
            if (clear.Count == 0 && fade.Count == 0) return;

            // Restoring runs before fading, and each runs in its own transaction.
            Override(view, clear, fade: false);
            Override(view, fade, fade: true);
            foreach (var id in clear) _faded.Remove(id);
            foreach (var id in fade) _faded.Add(id);
            _fadedIn = view;
        }

        private void Override(View view, IReadOnlyList<ElementId> ids, bool fade)
        {
            // An empty list or a view that no longer exists opens no transaction.
            if (ids.Count == 0 || !view.IsValidObject) return;
            using var transaction = new Transaction(_document, fade
                ? "เอ็นผนัง: ผนังที่เลือกโปร่งแสง" : "เอ็นผนัง: ผนังกลับปกติ");
            transaction.Start();
            // Elements deleted since they were faded are skipped.
            foreach (var id in ids.Where(id => _document.GetElement(id) is not null))
            {
                if (fade)
                {
                    // The overrides before fading are kept so they can be put back exactly.
                    var before = view.GetElementOverrides(id);
                    _before[id] = before;
                    // The wall's own overrides, with the surface made see-through.
                    var dimmed = new OverrideGraphicSettings(before);
                    // Revit's surface transparency runs from 0 to 100, so 70 leaves the wall faint
                    // but visible.
                    dimmed.SetSurfaceTransparency(70);
                    view.SetElementOverrides(id, dimmed);
                }
                else
                {
                    // The overrides saved when fading are put back; a wall with none saved gets
                    // empty settings.
                    view.SetElementOverrides(id, _before.Remove(id, out var earlier) ? earlier : new OverrideGraphicSettings());
                }
            }
            transaction.Commit();
        }

        /// <summary>A 3D view in consistent or flat colours is switched to shaded with edges while
        /// the walls are fading, and set back to its own style when they are not.</summary>
        private void Shade(bool on)
        {
            var view = _ui.ActiveView;
            // The switched view is set back when shading is turned off or when the active view is
            // another view, as long as the switched view still exists.
            if (_shaded is { View: var shadedView, Style: var style } && (!on || shadedView.Id != view.Id))
            {
                if (shadedView.IsValidObject) SetStyle(shadedView, style);
                _shaded = null;
            }
            // Only a 3D view in consistent or flat colours is switched; the null check records the
            // original style once, so ShadingWithEdges is never saved as the style to return to.
            if (on && _shaded is null && view is View3D && view.DisplayStyle is
                    DisplayStyle.Rendering or DisplayStyle.FlatColors)
            {
                _shaded = (view, view.DisplayStyle);
                SetStyle(view, DisplayStyle.ShadingWithEdges);
            }
        }

        private void SetStyle(View view, DisplayStyle style)
        {
            // Each style change is its own transaction.
            using var transaction = new Transaction(_document, "เอ็นผนัง: รูปแบบการแสดงผลชั่วคราว");
            transaction.Start();
            view.DisplayStyle = style;
            transaction.Commit();
        }

        /// <summary>Only these walls are shown, with the ties already drawn on them — so a drawing
        /// can be checked without the rest of the building in the way. Temporary: "show the whole
        /// model" brings everything back, and the file is not changed either way.</summary>
        private void Isolate(IReadOnlyList<string>? walls)
        {
            var view = _ui.ActiveView;
            // A null list means show the whole model again.
            if (walls is null)
            {
                var was = _isolatedIn;
                if (was is not null && was.IsValidObject) Reset(was);
                _isolatedIn = null;
                Show("แสดงทั้งหมดแล้ว");
                return;
            }
            // chosen holds global ids to match tie records; ids starts with this document's
            // ElementIds of the chosen walls.
            var chosen = walls.ToHashSet();
            var ids = walls.Where(_ids.ContainsKey).Select(id => _ids[id]).ToList();
            // The ties on the chosen walls, found by their record — no geometry needed.
            foreach (var tie in new FilteredElementCollector(_document)
                         .OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>()
                         .Where(f => RevitWallTieReader.IsTie(f.Symbol.FamilyName)))
            {
                // A tie's stored record names its wall; ties with no record, or a record that does
                // not parse, are left out.
                var record = ManagedElementStorage.Read(tie)?.Source;
                if (record is null) continue;
                var parsed = TieRecord.Parse(record);
                if (parsed is not null && chosen.Contains(parsed.WallId)) ids.Add(tie.Id);
            }
            // With nothing to show, the bar's isolate toggle is reset and the view is left as it
            // was.
            if (ids.Count == 0)
            {
                _bar.ClearIsolate();
                _bar.SetStatus("ไม่พบผนังนี้ในวิว", false);
                return;
            }
            // Walls from a different view would stay isolated there.
            var from = _isolatedIn;
            // An isolation still active in another view is undone first.
            if (from is not null && from.IsValidObject && from.Id != view.Id) Reset(from);
            using (var transaction = new Transaction(_document, "แสดงเฉพาะผนังที่เลือก (ชั่วคราว)"))
            {
                transaction.Start();
                // Turning the whole model back on first, otherwise a walk through several
                // walls would add to what is already shown rather than replace it.
                if (view.IsInTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate))
                    view.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate);
                // Both the reset and the new isolation run in one transaction.
                view.IsolateElementsTemporary(ids);
                transaction.Commit();
            }
            _isolatedIn = view;
            Show($"แสดงเฉพาะ {walls.Count} ผนัง พร้อมเอ็นที่สร้างแล้ว ชั่วคราว (ไม่บันทึกลงไฟล์) · กดรูปตาอีกครั้ง = แสดงทั้งหมด");
        }

        private void Reset(View view)
        {
            // A view that is not isolated needs no transaction.
            if (!view.IsInTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate)) return;
            using var transaction = new Transaction(_document, "แสดงทั้งหมด");
            transaction.Start();
            view.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate);
            transaction.Commit();
        }

        /// <summary>
        /// The plan for the current picking.
        /// </summary>
        private IReadOnlyList<TiePlacement> Plan(out List<TieNote> notes) => Plan(_picked, out notes);

        /// <summary>
        /// Each picked wall found in the scan is planned with its own profile, with the existing
        /// ties passed in as placements; picks missing from the scan are left out.
        /// </summary>
        private IReadOnlyList<TiePlacement> Plan(IReadOnlyDictionary<string, TieProfile> picked,
            out List<TieNote> notes) =>
            WallTiePlacement.PlaceAll(
                _scan.Walls.Where(w => picked.ContainsKey(w.Id))
                    .Select(w => (w, picked[w.Id])),
                _scan.Existing.Select(e => e.Placed).OfType<TiePlacement>(),
                out notes);

        // --- what is said ---

        private void Show(string? said = null)
        {
            // The one refresh point: plan, preview, selection, fading, shading, a redraw, then the
            // bar's list and status.
            var placements = Plan(out var notes);
            _preview.Show(placements);
            // The picks as this document's ElementIds, for selection and fading.
            var picked = _picked.Keys.Where(_ids.ContainsKey).Select(id => _ids[id]).ToList();
            _ui.Selection.SetElementIds(picked);
            Fade(picked);
            // Shading stays on only while something is picked.
            Shade(picked.Count > 0);
            _ui.UpdateAllOpenViews();
            Render(placements);

            // Repeated problem texts count once; the status names at most two.
            var problems = notes.Where(n => n.IsProblem).Select(n => n.Text).Distinct().ToList();
            var summary = _picked.Count == 0
                ? "ยังไม่ได้เลือกผนัง"
                : $"เลือกแล้ว {_picked.Count} ผนัง · คานทับหลัง {placements.Count(p => p.Member.Kind == TieKind.Lintel)} · คานใต้หน้าต่าง {placements.Count(p => p.Member.Kind == TieKind.Sill)} · เสาเอ็น {placements.Count(p => p.Member.Kind == TieKind.Column)}"
                  + " · ตัวอย่างสีเขียวบนผนัง"
                  + (problems.Count > 0 ? $" · ปัญหา {problems.Count}: {string.Join(" · ", problems.Take(2))}" : "");
            // The status is flagged as a problem only when no message was passed and problems were
            // found.
            _bar.SetStatus(said is null ? summary : said + " · " + summary,
                said is null && problems.Count > 0);
        }

        private void Render(IReadOnlyList<TiePlacement>? placements = null)
        {
            // Walls that already carry ties, marked in the list.
            var withTies = _scan.Existing.Select(e => e.WallId).ToHashSet();
            // Uses the given plan, or plans the current picks, or an empty plan when nothing is
            // picked.
            var plan = placements ?? (_picked.Count > 0 ? Plan(out _) : []);
            // Planned members grouped by wall global id.
            var planned = plan.GroupBy(p => p.WallId)
                .ToDictionary(g => g.Key, g => (IReadOnlyList<TieMember>)g.Select(p => p.Member).ToList());
            // A row for each scanned wall; profile and members stay null for walls not picked or
            // not planned.
            _bar.SetWalls(_scan.Walls.Select(w => new TieWallRow(w, withTies.Contains(w.Id),
                _picked.TryGetValue(w.Id, out var profile) ? profile : null,
                planned.TryGetValue(w.Id, out var members) ? members : null)).ToList());
            _bar.SetCount(_picked.Count);
        }

        private Dictionary<string, ElementId> WallIds()
        {
            // Every wall in the document, by global id.
            return new FilteredElementCollector(_document).OfClass(typeof(Wall))
                .ToDictionary(w => GlobalIds.Of(_document, w), w => w.Id);
        }

        // --- the one thing it changes ---

        private void Create()
        {
            // With nothing picked, nothing is planned or written.
            if (_picked.Count == 0)
            {
                _bar.SetStatus("เลือกผนังก่อน แล้วกดสร้างเอ็น", false);
                return;
            }
            var placements = Plan(out _);
            // Only the existing ties of the picked walls are compared.
            var existing = _scan.Existing.Where(e => _picked.ContainsKey(e.WallId)).ToList();
            // Compare sorts each tie into the kinds counted below: create, replace, remove, skip,
            // or keep the user's own.
            var plan = WallTieChangeSet.Compare(placements, existing);
            var changes = WallTieChangeSet.Build(plan, placements);
            // Nothing to change: an undo step for nothing is no way to end a session;
            // say so and write nothing.
            if (changes.Operations.Count == 0)
            {
                _bar.SetStatus("เอ็นของผนังที่เลือกตรงตามรูปแบบอยู่แล้ว — ไม่มีอะไรต้องสร้าง", false);
                return;
            }
            // Before the write, so the measurement is the same number on both sides of it.
            var before = WallVolume();
            var result = ApplyChangeSet(_document, changes);
            Check(before);
            // Pieces drawn are those created plus those replaced. For example, 3 created, 2
            // replaced and 1 skipped report 5 pieces and 1 already matching.
            var drawn = plan.Count(TieActionKind.Create) + plan.Count(TieActionKind.Replace);
            Log.Information("Wall ties: {Walls} wall(s) · {Create} new, {Replace} replaced, {Remove} removed, {Skip} skipped, {Users} the user's · failed {Failed}",
                _picked.Count, plan.Count(TieActionKind.Create), plan.Count(TieActionKind.Replace),
                plan.Count(TieActionKind.Remove), plan.Count(TieActionKind.Skip),
                plan.Count(TieActionKind.KeepUsers), result.Failures.Count);
            // On failure the picking and its history are kept, so the same walls can be tried
            // again.
            if (!result.Success) { ShowFailure(_command.CommandName, "สร้างเอ็นไม่ครบ", result); return; }
            // Counted before the picking is cleared, for the message below.
            var walls = _picked.Count;
            // Done is done: the selection and any undo of it are for before the ties.
            _history.Clear();
            _picked.Clear();
            // Rescanned, so the new ties count as existing from now on.
            _scan = RevitWallTieReader.Read(_document);
            _ids = WallIds();
            Show($"สร้างเอ็นแล้ว {drawn} ชิ้นใน {walls} ผนัง"
                 + (plan.Count(TieActionKind.Skip) > 0 ? $" (ตรงอยู่แล้ว {plan.Count(TieActionKind.Skip)})" : "")
                 + (plan.Count(TieActionKind.KeepUsers) > 0 ? $" · ชิ้นที่แก้เอง {plan.Count(TieActionKind.KeepUsers)} ไม่แตะ" : "")
                 + " · Ctrl+Z ย้อนได้ทั้งชุด");
        }

        /// <summary>
        /// The sum of Revit's computed volume over the picked walls, times 0.0283168466 to turn
        /// cubic feet into cubic metres; walls or parameters not found add 0.
        /// </summary>
        private double WallVolume() =>
            _picked.Keys.Where(_ids.ContainsKey)
                .Select(id => _document.GetElement(_ids[id]))
                .Sum(e => e?.get_Parameter(BuiltInParameter.HOST_VOLUME_COMPUTED)?.AsDouble() ?? 0) * 0.0283168466;

        private void Check(double volumeBefore)
        {
            // All tie instances in the model are counted, not only those on the picked walls.
            var ties = new FilteredElementCollector(_document).OfClass(typeof(FamilyInstance))
                .Cast<FamilyInstance>().Where(f => RevitWallTieReader.IsTie(f.Symbol.FamilyName)).ToList();
            var joined = 0;
            var cutting = 0;
            foreach (var tie in ties)
            {
                // Only joins with walls count, and among them the joins where the tie cuts the
                // wall; this check only logs and changes nothing.
                foreach (var id in JoinGeometryUtils.GetJoinedElements(_document, tie))
                {
                    if (_document.GetElement(id) is not Wall) continue;
                    joined++;
                    if (JoinGeometryUtils.IsCuttingElementInJoin(_document, tie, _document.GetElement(id))) cutting++;
                }
            }
            Log.Information("Wall ties material: {Look}",
                RevitModelWriter.MaterialLookNote ?? "kept as it is in the file");
            Log.Information("Wall ties check: {Ties} tie(s) in the model, {Joined} wall join(s), {Cutting} where the tie cuts the wall · picked walls' volume {Before:0.000} → {After:0.000} m³",
                ties.Count, joined, cutting, volumeBefore, WallVolume());
        }

        // --- the pattern, kept between sessions per model ---

        private static TieProfile Starting() => TieProfile.Default;

        private TieProfile LoadProfile()
        {
            // A model that was never saved has no path and so no store; it starts from the default
            // pattern.
            if (_document.PathName.Length == 0) return Starting();
            try
            {
                // The store is opened for this one read and disposed at once.
                using var store = EstimateStore.Open(EstimateStore.PathFor(_document.PathName),
                    RevitScanReader.ProjectId(_document), DateTimeOffset.Now);
                // The pattern saved under BarKey, or the default when none is saved.
                return store.WallTieProfiles().TryGetValue(BarKey, out var saved) ? saved : Starting();
            }
            catch (Exception ex) when (ex is InvalidOperationException or Microsoft.Data.Sqlite.SqliteException or IOException)
            {
                // Only these failures fall back to the default; any other exception propagates.
                Log.Warning(ex, "Wall ties: could not read the pattern");
                return Starting();
            }
        }

        private void SaveProfile(TieProfile profile)
        {
            // For a model with no path nothing is kept.
            if (_document.PathName.Length == 0) return;
            try
            {
                using var store = EstimateStore.Open(EstimateStore.PathFor(_document.PathName),
                    RevitScanReader.ProjectId(_document), DateTimeOffset.Now);
                // Each change overwrites the pattern kept under BarKey.
                store.SaveWallTieProfile(BarKey, profile);
            }
            catch (Exception ex) when (ex is InvalidOperationException or Microsoft.Data.Sqlite.SqliteException or IOException)
            {
                // A write that fails is logged and the bar goes on with the new pattern unsaved.
                Log.Warning(ex, "Wall ties: could not keep the pattern");
            }
        }

        /// <summary>Lets through the elements the wall-tie reader offers for picking; references
        /// to parts of an element are refused.</summary>
        private sealed class WallsOnly : ISelectionFilter
        {
            /// <summary>
            /// Whole elements are allowed only when the wall-tie reader offers them.
            /// </summary>
            public bool AllowElement(Element element) => RevitWallTieReader.Offered(element);
            /// <summary>
            /// Faces, edges and other sub-element references are always refused.
            /// </summary>
            public bool AllowReference(Reference reference, XYZ position) => false;
        }
    }
}
