using System.Globalization;
using System.Runtime.InteropServices;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Obtalix.Core.FloorSlab;
using Obtalix.Revit.Adapter;
using Obtalix.Ui;
using Serilog;
using OperationCanceledException = Autodesk.Revit.Exceptions.OperationCanceledException;

namespace Obtalix.Revit.App.Commands;

/// <summary>
/// Works out the cast-in-place topping over a level's precast planks — click bays, drag a box, or
/// take every bay that has planks — then shows the quantity and a preview, and creates the floors,
/// with slab edges and tags when asked, as one undo.
///
/// Escape ends picking and keeps the bar open; closing the bar ends the session.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class ToppingCommand : CommandBase
{
    protected override string CommandName => "Topping";

    private static Session? _open;

    /// <summary>Brings the Revit window to the front so the pick takes the next clicks.</summary>
    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr window);

    protected override Result Run(ExternalCommandData commandData)
    {
        var ui = commandData.Application.ActiveUIDocument;
        var document = ui?.Document;
        if (document is null or { IsFamilyDocument: true })
        {
            Tell("เปิดไฟล์โมเดลก่อนแล้วลองใหม่", MessageKind.Info);
            return Result.Cancelled;
        }

        var view = ui!.ActiveView;
        var planned = view is ViewPlan { GenLevel: not null } or View3D;
        if (!planned)
        {
            Tell("เปิดแปลน (Floor Plan หรือ Structural Plan) ของชั้นที่มีแผ่นพื้นสำเร็จ หรือวิว 3D ก่อน แล้วสั่งใหม่",
                MessageKind.Info);
            return Result.Cancelled;
        }

        // Only one session is kept per Revit process. Running the command again on the same view
        // brings the open bar forward; on another document or view, the old session is closed
        // first.
        if (_open is { IsOpen: true })
            if (_open.IsOn(document, view))
            {
                _open.Activate();
                return Result.Succeeded;
            }
            else _open.Close();

        // A 3D view has no GenLevel, so the level stays null until one is chosen in the bar.
        _open = new Session(this, ui, view, (view as ViewPlan)?.GenLevel, commandData.Application.MainWindowHandle);
        _open.Start();
        return Result.Succeeded;
    }
    
    /// <summary>One running Topping: the settings bar, the picking loop, and the 3-D preview.</summary>
    private sealed class Session
    {
        private readonly ToppingCommand _command;
        private readonly UIDocument _ui;
        private readonly Document _document;
        private readonly View _view;
        private readonly IReadOnlyList<Level> _levels;
        private Level? _level;
        private readonly IntPtr _revit;

        private readonly ToppingBar _bar;
        private readonly SlabPreview _preview;
        private readonly IReadOnlyList<SlabTagType> _tags;
        private bool _picking;
        private ViewScreen? _screen;
        private PickDrag? _drag;
        private ToppingCard? _card;
        private Action? _afterPick;
        private bool _resume;
        /// <summary>
        /// When the last click landed, and the picks from before it. The mouse-down of a drag also
        /// reaches PickPoint as a click, so a drag pressed after that click puts these picks back
        /// before it adds its box.
        /// </summary>
        private (DateTime At, IReadOnlyList<SlabPick> Before) _lastClick = (DateTime.MinValue, Array.Empty<SlabPick>());

        private IReadOnlyList<SlabPick> _picks = Array.Empty<SlabPick>();
        private IReadOnlyList<ToppingRow> _rows = Array.Empty<ToppingRow>();
        private IReadOnlyList<ToppingPiece> _pieces = Array.Empty<ToppingPiece>();
        private IReadOnlyList<SlabBeam> _beams = Array.Empty<SlabBeam>();
        private IReadOnlyList<(IReadOnlyList<SlabPoint> BoundaryMm, double BottomMm)> _floors =
            Array.Empty<(IReadOnlyList<SlabPoint>, double)>();

        private IReadOnlyList<ToppingPlank> _planks = Array.Empty<ToppingPlank>();

        public Session(ToppingCommand command, UIDocument ui, View view, Level? level, IntPtr revit)
        {
            _command = command;
            _ui = ui;
            _document = ui.Document;
            _view = view;
            _level = level;
            _revit = revit;
            // A plan offers only its own level. A 3D view offers every level, ordered bottom to
            // top.
            _levels = level is null
                ? new FilteredElementCollector(_document).OfClass(typeof(Level)).Cast<Level>()
                    .OrderBy(l => l.ProjectElevation).ToList()
                : new[] { level };
            // Tags are only offered on plans, and span-direction tag types are left out.
            _tags = view is ViewPlan
                ? [.. RevitFloorSlabReader.TagTypes(_document).Where(t => !t.SpanDirection)]
                : new List<SlabTagType>();

            _bar = new ToppingBar(_levels.Select(l => l.Name).ToList(), level is null ? -1 : 0,
                view is ViewPlan, _tags.Select(t => (t.Family, t.Type)).ToList(), revit);
            _bar.LevelChanged += index =>
            {
                // While a pick is running, the level change waits for the pick to end and picking
                // then resumes. Otherwise the change runs, and a pick starts after it.
                if (_picking) Request(() => SetLevel(_levels[index]), resume: true);
                else Task(() => { SetLevel(_levels[index]); Task(PickLoop); });
            };
            _preview = SlabPreview.Start(_document);
            _bar.Pick += () => { if (!_picking) Task(PickLoop); };
            _bar.PickAll += () => Request(PickAll, resume: true);
            _bar.FinishPick += () =>
            {
                if (_picking) RevitPickKeys.Cancel(_revit);
            };

            _bar.CancelPick += () =>
            {
                // Clearing ends the pick without resuming, so the user has to press Pick again.
                if (_picking) Request(() => { _picks = Array.Empty<SlabPick>(); Replan(); }, resume: false);
                else Task(() => { _picks = Array.Empty<SlabPick>(); Replan(); });
            };
            _bar.SettingsChanged += () => Request(Replan, resume: true);
            _bar.Create += () => Request(Create, resume: false);
            _bar.Closed += () =>
            {
                // Closing ends the pick and pulls away both overlays, so the next time it's back as if new.
                if (_picking) RevitPickKeys.Cancel(_revit);
                _drag?.Close();
                _card?.Close();
                // This runs as a Revit task because the preview and the view refresh need the
                // Revit API context, which the bar's event is not in.
                RevitTask.Current.Run(_command.CommandName, _ =>
                {
                    _preview.Stop();
                    if (_document.IsValidObject)
                        _ui.RefreshActiveView(); // leave nothing of the preview behind
                });
            };
        }

        public bool IsOpen => !_bar.IsClosed;

        public bool IsOn(Document document, View view) =>
            _document.IsValidObject && _document.Equals(document) && view.Id == _view.Id;

        public void Activate() => _bar.Activate();
        public void Close() => _bar.Close();

        /// <summary>Shows the bar and the overlays over the view, then picks when a level is known.</summary>

        public void Start()
        {
            _bar.Show();
            _screen = ViewScreen.Of(_ui, _view);
            if (_screen is not null)
            {
                _card = new ToppingCard(_screen.Area, _revit, _screen.Now);
                _card.Show();

                _drag = new PickDrag(_screen.Area, _revit, _screen.Now);
                _drag.Dragged += (from, to, at) => Request(() => DragBox(from, to, at), resume: true);
                _drag.Show();
            }
            // With no level, as in a 3D view, picking waits until the user chooses one in the bar.
            if (_level is not null) Task(PickLoop);
            else _bar.SetStatus("เลือกชั้น (Work Plane) ก่อน แล้วคลิกในช่องที่มีแผ่นพื้นสำเร็จบนภาพ 3D", false);
        }

        /// <summary>
        /// Moves to another level: the view's work plane is set there, and the picks start over
        /// since they belonged to the old one.
        /// </summary>
        private void SetLevel(Level level)
        {
            _level = level;
            _picks = Array.Empty<SlabPick>();
            using (var t = new Transaction(_document, $"Topping: ระนาบทำงาน {level.Name}"))
            {
                t.Start();
                // The work plane is what PickPoint projects clicks onto, so in 3D this is what
                // puts clicks on the chosen level.
                _view.SketchPlane = SketchPlane.Create(_document, level.Id);
                t.Commit();
            }
            Read();
            Replan();
        }
        /// <summary>
        /// Runs something as an edit: straight away when no pick is running, otherwise it ends the
        /// pick and runs once the pick is over. <paramref name="resume"/> says whether picking then
        /// carries on.
        /// </summary>
        private void Request(Action work, bool resume)
        {
            // PickPoint holds Revit until it returns, so the work is parked and Escape is pressed;
            // PickLoop's finally block runs it once the pick has unwound. Only one request is
            // kept, so a second one before the pick ends replaces the first.
            if (_picking) { _afterPick = work; _resume = resume; RevitPickKeys.Cancel(_revit); }
            else Task(work);
        }
        /// <summary>
        /// Runs work as a Revit task with the bar busy meanwhile; a failure is logged and shown in
        /// the bar.
        /// </summary>
        private void Task(Action work)
        {
            void Work(UIApplication _)
            {
                try
                {
                    // The task may wait in Revit's queue, so the bar or the file can be gone by
                    // the time it runs.
                    if (_bar.IsClosed) return; // closed before our turn came up
                    if (!_document.IsValidObject)
                    {
                        // Closed while waiting its turn — nothing here is addressable any longer.
                        _bar.Close();
                        Say(_command.CommandName, MessageKind.Info, "ไฟล์ถูกปิดไปแล้ว — สั่งใหม่อีกครั้ง");
                        return;
                    }

                    work();
                }
                catch (Exception e) when (e is not OperationCanceledException)
                {
                    Log.Error(e, "Topping failed");
                    _bar.SetStatus($"ทำไม่สำเร็จ: {e.Message}", true);
                }
                finally
                {
                    // SetBusy(true) is called before queuing, so this has to clear it on every
                    // path, including early returns and failures. It is skipped once the bar is
                    // closed.
                    if (!_bar.IsClosed) _bar.SetBusy(false);
                }
            }

            _bar.SetBusy(true);
            RevitTask.Current.Run(_command.CommandName, Work);
        }

        /// <summary>The beams, floors and precast planks on the chosen level.</summary>
        private void Read()
        {
            if (_level is null) return;
            _beams = RevitFloorSlabReader.Beams(_document, _level, out _);
            _floors = RevitFloorSlabReader.Floors(_document, _level);
            _planks = RevitPrecastSlabReader.ToppingPlanks(_document, _level);
        }

        /// <summary>
        /// Keeps picking until Escape — each click toggles its bay, and every change goes straight to
        /// a refreshed plan. Escape ends the pick but leaves the bar open.
        /// </summary>
        private void PickLoop()
        {
            if (_level is null)
            {
                _bar.SetStatus("เลือกชั้น (Work Plane) ก่อน แล้วคลิกในช่องที่มีแผ่นพื้นสำเร็จบนภาพ 3D", true);
                return;
            }

            Read();
            _picking = true;
            // Only set while picking, so a drag outside a pick never adds bays behind the user's
            // back.
            if (_drag is not null) _drag.Active = true; // the overlay only takes drags while picking
            _bar.SetPicking(true);
            _bar.SetBusy(false);
            Replan(); // the pick help shows at once, before the first click
            // Without focus, the first click on the view only brings Revit to the front and never
            // reaches PickPoint.
            SetForegroundWindow(_revit);
            try
            {
                while (!_bar.IsClosed)
                {
                    // Snaps off: the click only has to land inside a bay.
                    var point = _ui.Selection.PickPoint(ObjectSnapTypes.None,
                        "Topping — คลิกในช่องที่มีแผ่นพื้นสำเร็จ (คลิกซ้ำ = เอาออก) · ลากกรอบ = ทุกช่องในกรอบ (Esc = หยุด)");
                    var (picks, said, toggled) =
                        SlabPlanner.Toggle(_picks, new SlabPick(Mm(point.X), Mm(point.Y)),
                            _beams, _bar.Settings.ReachMm);
                    // Records the picks from before this click, which lets DragBox undo the toggle
                    // when the click turns out to be the press of a drag.
                    _lastClick = (DateTime.UtcNow, _picks); // so a drag can tell this click off
                    _picks = picks;
                    // A message from Toggle is treated as a problem; a bay taken out is only
                    // noted.
                    Replan(said ?? (toggled ? "เอาช่องออกแล้ว" : null), said is not null);
                }
            }
            catch (OperationCanceledException)
            {
                // Esc, or the Finish button (which presses it) — the way out of PickPoint.
            }
            finally
            {
                _picking = false;
                if (_drag is not null) _drag.Active = false;
                if (!_bar.IsClosed)
                {
                    _bar.SetPicking(false);
                    if (_afterPick is { } next)
                    {
                        _afterPick = null;
                        // Copied now, because a later Request can overwrite _resume before this
                        // task runs.
                        bool resume = _resume;
                        // The parked work runs as a new task rather than inline, because this
                        // finally block still runs inside the pick's task. Picking restarts only
                        // after the work, and only if the bar is still open.
                        Task(() => { next(); if (resume && !_bar.IsClosed) Task(PickLoop); });
                    }
                    else Replan();
                }
            }
        }

        /// <summary>
        /// Adds every bay on the level that has planks laid over it; bays already picked stay picked.
        /// </summary>
        private void PickAll()
        {
            if (_level is null) return;
            Read();
            var all = ToppingPlanner.AllWithPlanks(_beams, _bar.Settings.ReachMm, _planks);
            var (picks, added) = SlabPlanner.AddWithin(_picks, _beams, _bar.Settings.ReachMm,
                mid => all.Any(a => SlabFinder.Find(_beams, a.X, a.Y, default(SlabEdge), _bar.Settings.ReachMm).Bay is { } bay
                    && SlabFinder.Covered(new[] { bay.Outline }, mid.X, mid.Y)));
            _picks = picks;
            Replan(added > 0 ? $"เลือกเพิ่ม {added} ช่องที่มีแผ่น" : "ไม่มีช่องที่มีแผ่นเพิ่ม", added == 0);
        }

        /// <summary>
        /// A drag across the view adds every bay in the rectangle (corners in screen pixels) at once:
        /// on a plan the corners go to model points, in 3D each bay's middle on the level is brought
        /// to the screen and tested against the rectangle.
        /// </summary>
        private void DragBox(System.Windows.Point from, System.Windows.Point to, DateTime pressedAt)
        {
            if (_screen is null || _level is null) return;
            var before = _picks;
            // A drag's press also reaches PickPoint as a click, which toggled a bay a moment ago;
            // when that click came at or after the press, the picks from before it are restored so
            // the drag only adds.
            if (_lastClick.At >= pressedAt) _picks = _lastClick.Before; // the click its press-down pair toggled off
            // Cleared so one click is never undone twice by a later drag.
            _lastClick = (DateTime.MinValue, Array.Empty<SlabPick>());
            Read();
            double level = _level.ProjectElevation;
            double reach = _bar.Settings.ReachMm;
            (IReadOnlyList<SlabPick> Picks, int Added) result;
            // On a plan the screen corners map straight to model X/Y. In 3D there is no such
            // mapping, so each bay middle, set at the level's height, is projected to the screen
            // and tested against the box. A middle that can't be projected is left out.
            if (_view is ViewPlan)
            {
                var (fromX, fromY) = _screen.FromScreen(from);
                var (toX, toY) = _screen.FromScreen(to);
                result = ToppingPlanner.AddWithin(_picks, _beams, reach, _planks, fromX, fromY, toX, toY);
            }
            else
                result = ToppingPlanner.AddWithin(_picks, _beams, reach, _planks,
                    mid => _screen.ToScreen(mid.X, mid.Y, level) is { } t
                           && t.X >= Math.Min(from.X, to.X) && t.X <= Math.Max(from.X, to.X)
                           && t.Y >= Math.Min(from.Y, to.Y) && t.Y <= Math.Max(from.Y, to.Y));
            var (picks, added) = result;

            // Nothing fell inside the box, so the picks go back to how they were before the drag,
            // including the bay the press-down click toggled.
            if (added == 0)
            {
                _picks = before;
                Replan();
                return;
            }

            _picks = picks;
            Replan($"ลากคลุมได้ {added} ช่อง", problem: false);
        }

        /// <summary>
        /// Redraws the preview and the quantity from the current picks and settings, and names the
        /// first row that can't be made; the card shows the section of the last row that can.
        /// </summary>
        private void Replan() => Replan(null, false);

        private void Replan(string? said, bool problem)
        {
            var settings = _bar.Settings;
            _rows = ToppingPlanner.Plan(_picks, _beams, settings.ReachMm, _planks, _floors.Select(f => f.BoundaryMm).ToList());
            _pieces = ToppingPlanner.Merge(_rows, settings.Together);

            IEnumerable<(IReadOnlyList<SlabPoint> Loop, double BottomMm, SlabPreview.Shape Use)> shapes =
                _pieces.Select(p => (p.Loops[0], p.BottomMm + settings.ThicknessMm, SlabPreview.Shape.New));
            // Bays that were picked but can't be made are still drawn, with the Held shape, so the
            // user sees what was skipped.
            shapes = shapes.Concat(_rows.Where(r => r.Bay is not null && !r.Ok)
                .Select(r => (r.Bay!.Outline, r.BottomMm + settings.ThicknessMm, SlabPreview.Shape.Held)));
            _preview.Show(shapes);
            _ui.RefreshActiveView();

            var made = _rows.Where(r => r.Ok).ToList();
            // This is the number of plank bays on the whole level, shown next to the pick count;
            // it is 0 until a level is chosen.
            int levelPicks = _level is null ? 0 : ToppingPlanner.AllWithPlanks(_beams, settings.ReachMm, _planks).Count;
            _bar.SetCount(_rows.Count, made.Count, levelPicks);
            var summary = ToppingPlanner.Sum(_pieces, settings.ThicknessMm, settings.SlabEdge, 100);
            var held = _rows.FirstOrDefault(r => !r.Ok);
            string idle;
            if (_rows.Count == 0)
                idle = _picking
                    ? "คลิกในช่องที่มีแผ่นพื้นสำเร็จ · ลากกรอบ = ทุกช่องในกรอบ · คลิกซ้ำ = เอาออก · Esc = หยุด"
                    : "กด เลือกพื้นที่ หรือ ทุกช่องที่มีแผ่น";
            else
                idle = $"เลือก {_rows.Count} ช่อง" +
                       $" → {_pieces.Count} แผ่น · {summary.AreaM2:0.00} ตร.ม. · คอนกรีต {summary.ConcreteM3:0.00} ลบ.ม." +
                       (held is null ? "" : $" · ข้าม {_rows.Count - made.Count}: {held.Problem}");
            // The status is flagged as a problem when the caller says so or when any row is held
            // back.
            _bar.SetStatus(said is null ? idle : $"{said} · {idle}", problem || held is not null);

            var last = made.LastOrDefault();
            _card?.Set(last is null || _level is null ? null : new ToppingSection(
                _level.Name,
                settings.ThicknessMm,
                last.PlankMm,
                settings.SlabEdge,
                Elevation(last.BottomMm + settings.ThicknessMm),
                Elevation(last.BottomMm)));
        }

        /// <summary>A height in mm as the level's elevation reads it, in meters with a sign.</summary>
        private string Elevation(double mm)
        {
            // ProjectElevation minus Elevation is the offset between the project origin and the
            // level's own elevation base. Taking it away makes the label read like the level's
            // elevation: with a 300 mm offset, a top at 3300 mm in project terms shows as +3.000.
            double beside = _document.GetElement(_level!.Id) is Level level
                ? Mm(level.ProjectElevation) - Mm(level.Elevation)
                : 0;
            double m = (mm - beside) / 1000;
            // InvariantCulture keeps the decimal point a dot whatever the Windows locale is. The
            // sign is written only for zero and up, because negative numbers already carry one.
            return (m >= 0 ? "+" : "") + m.ToString("0.000", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Builds the whole set as one Revit undo — and, when <c>SlabEdge</c> is on, slab edges along
        /// the pieces. Every floor can be tagged in the view; every piece that fails is left out and
        /// the rest still go in.
        /// </summary>
        private void Create()
        {
            string? warning = null;
            // Read afresh: the model may have changed since the last plan.
            Read();
            Replan();
            var made = _rows.Where(r => r.Ok).ToList();
            var pieces = _pieces;
            var level = _level;
            if (level is null || pieces.Count == 0)
            {
                _bar.SetStatus("ยังไม่มีช่องที่สร้างได้ — เลือกช่องที่มีแผ่นพื้นสำเร็จก่อน", true);
                return;
            }

            var settings = _bar.Settings;
            // Without a plan view, _tags is empty, so any index ends up as no tag.
            var tagType = settings.TagType is >= 0 && settings.TagType < _tags.Count
                ? _tags[settings.TagType]
                : null;
            int created = 0;
            int edges = 0;
            var notes = new List<string>(); // warnings
            var errors = new List<string>(); // per-piece failures
            using (var group = new TransactionGroup(_document,
                       $"Topping: คอนกรีตทับหน้า {pieces.Count} แผ่น ({made.Count} ช่อง)"))
            {
                group.Start();
                var writer = new RevitModelWriter(_document);
                ElementId type;
                var edgeTypes = new Dictionary<double, ElementId>();
                // The types are made in their own transaction before the per-piece loop, so they
                // exist even when some pieces fail.
                using (var transaction = new Transaction(_document, "Topping: Topping"))
                {
                    transaction.Start();
                    type = writer.LorrivanToppingType(settings.ThicknessMm);
                    if (settings.SlabEdge)
                        foreach (double wide in pieces.Select(p => p.PlankMm).Distinct())
                        {
                            edgeTypes[wide] = writer.LorrivanSlabEdgeType(wide, settings.ThicknessMm, ref warning);
                            // The writer may set warning and keep it set, so later widths can add
                            // the same note again.
                            if (warning is not null) notes.Add(warning);
                        }
                    transaction.Commit();
                }
                // One floor per transaction, so a piece that fails leaves the others standing.
                foreach (var (p, i) in pieces.Select((p, i) => (p, i)))
                {
                    using var transaction = new Transaction(_document, "Topping: พื้น");
                    transaction.Start();
                    // Warnings are cleared as they come, so a run of pieces doesn't stop at a dialog each time.
                    var quiet = transaction.GetFailureHandlingOptions();
                    quiet.SetFailuresPreprocessor(new QuietWarnings());
                    transaction.SetFailureHandlingOptions(quiet);

                    try
                    {
                        var made1 = writer.PlaceTopping(p.Loops, p.Edges, type,
                            edgeTypes.GetValueOrDefault(p.PlankMm), level, p.BottomMm,
                            settings.ThicknessMm);
                        if (tagType is not null)
                        {
                            var mark = SlabFinder.LabelPoint(p.Loops[0]);
                            // The tag point uses the level's ProjectElevation, which is already in
                            // feet, while the X/Y values are mm converted to feet.
                            IndependentTag.Create(_document, tagType.Id, _view.Id,
                                new Reference(_document.GetElement(made1.Floor)),
                                false, TagOrientation.Horizontal,
                                new XYZ(Feet(mark.X), Feet(mark.Y), level.ProjectElevation));
                        }

                        // Commit can return a status other than Committed without throwing, for
                        // example when Revit rolls back on an error, so that case is counted as a
                        // failure on its own.
                        if (transaction.Commit() == TransactionStatus.Committed)
                        {
                            created++;
                            edges += made1.Edges;
                            if (made1.Note is not null) notes.Add(made1.Note);
                            Log.Information("Topping: #{Index} {Bays} bays {Area:0.00} m² bottom {Bottom:0} mm, edges {Edges}",
                                i + 1, p.Bays, p.AreaM2, p.BottomMm, made1.Edges);
                        }
                        else errors.Add($"แผ่นที่ {i + 1}: Revit ไม่ยอมสร้าง");
                    }
                    catch (Exception e) when (e is not OperationCanceledException)
                    {
                        // One piece's transaction doesn't drag the others down with it
                        if (transaction.HasStarted() && !transaction.HasEnded()) transaction.RollBack();
                        Log.Warning(e, "Topping: #{Index} not made", i + 1);
                        errors.Add($"แผ่นที่ {i + 1}: {e.Message}");
                    }
                }

                // If nothing was made, the group is rolled back, which also removes the types made
                // in the first transaction.
                if (created > 0) group.Assimilate(); // one Ctrl+Z for all of it
                else group.RollBack();
            }

            int skipped = _rows.Count - made.Count;
            Log.Information("Topping on {Level}: made {Made}, edges {Edges}, failed {Failed}, held back {Skipped}",
                level.Name, created, edges, errors.Count, skipped);
            // The picks are cleared only after creating, so the floors just made are read back and
            // their bays are not offered again.
            _picks = Array.Empty<SlabPick>();
            Read();
            Replan();
            string what = $"สร้างคอนกรีตทับหน้าแล้ว {created} แผ่น ({made.Count} ช่อง)"
                + (settings.SlabEdge ? $" · ขอบพื้น {edges} ด้าน" : "")
                + (skipped > 0 ? $" · ข้าม {skipped}" : "")
                + (errors.Count > 0 ? $" · ไม่สำเร็จ {errors.Count}: {errors[0]}" : "")
                + (notes.Count > 0 ? $" · {notes[0]}" : "")
                + " · Ctrl+Z ย้อนได้ทั้งชุด";
            _bar.SetStatus(what, errors.Count > 0 || notes.Count > 0);
        }

        private static double Mm(double feet) => UnitUtils.ConvertFromInternalUnits(feet, UnitTypeId.Millimeters);
        private static double Feet(double mm) => UnitUtils.ConvertToInternalUnits(mm, UnitTypeId.Millimeters);
    }

    /// <summary>
    /// Clears every warning as it comes in; errors are left to Revit's usual handling.
    /// </summary>
    private sealed class QuietWarnings : IFailuresPreprocessor
    {
        public FailureProcessingResult PreprocessFailures(FailuresAccessor failures)
        {
            foreach (var message in failures.GetFailureMessages())
                if (message.GetSeverity() == FailureSeverity.Warning)
                    failures.DeleteWarning(message);
            return FailureProcessingResult.Continue;
        }
    }
}
