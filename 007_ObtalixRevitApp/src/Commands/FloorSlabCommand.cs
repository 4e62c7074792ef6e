using Obtalix.Core.FloorSlab;
using Obtalix.Core.Naming;
using Obtalix.Core.Sections;
using Obtalix.Revit.Adapter;
using Obtalix.Ui;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Serilog;
using OperationCanceledException = Autodesk.Revit.Exceptions.OperationCanceledException;

namespace Obtalix.Revit.App.Commands;

/// <summary>
/// Pours in-situ slabs into the bays the beams close off, one bay at a time. The user picks a
/// work plane, clicks or drags a box over the bays, and creates every buildable bay on that
/// one work plane.
/// </summary>
public sealed class FloorSlabCommand : CommandBase
{
    protected override string CommandName => "Floor Slab";

    static Session? _open;

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    static extern bool SetForegroundWindow(nint window);

    protected override Result Run(ExternalCommandData commandData)
    {
        var ui = commandData.Application.ActiveUIDocument;
        var document = ui?.Document;
        if (document is null || document.IsFamilyDocument)
        {
            Tell("เปิดไฟล์โมเดลก่อนแล้วลองใหม่", MessageKind.Info);
            return Result.Cancelled;
        }

        var view = ui!.ActiveView;
        // A plan with no GenLevel is refused, because the level comes from the view.
        if (view is not (ViewPlan or View3D) || (view is ViewPlan plan0 && plan0.GenLevel is null))
        {
            Tell("เปิดแปลน (Floor Plan หรือ Structural Plan) ของชั้นที่จะสร้างพื้น หรือวิว 3D ก่อน แล้วสั่งใหม่", MessageKind.Info);
            return Result.Cancelled;
        }

        // A second run just comes to the window that is already open — unless that window is
        // for some other model, in which case it goes and a fresh one takes its place.
        var open = _open;
        // When the open window belongs to another model or view, it is closed before a new Session
        // replaces _open.
        if (open?.IsOpen == true)
            if (open.IsOn(document, view)) { open.Activate(); return Result.Succeeded; }
            else open.Close();

        // The level is null in 3D, and the user then chooses one in the window.
        _open = new Session(this, ui, view, (view as ViewPlan)?.GenLevel, commandData.Application.MainWindowHandle);
        _open.Start();
        return Result.Succeeded;
    }

    /// The window stays open while you pick and read: one source of truth per run, driven by
    /// the window's own buttons. Everything Revit is touched on Revit's own thread.
    sealed class Session
    {
        const string FloorSlabName = "FloorSlab(พื้นหล่อในที่)_100mm";

        readonly FloorSlabCommand _command;
        readonly UIDocument _ui;
        readonly Document _document;
        readonly View _view;
        readonly IReadOnlyList<Level> _levels;
        Level? _level;
        readonly nint _revit;
        readonly FloorSlabBar _bar;
        readonly SlabPreview _preview;
        readonly IReadOnlyList<SlabTagType> _tags;
        List<SlabFloorType> _types;

        IReadOnlyList<SlabPick> _picks = Array.Empty<SlabPick>();
        IReadOnlyList<SlabRow> _rows = Array.Empty<SlabRow>();
        IReadOnlyList<SlabBeam> _beams = Array.Empty<SlabBeam>();
        Dictionary<string, ElementId> _beamIds = new();
        IReadOnlyList<(IReadOnlyList<SlabPoint> outline, double elevationMm)> _floors = Array.Empty<(IReadOnlyList<SlabPoint>, double)>();
        IReadOnlyList<IReadOnlyList<SlabPoint>> _planks = Array.Empty<IReadOnlyList<SlabPoint>>();
        bool _picking;
        (DateTime at, IReadOnlyList<SlabPick> earlier) _lastClick = (DateTime.MinValue, Array.Empty<SlabPick>());
        ViewScreen? _screen;
        PickDrag? _drag;
        Action? _afterPick;
        bool _resume;

        public Session(FloorSlabCommand command, UIDocument ui, View view, Level? level, nint revit)
        {
            _command = command;
            _ui = ui;
            _document = ui.Document;
            _view = view;
            _level = level;
            _revit = revit;

            // With a plan view the only level is the view's own level. With 3D every level is
            // offered, lowest first, and none is chosen until the user picks one.
            _levels = level is null
                ? [.. new FilteredElementCollector(_document).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.ProjectElevation)]
                : [level];
            _types = Types();
            // Tags are offered only in a plan view.
            _tags = view is ViewPlan ? RevitFloorSlabReader.TagTypes(_document) : Array.Empty<SlabTagType>();

            _bar = new FloorSlabBar(
                [.. _levels.Select(l => l.Name)],
                level is null ? -1 : 0,
                view is ViewPlan,
                [.. _types.Select(Label)],
                [.. _tags.Select(t => (t.Family, t.Type))],
                revit);
            _bar.LevelChanged += index =>
            {
                // The worker reads _level, so swapping it while the worker is up strands the
                // slab on a level you are not looking at. Wait for your click, then go.
                if (_picking)
                    Request(() => SetLevel(_levels[index]), resume: true);
                else
                    Task(() => { SetLevel(_levels[index]); Task(PickLoop); });
            };
            _preview = SlabPreview.Start(_document);
            _bar.Pick += () => { if (!_picking) Task(PickLoop); };
            _bar.FinishPick += () => { if (_picking) RevitPickKeys.Cancel(_revit); };
            _bar.CancelPick += () => { if (_picking) RevitPickKeys.Cancel(_revit); };   // Esc = stop, not quit
            _bar.SettingsChanged += () => Request(Replan, resume: true);
            _bar.Create += () => Request(Create, resume: false);
            _bar.Closed += () =>
            {
                if (_picking) RevitPickKeys.Cancel(_revit);
                _drag?.Close();
                // The window closes on your schedule; clearing the preview is a Revit write,
                // so it waits its turn — and skips a model that has been closed meanwhile.
                RevitTask.Current.Run(_command.CommandName, _ =>
                {
                    _preview.Stop();
                    // Refreshing needs a model that is still open; the preview is stopped either
                    // way.
                    if (_document.IsValidObject) _ui.RefreshActiveView();
                });
            };
        }

        public bool IsOpen => !_bar.IsClosed;
        public bool IsOn(Document document, View view) => _document.IsValidObject && _document.Equals(document) && view.Id == _view.Id;
        public void Activate() => _bar.Activate();
        public void Close() => _bar.Close();

        public void Start()
        {
            _bar.Show();
            _screen = ViewScreen.Of(_ui, _view);
            WatchDrags();
            if (_level is not null) Task(PickLoop);
            else _bar.SetStatus("เลือกชั้น (Work Plane) ก่อน แล้วคลิกในช่องคานบนภาพ 3D");
        }

        /// Switching the work plane is itself a Revit write, so it runs on Revit's thread too.
        void SetLevel(Level level)
        {
            _level = level;
            _picks = Array.Empty<SlabPick>();
            using var set = new Transaction(_document, $"Floor Slab: ระนาบทำงาน {level.Name}");
            set.Start();
            // Picked points land on the view's sketch plane, so it is moved to the new level
            // before picking resumes.
            _view.SketchPlane = SketchPlane.Create(_document, level.Id);
            set.Commit();
            // Beams, floors and planks are read again for the new level, and the earlier picks are
            // cleared because they belonged to the old one.
            Read();
            Replan();
        }

        List<SlabFloorType> Types()
        {
            var all = RevitFloorSlabReader.FloorTypes(_document);
            // The project's section profiles thin the list; the 100 mm in-situ floor always stays,
            // and is offered even when the model does not have it yet.
            var keep = all
                .Where(t => LorrivanNames.Is(t.Name, FloorSlabName))
                .Select(t => (FamilyOf(t), t.Name));
            var types = SectionProfile.Filter(all, t => (FamilyOf(t), t.Name, true), SectionProfileSets.Project(_document), keep).ToList();
            // The 100 mm type goes first with an invalid id when the model lacks it, so it is
            // always offered. It is created only at Create time.
            if (!types.Any(t => LorrivanNames.Is(t.Name, FloorSlabName))) types.Insert(0,
                new SlabFloorType(ElementId.InvalidElementId, FloorSlabName, 100));
            return types;
        }

        /// Saying what happens before you do it: the missing floor type is made when you press Create.
        static string Label(SlabFloorType t) => t.Id == ElementId.InvalidElementId ? $"{t.Name} (สร้างให้ตอนกดสร้าง)" : t.Name;

        /// If Revit is busy talking to you, your answer has to come first — so hold the work,
        /// cancel the pick, and run it once the pick has ended. Otherwise do it now. `resume`
        /// restarts the picker when the request is not the end of it, so picking comes back on its own.
        void Request(Action work, bool resume)
        {
            // Only one piece of work waits at a time. A second request made before the pick ends
            // replaces the first one.
            if (_picking) { _afterPick = work; _resume = resume; RevitPickKeys.Cancel(_revit); }
            else Task(work);
        }

        /// Runs the work on Revit's own thread with the window busy meanwhile; a failure goes to
        /// the log and the status line.
        void Task(Action work)
        {
            _bar.SetBusy(true);
            RevitTask.Current.Run(_command.CommandName, _ =>
            {
                try
                {
                    // Queued work can arrive after the window has closed; it is dropped then.
                    if (_bar.IsClosed) return;
                    // A closed model invalidates every element this session holds, so the window
                    // goes rather than touching them.
                    if (!_document.IsValidObject)
                    {
                        // The model was closed meanwhile: say so and stop.
                        _bar.Close();
                        CommandBase.Say(_command.CommandName, MessageKind.Info, "ไฟล์ถูกปิดไปแล้ว — สั่งใหม่อีกครั้ง");
                        return;
                    }
                    work();
                }
                // Esc is a change of plan, not a failure.
                catch (Exception e) when (e is not OperationCanceledException)
                {
                    Log.Error(e, "Floor Slab failed");
                    _bar.SetStatus($"ทำไม่สำเร็จ: {e.Message}", problem: true);
                }
                finally
                {
                    // SetBusy(false) is not sent to a window that is already closed.
                    if (!_bar.IsClosed) _bar.SetBusy(false);
                }
            });
        }

        void Read()
        {
            // Without a level there is nothing to read, and the earlier beams, floors and planks
            // stay as they are.
            if (_level is null) return;
            _beams = RevitFloorSlabReader.Beams(_document, _level, out _beamIds);
            _floors = RevitFloorSlabReader.Floors(_document, _level);
            _planks = RevitPrecastSlabReader.Planks(_document, _level);
        }

        /// One `PickPoint` at a time until Esc stops picking. Clicking a bay you already picked
        /// takes it back out; a box dragged over the view is handled by DragBox.
        void PickLoop()
        {
            if (_level is null) { _bar.SetStatus("เลือกชั้น (Work Plane) ก่อน แล้วคลิกในช่องคานบนภาพ 3D", problem: true); return; }
            Read();
            // _picking is set before the first PickPoint, so window events from here on go through
            // Request instead of starting a second loop.
            _picking = true;
            if (_drag is not null) _drag.Active = true;
            // The window shows that picking is on and is free to answer again.
            _bar.SetPicking(true);
            // The window is freed before the modal PickPoint call blocks Revit's thread. Otherwise
            // it would stay busy for the whole pick.
            _bar.SetBusy(false);
            Replan();
            SetForegroundWindow(_revit);
            try
            {
                while (!_bar.IsClosed)
                {
                    var point = _ui.Selection.PickPoint(ObjectSnapTypes.None,
                        "Floor Slab — คลิกในช่องที่มีคานล้อมรอบ (คลิกซ้ำ = เอาออก) · ลากกรอบ = ทุกช่องในกรอบ (Esc = หยุด)");
                    var (picks, message, taken) = SlabPlanner.Toggle(
                        _picks, new SlabPick(Mm(point.X), Mm(point.Y)), _beams, _bar.Settings.ReachMm);
                    // What the picks were before this click, remembered, so a drag heard for the
                    // same press can undo the click.
                    _lastClick = (DateTime.UtcNow, _picks);
                    _picks = picks;
                    Replan(message ?? (taken ? "เอาช่องออกแล้ว" : null), problem: message is not null);
                }
            }
            catch (OperationCanceledException)
            {
                // Esc: done until you pick again
            }
            finally
            {
                // This is cleared in finally, so Esc, a closed window or a thrown error all leave
                // the session able to pick again.
                _picking = false;
                if (_drag is not null) _drag.Active = false;
                // Only while the window is still open.
                if (!_bar.IsClosed)
                {
                    _bar.SetPicking(false);
                    // Whatever you asked while Revit held the window comes next — then, if what
                    // was asked is not the end of it, the picker starts again.
                    if (_afterPick is { } later) { _afterPick = null; var resume = _resume; Task(() => { later(); if (resume && !_bar.IsClosed) Task(PickLoop); }); }
                    else Replan();
                }
            }
        }

        /// A dragged box adds every bay inside it: in a plan the box is taken in model
        /// coordinates, in 3D each bay whose middle shows inside the box on screen.
        void DragBox(System.Windows.Point from, System.Windows.Point to, DateTime pressedAt)
        {
            if (_screen is null || _level is null) return;

            // A click made during the same press is undone first; if the box adds nothing,
            // everything goes back as it was.
            var before = _picks;
            // A click heard at or after the press time belongs to this same drag. The picks go
            // back to what they were before that click, so the box does not also toggle the bay
            // under the first point.
            if (_lastClick.at >= pressedAt) _picks = _lastClick.earlier;
            // The remembered click is spent here, so a later drag cannot undo the same click
            // twice.
            _lastClick = (DateTime.MinValue, Array.Empty<SlabPick>());

            Read();
            var z = _level.ProjectElevation;
            IReadOnlyList<SlabPick> picks;
            int added;
            // In plan the box corners are turned into model X/Y. In 3D each bay's midpoint at the
            // level height is projected to the screen and tested against the box. A midpoint that
            // fails to project is left out.
            if (_view is ViewPlan)
            {
                var (fromX, fromY) = _screen.FromScreen(from);
                var (toX, toY) = _screen.FromScreen(to);
                (picks, added) = SlabPlanner.AddWithin(_picks, _beams, _bar.Settings.ReachMm, fromX, fromY, toX, toY);
            }
            else
                (picks, added) = SlabPlanner.AddWithin(_picks, _beams, _bar.Settings.ReachMm,
                    mid => _screen.ToScreen(mid.X, mid.Y, z) is { } p
                        && p.X >= Math.Min(from.X, to.X) && p.X <= Math.Max(from.X, to.X)
                        && p.Y >= Math.Min(from.Y, to.Y) && p.Y <= Math.Max(from.Y, to.Y));

            // Nothing new in the box: the picks go back to before the undone click too, so an
            // empty drag changes nothing.
            if (added == 0) { _picks = before; Replan(); return; }
            _picks = picks;
            Replan($"ลากคลุมได้ {added} ช่อง", false);
        }

        /// Listens for boxes dragged over the view while the window is up — see PickDrag.
        void WatchDrags()
        {
            if (_screen is null) return;
            _drag = new PickDrag(_screen.Area, _revit, _screen.Now);
            _drag.Dragged += (from, to, at) => Request(() => DragBox(from, to, at), resume: true);
            _drag.Show();
        }

        void Replan() => Replan(null, false);

        void Replan(string? said, bool problem)
        {
            var opts = _bar.Settings;
            // Existing floor outlines and precast planks go in with the beams.
            _rows = SlabPlanner.Plan(_picks, _beams, opts.Edge, opts.ReachMm,
                [.. _floors.Select(f => f.outline).Concat(_planks)]);
            // The window works in millimetres; the model in feet.
            var levelMm = _level is null ? 0 : Mm(_level.ProjectElevation);
            _preview.Show(_rows,
                r => SlabFinder.TopMm(r.Bay, opts.TopFrom, levelMm, opts.DropMm),
                _floors);
            _ui.RefreshActiveView();

            var buildable = _rows.Where(r => r.Ok).ToList();
            _bar.SetCount(_rows.Count, buildable.Count);
            var problem0 = _rows.FirstOrDefault(r => !r.Ok);
            string summary;
            if (_rows.Count == 0) summary = _picking
                ? "คลิกในช่องที่มีคานล้อมรอบ · ลากกรอบ = ทุกช่องในกรอบ · คลิกซ้ำ = เอาออก · Esc = หยุด"
                : "กด เลือกพื้นที่ แล้วคลิกในช่องที่มีคานล้อมรอบ";
            else
                summary = $"เลือก {_rows.Count} ช่อง · สร้างได้ {buildable.Count} ({buildable.Sum(r => r.Bay.AreaM2):0.00} ตร.ม.)"
                        + (problem0 is null ? "" : $" · ข้าม {_rows.Count - buildable.Count}: {problem0.Problem}");
            // The status is marked as a problem when the caller says so or when any row cannot be
            // built.
            _bar.SetStatus(said is null ? summary : $"{said} · {summary}", problem || problem0 is not null);
        }

        void Create()
        {
            // The model is read again and replanned just before writing, so beams or floors
            // changed since the last preview are taken into account.
            Read();
            Replan();
            var buildable = _rows.Where(r => r.Ok).ToList();
            if (_level is not { } level || buildable.Count == 0) { _bar.SetStatus("ยังไม่มีช่องที่สร้างได้ — เลือกพื้นที่ก่อน", problem: true); return; }

            var opts = _bar.Settings;
            // The index is clamped to the last type so that a stale selection past the end of a
            // list that has shrunk cannot throw. An index below zero is not guarded.
            var type = _types[Math.Min(opts.FloorType, _types.Count - 1)];
            // Any index outside the list, including -1, means no tag.
            var tag = opts.TagType >= 0 && opts.TagType < _tags.Count ? _tags[opts.TagType] : null;
            int made = 0;
            var failures = new List<string>();

            using var group = new TransactionGroup(_document, $"Floor Slab: พื้นหล่อในที่ {buildable.Count} ช่อง");
            group.Start();
            var writer = new RevitModelWriter(_document);
            var typeId = type.Id;
            // The 100 mm floor is made only when a slab is actually going to use it
            if (typeId == ElementId.InvalidElementId)
            {
                using var floorType = new Transaction(_document, "Floor Slab: FloorSlab");
                floorType.Start();
                typeId = writer.LorrivanFloorType();
                floorType.Commit();
            }
            // n is the bay's position among all rows, not only the buildable ones, so its number
            // matches the preview and the status line.
            foreach (var (row, n) in _rows.Select((r, i) => (r, i)).Where(x => x.r.Ok))
            {
                var bay = row.Bay;
                var topMm = SlabFinder.TopMm(bay, opts.TopFrom, Mm(level.ProjectElevation), opts.DropMm);

                // Each bay alone: one refusal costs you one slab, not the run. The group joins
                // every sub-transaction that sticks, so one undo still takes the whole job.
                using var place = new Transaction(_document, "Floor Slab: พื้น");
                place.Start();
                var failures0 = place.GetFailureHandlingOptions();
                // Warnings are removed before commit so they do not interrupt each slab. Errors
                // are still left to Revit.
                failures0.SetFailuresPreprocessor(new QuietWarnings());
                place.SetFailureHandlingOptions(failures0);
                try
                {
                    var made0 = writer.PlaceSlab(bay, typeId, level, topMm, _view,
                        tag?.Id, tag?.SpanDirection ?? false,
                        SlabFinder.LabelPoint(bay.Outline), opts.Analytical,
                        _beamIds);
                    // A commit can end as something other than Committed, for example when a
                    // failure is not resolved. That counts as one failed bay, not an exception.
                    if (place.Commit() == TransactionStatus.Committed)
                    {
                        made++;
                        Log.Information("Floor Slab: #{Index} {Area:0.00} m² top {Top:0} mm, tag {Tag}, panel {Panel}",
                            n + 1, bay.AreaM2, topMm, made0.Tag is not null, made0.Panel is not null);
                    }
                    else failures.Add($"ช่องที่ {n + 1}: Revit ไม่ยอมสร้าง");
                }
                catch (Exception e) when (e is not OperationCanceledException)
                {
                    // Roll back only a transaction still open. A Commit that threw may already
                    // have ended it.
                    if (place.HasStarted() && !place.HasEnded()) place.RollBack();
                    Log.Warning(e, "Floor Slab: #{Index} not made", n + 1);
                    failures.Add($"ช่องที่ {n + 1}: {e.Message}");
                }
            }

            // Only a group that committed at least one slab is assimilated, so the whole run
            // undoes as one step. With none made, the group is rolled back, which also drops a
            // floor type made above that no slab used.
            if (made > 0) group.Assimilate(); else group.RollBack();

            // The 100 mm floor is in the model now — offer it the next time around.
            if (type.Id == ElementId.InvalidElementId && made > 0)
            {
                _types = Types();
                _bar.SetFloorTypes(
                    [.. _types.Select(Label)],
                    _types.FindIndex(t => LorrivanNames.Is(t.Name, FloorSlabName)));
            }

            var skipped = _rows.Count - buildable.Count;
            Log.Information("Floor Slab on {Level}: made {Made}, failed {Failed}, held back {Skipped}",
                level.Name, made, failures.Count, skipped);
            // The picks are cleared after creating, so the bays just poured are not offered again.
            _picks = Array.Empty<SlabPick>();
            Read();
            Replan();
            var summary = $"สร้างแล้ว {made} ช่อง"
                        + (skipped > 0 ? $" · ข้าม {skipped}" : "")
                        + (failures.Count > 0 ? $" · ไม่สำเร็จ {failures.Count}: {failures[0]}" : "")
                        + " · Ctrl+Z ย้อนได้ทั้งชุด · กด เลือกพื้นที่ เพื่อทำต่อ";
            _bar.SetStatus(summary, problem: failures.Count > 0);
        }

        static double Mm(double feet) => UnitUtils.ConvertFromInternalUnits(feet, UnitTypeId.Millimeters);

        // The floor type's family name, or "Floor" when it is not known.
        string FamilyOf(SlabFloorType t) => (_document.GetElement(t.Id) as FloorType)?.FamilyName ?? "Floor";

    }

    /// Warnings raised while placing a slab are dropped quietly.
    sealed class QuietWarnings : IFailuresPreprocessor
    {
        public FailureProcessingResult PreprocessFailures(FailuresAccessor failures)
        {
            foreach (var message in failures.GetFailureMessages())
                if (message.GetSeverity() == FailureSeverity.Warning) failures.DeleteWarning(message);
            return FailureProcessingResult.Continue;
        }
    }
}
