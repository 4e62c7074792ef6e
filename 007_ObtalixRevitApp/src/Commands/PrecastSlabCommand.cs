/*
 * Places precast planks into beam-bounded bays that the user clicks or drag-boxes in a Revit plan
 * or 3D view. Run checks the active document and view, then either brings back a Session still
 * open on the same document and view, or closes the old one and starts a new Session. The Session
 * owns a modeless settings bar, and every bar event goes through Request and Task, which queue
 * work on RevitTask.Current and first cancel any running PickPoint loop. Each change to the picked
 * bays ends in Replan, which rebuilds the rows, the preview, the labels and the status. Create
 * writes every ready bay inside one TransactionGroup, with one Transaction per bay.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Obtalix.Core.FloorSlab;
using Obtalix.Core.Naming;
using Obtalix.Core.Sections;
using Obtalix.Revit.Adapter;
using Obtalix.Ui;
using Serilog;
using System.Runtime.InteropServices;
using System.Windows;
using OperationCanceledException = Autodesk.Revit.Exceptions.OperationCanceledException;
using Point = System.Windows.Point;

namespace Obtalix.Revit.App.Commands;

/// <summary>
/// Precast Slab: คลิกในช่องที่มีคานล้อมรอบ แล้วระบบวางแผ่นพื้นสำเร็จให้ในช่องนั้น
/// ดูพรีวิวก่อนสร้าง แล้วสร้างทั้งหมดใน TransactionGroup เดียว (Ctrl+Z ย้อนได้ทั้งชุด)
/// </summary>
public sealed class PrecastSlabCommand : CommandBase
{
    /// <summary>
    /// Used as the job name for RevitTask.Current.Run and as the title for Say messages.
    /// </summary>
    protected override string CommandName => "Precast Slab";

    /// <summary>
    /// Static, so it outlives a single Run; only one Session is tracked at a time, and the next Run
    /// reuses it or closes it.
    /// </summary>
    private static Session? _open;

    /// <summary>
    /// Called before each PickPoint prompt so that the Revit main window has focus again after the
    /// user clicks on the bar.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint window);

    protected override Result Run(ExternalCommandData commandData)
    {
        var ui = commandData.Application.ActiveUIDocument;
        var document = ui?.Document;
        // A null ActiveUIDocument also gives a null document, so this one check covers the case
        // where no model is open as well as the case of a family file.
        if (document is null || document.IsFamilyDocument)
        {
            Tell("เปิดไฟล์โมเดลก่อนแล้วลองใหม่", MessageKind.Info);
            return Result.Cancelled;
        }

        var view = ui!.ActiveView;
        // A plan must have a GenLevel because the working level comes from it; a 3D view passes
        // with no level.
        if (view is not (ViewPlan or View3D) || (view is ViewPlan plan && plan.GenLevel is null))
        {
            Tell("เปิดแปลน (Floor Plan หรือ Structural Plan) ของชั้นที่จะวางแผ่นพื้น หรือวิว 3D ก่อน แล้วสั่งใหม่", MessageKind.Info);
            return Result.Cancelled;
        }

        // A second run comes to the bar already open on this model and view; one open elsewhere
        // is closed first.
        var open = _open;
        // The else pairs with the inner if: a bar that is still open on another document or view
        // is closed, and a closed one is simply replaced.
        if (open?.IsOpen == true)
            if (open.IsOn(document, view)) { open.Activate(); return Result.Succeeded; }
            else open.Close();

        // The level is null in 3D, and the user then chooses one in the bar.
        _open = new Session(this, ui, view, (view as ViewPlan)?.GenLevel, commandData.Application.MainWindowHandle);
        _open.Start();
        return Result.Succeeded;
    }

    /// <summary>เตือน = ลบทิ้งแล้วทำต่อ</summary>
    private sealed class QuietWarnings : Autodesk.Revit.DB.IFailuresPreprocessor
    {
        /// <summary>
        /// Deletes only Warning-severity messages, so a bay's Commit is not held up by them;
        /// failures of any other severity are left as they are, and Continue returns them to
        /// Revit's normal processing.
        /// </summary>
        public Autodesk.Revit.DB.FailureProcessingResult PreprocessFailures(Autodesk.Revit.DB.FailuresAccessor failures)
        {
            foreach (var failure in failures.GetFailureMessages())
            {
                if (failure.GetSeverity() == Autodesk.Revit.DB.FailureSeverity.Warning)
                {
                    failures.DeleteWarning(failure);
                }
            }
            return Autodesk.Revit.DB.FailureProcessingResult.Continue;
        }
    }

    /// <summary>หนึ่งรอบการทำงาน: แถบตั้งค่า การจิ้งช่อง พรีวิว และการสร้างแผ่น</summary>
    private sealed class Session
    {
        private readonly PrecastSlabCommand command;
        private readonly UIDocument ui;
        private readonly Document document;
        private readonly View view;
        /// <summary>
        /// In a plan this holds just that plan's level; in 3D it holds every Level in the project,
        /// ordered by ProjectElevation, and the bar's level indices refer to this list.
        /// </summary>
        private readonly IReadOnlyList<Level> levels;
        private Level? level;
        /// <summary>
        /// Declared nullable but always assigned a list, which is why reads use picks!.
        /// </summary>
        private IReadOnlyList<PlankPick>? picks = [];

        private IReadOnlyList<SlabBeam> beams = [];
        /// <summary>
        /// Floor outlines of the current level, filled by Read; Replan adds them to the existing
        /// plank outlines to form the obstacles passed to the planner.
        /// </summary>
        private IReadOnlyList<(IReadOnlyList<SlabPoint> Outline, double ElevationMm)> floors = [];
        /// <summary>
        /// The Revit main window handle, used for SetForegroundWindow, for RevitPickKeys.Cancel and
        /// as the owner of the overlays.
        /// </summary>
        private readonly nint revit;
        private readonly PrecastSlabBar bar;

        private readonly SlabPreview preview;
        private readonly IReadOnlyList<SlabTagType> tags;
        private PlankLabels? labels;
        private IReadOnlyList<PlankType>? types;
        /// <summary>
        /// Despite its name this is the span vector b − a in millimetres from PickSpan, not a
        /// point; it stays null until a pick succeeds and is kept when a later pick is cancelled.
        /// </summary>
        private SlabPoint? twoPoints;
        /// <summary>
        /// True while PickLoop sits in PickPoint; Request checks it to decide between deferring
        /// work and queueing it at once.
        /// </summary>
        private bool picking;
        private ViewScreen? screen;
        private PickDrag? drag;
        /// <summary>
        /// Only one deferred action is held, so a second Request made while picking replaces the
        /// first, along with its resume flag.
        /// </summary>
        private Action? afterPick;
        private bool resume;

        // ─── งาน ───

        private IReadOnlyList<IReadOnlyList<SlabPoint>> planks = [];

        /// <summary>
        /// The result of the last Replan; Create builds only the rows whose Ok is true.
        /// </summary>
        private IReadOnlyList<PlankRow> rows = [];

        /// <summary>
        /// Records when the last click happened and the picks list before it, so DragBox can undo
        /// the click made by the mouse press that started a drag.
        /// </summary>
        private (DateTime At, IReadOnlyList<PlankPick> Before) lastClick = (DateTime.MinValue, []);

        public Session(PrecastSlabCommand command, UIDocument ui, View view, Level? level, nint revit)
        {
            this.command = command;
            this.ui = ui;
            document = ui.Document;
            this.view = view;
            this.level = level;
            this.revit = revit;
            levels = level is null
                ? [.. new FilteredElementCollector(document).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.ProjectElevation)]
                : [level];
            // Runs before bar is assigned, so Types sees a null bar here and pins no type.
            types = Types();
            tags = view is ViewPlan ? RevitPrecastSlabReader.TagTypes(document) : [];
            bar = new PrecastSlabBar(
                levels.Select(l => l.Name).ToList(), level is null ? -1 : 0,
                view is ViewPlan,
                Listed(types),
                HasLorrivan(types),
                tags.Select(t => (t.Family, t.Type)).ToList(),
                revit);
            // While picking, the level change is deferred until PickLoop ends and then picking
            // resumes; otherwise SetLevel runs in one task and queues PickLoop as a separate task.
            bar.LevelChanged += index =>
            {
                if (picking)
                {
                    Request(() => SetLevel(levels[index]), resume: true);
                    return;
                }
                Task(() =>
                {
                    SetLevel(levels[index]);
                    Task(PickLoop);
                });
            };
            preview = SlabPreview.Start(document);
            bar.Pick += () =>
            {
                if (!picking)
                {
                    Task(PickLoop);
                }
            };
            // Only cancels the pick; with afterPick still null, PickLoop's finally just replans.
            bar.FinishPick += () =>
            {
                if (picking)
                {
                    RevitPickKeys.Cancel(this.revit);
                }
            };
            // resume is false, so after the picks are cleared the pick loop is not restarted.
            bar.CancelPick += () => Request(() =>
            {
                picks = [];
                Replan("ยกเลิกช่องที่เลือกแล้ว");
            }, resume: false);
            bar.SettingsChanged += () => Request(Replan, resume: true);
            bar.PickTwoPoints += () =>
            {
                if (picking)
                {
                    Request(PickSpan, resume: true);
                    return;
                }
                Task(() =>
                {
                    PickSpan();
                    Task(PickLoop);
                });
            };
            bar.LoadFamily += () => Request(LoadFamily, resume: true);
            // Create is deferred with resume false, so the pick loop has ended before planks are
            // written and does not start again afterwards.
            bar.Create += () => Request(Create, resume: false);
            // The pick is cancelled and both overlays are closed at once, while stopping the
            // preview is queued through RevitTask; the view is refreshed only if the document
            // still exists.
            bar.Closed += () =>
            {
                if (picking)
                {
                    RevitPickKeys.Cancel(this.revit);
                }
                drag?.Close();
                labels?.Close();
                RevitTask.Current.Run(this.command.CommandName, _ =>
                {
                    preview.Stop();
                    if (document.IsValidObject)
                    {
                        this.ui.RefreshActiveView();
                    }
                });
            };
        }

        public bool IsOpen => !bar.IsClosed;

        /// <summary>
        /// A closed document is no longer a valid object, so it never matches, and Run then starts
        /// a fresh Session.
        /// </summary>
        public bool IsOn(Document document, View view)
            => this.document.IsValidObject && this.document.Equals(document) && this.view.Id == view.Id;

        public void Activate() => bar.Activate();

        public void Close() => bar.Close();

        /// <summary>
        /// screen must be set before WatchDrags and Labels, because both do nothing or return null
        /// when it is null; picking starts at once only when a plan gave a level.
        /// </summary>
        public void Start()
        {
            bar.Show();
            screen = ViewScreen.Of(ui, view);
            WatchDrags();
            labels = Labels();
            if (labels is not null)
            {
                // The index comes from the label, and each label carries its row index from
                // Replan.
                labels.Turn += index => Request(() =>
                {
                    picks = PlankPlanner.Turn(picks!, index);
                    Replan($"สลับทิศช่องที่ {index + 1}");
                }, resume: true);
                labels.Show();
            }
            if (level is not null)
            {
                Task(PickLoop);
            }
            else
            {
                bar.SetStatus("เลือกชั้น (Work Plane) ก่อน แล้วคลิกในช่องคานบนภาพ 3D", false);
            }
        }

        /// <summary>Type แผ่นที่แสดงในรายการ — Type ที่เลือกอยู่ติดไว้เสมอ</summary>
        private List<PlankType> Types()
        {
            var pinned = new List<(string, string)>();
            if (bar is not null && types is not null && bar.Settings.Type is {} i and >= 0 && i < types.Count)
            {
                pinned.Add((types[i].Family, types[i].Type));
            }
            return SectionProfile.Filter(RevitPrecastSlabReader.Types(document),
                t => (t.Family, t.Type, true),
                SectionProfileSets.Project(document), pinned).ToList();
        }

        private static List<(string, string, double, double)> Listed(IReadOnlyList<PlankType> types)
            => [.. types.Select(t => (t.Family, t.Type, t.WidthMm, t.ThicknessMm))];

        /// <summary>
        /// True when any type's family passes LorrivanNames.Is for the given family name; this sets
        /// the bar flag and the message LoadFamily reports.
        /// </summary>
        private static bool HasLorrivan(IReadOnlyList<PlankType> types)
            => types.Any(t => LorrivanNames.Is(t.Family, "PrecastPlank(แผ่นพื้นสำเร็จ)"));

        /// <summary>
        /// The lambda reads the level field on every call, so labels follow a later SetLevel; with
        /// no level, screen mapping uses elevation 0.
        /// </summary>
        private PlankLabels? Labels()
            => screen is not { } s ? null
                : new PlankLabels(s.Area, (x, y) => s.ToScreen(x, y, level?.ProjectElevation ?? 0), revit, s.Now);

        /// <summary>
        /// Picks are cleared because bays belong to one level. The sketch plane is set to the level
        /// in its own transaction so that PickPoint in a 3D view lands on that level's plane, and
        /// then Read and Replan load that level's beams.
        /// </summary>
        private void SetLevel(Level level)
        {
            this.level = level;
            picks = [];
            using var transaction = new Transaction(document, $"Precast Slab: ระนาบทำงาน {level.Name}");
            transaction.Start();
            view.SketchPlane = SketchPlane.Create(document, level.Id);
            transaction.Commit();
            Read();
            Replan();
        }

        /// <summary>ถ้ากำลังจิ้งอยู่ ยกเลิกการจิ้งแล้วค่อยทำงานนี้ต่อ</summary>
        private void Request(Action work, bool resume)
        {
            if (picking)
            {
                afterPick = work;
                this.resume = resume;
                RevitPickKeys.Cancel(revit);
            }
            else
            {
                Task(work);
            }
        }

        /// <summary>
        /// Marks the bar busy at once and clears it in finally unless the bar has closed. The work
        /// is skipped if the bar closed before it ran, and the bar is closed if the document is
        /// gone. Other exceptions become a status message, while OperationCanceledException is let
        /// through to RevitTask.
        /// </summary>
        private void Task(Action work)
        {
            bar.SetBusy(true);
            RevitTask.Current.Run(command.CommandName, _ =>
            {
                try
                {
                    if (bar.IsClosed)
                    {
                        return;
                    }
                    if (!document.IsValidObject)
                    {
                        bar.Close();
                        Say(command.CommandName, MessageKind.Info, "ไฟล์ถูกปิดไปแล้ว — สั่งใหม่อีกครั้ง");
                        return;
                    }
                    work();
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    Log.Error(ex, "Precast Slab failed");
                    bar.SetStatus($"ทำไม่สำเร็จ: {ex.Message}", true);
                }
                finally
                {
                    if (!bar.IsClosed)
                    {
                        bar.SetBusy(false);
                    }
                }
            });
        }

        /// <summary>อ่านคาน พื้น และแผ่นเดิมของชั้นที่เลือก</summary>
        private void Read()
        {
            if (level is null)
            {
                return;
            }
            beams = RevitFloorSlabReader.Beams(document, level, out _);
            floors = RevitFloorSlabReader.Floors(document, level);
            planks = RevitPrecastSlabReader.Planks(document, level);
        }

        /// <summary>
        /// Repeats PickPoint until the bar closes; pressing Esc or calling RevitPickKeys.Cancel
        /// throws OperationCanceledException, which ends the loop, and the finally block then runs
        /// any deferred work.
        /// </summary>
        private void PickLoop()
        {
            if (level is null)
            {
                bar.SetStatus("เลือกชั้น (Work Plane) ก่อน แล้วคลิกในช่องคานบนภาพ 3D", true);
                return;
            }
            Read();
            picking = true;
            if (drag is not null)
            {
                drag.Active = true;
            }
            bar.SetPicking(true);
            // The enclosing Task set the bar busy and would only clear it when the whole loop
            // ends, so it is cleared here to keep the bar usable while picking.
            bar.SetBusy(false);
            Replan();
            SetForegroundWindow(revit);
            try
            {
                while (!bar.IsClosed)
                {
                    var xyz = ui.Selection.PickPoint(ObjectSnapTypes.None, "Precast Slab — คลิกในช่องที่มีคานล้อมรอบ (คลิกซ้ำ = เอาออก) · ลากกรอบ = ทุกช่องในกรอบ (Esc = หยุด)");
                    // The click is converted to millimetres; Toggle returns the new list, an
                    // optional message and a flag, and a non-null message is shown as a problem.
                    var (toggled, said, held) = PlankPlanner.Toggle(picks!, new PlankPick(Mm(xyz.X), Mm(xyz.Y), false), beams, bar.Settings.ReachMm);
                    // Stores the list before this click for DragBox.
                    lastClick = (DateTime.UtcNow, picks!);
                    picks = toggled;
                    Replan(said ?? (held ? "เอาช่องออกแล้ว" : null), said is not null);
                }
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                picking = false;
                if (drag is not null)
                {
                    drag.Active = false;
                }
                if (!bar.IsClosed)
                {
                    bar.SetPicking(false);
                    if (afterPick is { } next)
                    {
                        afterPick = null;
                        // Copied because a later Request could change the resume field before the
                        // queued task runs.
                        var resumeIt = resume;
                        // Runs the deferred work as a new Task and, if resume is set and the bar
                        // is still open, queues PickLoop after it.
                        Task(() =>
                        {
                            next();
                            if (resumeIt && !bar.IsClosed)
                            {
                                Task(PickLoop);
                            }
                        });
                    }
                    else
                    {
                        Replan();
                    }
                }
            }
        }

        /// <summary>ลากกรอบ = เพิ่มทุกช่องในกรอบ; คลิกที่เพิ่งเกิดจากการกดลากถูกย้อนคืนก่อน</summary>
        private void DragBox(Point from, Point to, DateTime pressedAt)
        {
            if (screen is null || level is null)
            {
                return;
            }
            var before = picks!;
            // A click at or after the time of the press came from the drag itself, so the picks
            // from before that click are restored; resetting lastClick makes sure a click is
            // undone only once.
            if (lastClick.At >= pressedAt)
            {
                picks = lastClick.Before;
            }
            lastClick = (DateTime.MinValue, []);
            Read();
            // In a plan, the screen corners are mapped to model coordinates and bays are taken
            // within that rectangle; in 3D, a bay is kept when its midpoint, projected at the
            // level elevation, falls inside the screen box.
            var (arrived, added) = view is ViewPlan
                ? Within(screen.FromScreen(from), screen.FromScreen(to))
                : PlankPlanner.AddWithin(picks!, beams, bar.Settings.ReachMm, mid => screen.ToScreen(mid.X, mid.Y, level.ProjectElevation) is {} p
                    && p.X >= Math.Min(from.X, to.X) && p.X <= Math.Max(from.X, to.X) && p.Y >= Math.Min(from.Y, to.Y) && p.Y <= Math.Max(from.Y, to.Y));
            // When the box adds nothing, the list from before the drag is restored, so the click
            // made by the press stays.
            if (added == 0)
            {
                picks = before;
                Replan();
                return;
            }
            picks = arrived;
            Replan($"ลากคลุมได้ {added} ช่อง");

            (IReadOnlyList<PlankPick>, int) Within((double X, double Y) a, (double X, double Y) b)
                => PlankPlanner.AddWithin(picks!, beams, bar.Settings.ReachMm, a.X, a.Y, b.X, b.Y);
        }

        /// <summary>
        /// The overlay covers the view area and reports each drag through Request, so a drag made
        /// during picking cancels the pick, runs DragBox and then resumes picking.
        /// </summary>
        private void WatchDrags()
        {
            if (screen is null)
            {
                return;
            }
            drag = new PickDrag(screen.Area, revit, screen.Now);
            drag.Dragged += (from, to, at) => Request(() => DragBox(from, to, at), resume: true);
            drag.Show();
        }

        /// <summary>
        /// Two snapped points set the span direction as b − a in millimetres; for example, a at (0,
        /// 0) and b 3000 mm up gives (0, 3000). A span shorter than 10 mm is rejected, and
        /// cancelling keeps any earlier span.
        /// </summary>
        private void PickSpan()
        {
            SetForegroundWindow(revit);
            try
            {
                bar.SetStatus("จิ้มจุดต้นของแนวพาด", false);
                var a = ui.Selection.PickPoint(ObjectSnapTypes.Midpoints | ObjectSnapTypes.Endpoints | ObjectSnapTypes.Intersections,
                    "Precast Slab — จิ้มจุดต้นของแนวพาด (Esc = เลิก)");
                bar.SetStatus("จิ้มจุดปลายของแนวพาด", false);
                var b = ui.Selection.PickPoint(ObjectSnapTypes.Midpoints | ObjectSnapTypes.Endpoints | ObjectSnapTypes.Intersections,
                    "Precast Slab — จิ้มจุดปลายของแนวพาด (Esc = เลิก)");
                var span = new SlabPoint(Mm(b.X - a.X), Mm(b.Y - a.Y));
                if (Math.Sqrt(span.X * span.X + span.Y * span.Y) < 10)
                {
                    Replan("จุดต้นกับจุดปลายใกล้กันเกินไป — กด จิ้มใหม่", true);
                    return;
                }
                twoPoints = span;
                Replan("ตั้งแนวพาดจากสองจุดแล้ว");
            }
            catch (OperationCanceledException)
            {
                Replan(twoPoints is null ? "ยังไม่ได้จิ้มสองจุด — กด จิ้มใหม่" : "ใช้แนวสองจุดเดิม", twoPoints is null);
            }
        }

        /// <summary>โหลด Family PrecastPlank แล้วอัปเดตรายการ Type</summary>
        private void LoadFamily()
        {
            using (var transaction = new Transaction(document, "Precast Slab: โหลด PrecastPlank(แผ่นพื้นสำเร็จ)"))
            {
                transaction.Start();
                new RevitModelWriter(document).LoadPrecastPlankFamily();
                transaction.Commit();
            }
            types = Types();
            bar.SetTypes(Listed(types), "PrecastPlank(แผ่นพื้นสำเร็จ)");
            Replan(HasLorrivan(types) ? "โหลด PrecastPlank แล้ว" : "โหลดไม่สำเร็จ", problem: !HasLorrivan(types));
        }

        private void Replan() => Replan(null);

        /// <summary>
        /// Obstacles are the existing floor outlines plus the plank outlines, and the elevation is
        /// the level's in millimetres, or 0 with no level. Rows lacking a bay or a layout are left
        /// out of the preview.
        /// </summary>
        private void Replan(string? said, bool problem = false)
        {
            var settings = bar.Settings;
            var at = level is null ? 0 : Mm(level.ProjectElevation);
            var who = floors.Select(f => f.Outline).Concat(planks).ToList();
            rows = PlankPlanner.Plan(picks!, beams, settings.Span, twoPoints, settings.Plank, settings.ReachMm, who, at);
            var previews = new List<(IReadOnlyList<SlabPoint> Footprint, double UndersideMm, SlabPreview.Shape Shape)>();
            foreach (var row in rows)
            {
                if (row.Bay is not {} bay || row.Layout is not {} lay)
                {
                    continue;
                }
                var kind = row.Ok ? SlabPreview.Shape.New : SlabPreview.Shape.Held;
                // A layout with no planks previews the whole bay outline as Held.
                if (lay.Planks.Count == 0)
                {
                    previews.Add((bay.Outline, lay.TopMm, SlabPreview.Shape.Held));
                    continue;
                }
                previews.AddRange(lay.Planks.Select(p => (PlankLayouts.Footprint(p, settings.Plank.WidthMm), lay.TopMm, kind)));
                previews.AddRange(Arrow(lay).Select(a => (a, lay.TopMm, SlabPreview.Shape.Arrow)));
            }
            preview.Show(previews);
            ui.UpdateAllOpenViews();
            // Each label keeps its original row index i, which the Turn handler and the "ช่องที่"
            // numbering rely on.
            labels?.SetLabels([.. rows.Select((r, i) => (r, i)).Where(x => x.r.Bay is not null && x.r.Layout is not null)
                .Select(x =>
                {
                    var lay = x.r.Layout!;
                    var at = SlabFinder.LabelPoint(x.r.Bay!.Outline);
                    return new PlankLabel(x.i, at.X, at.Y,
                        lay.Planks.Count == 0 ? "ข้าม" : $"{lay.Planks.Count} × {lay.LengthMm / 1000:0.00} ม.{(x.r.Ok ? "" : " · ข้าม")}",
                        lay.AlongX ? "Y" : "X", x.r.Ok);
                })]);
            // The section panel shows the last row that has at least one plank, or nothing when no
            // row has any.
            labels?.SetSection(rows.LastOrDefault(r => r.Layout?.Planks?.Count > 0) is {} shown
                ? Section(shown, rows.ToList().IndexOf(shown), settings.Plank) : null);
            var ready = rows.Where(r => r.Ok).ToList();
            var got = ready.Sum(r => r.Layout!.Planks.Count);
            bar.SetCount(ready.Count, got);
            var held = rows.FirstOrDefault(r => !r.Ok);
            var status = rows.Count == 0
                ? (picking ? "คลิกในช่องที่มีคานล้อมรอบ · ลากกรอบ = ทุกช่องในกรอบ · คลิกซ้ำ = เอาออก · ⇄ บนป้าย = สลับทิศช่องนั้น · Esc = หยุด" : "กด เลือกพื้นที่ แล้วคลิกในช่องที่มีคานล้อมรอบ")
                : $"เลือก {rows.Count} ช่อง · {got} แผ่น{(held is null ? "" : $" · ข้าม {rows.Count - ready.Count}: {PlankPlanner.HeldReasons(rows)}")}";
            // The status is marked as a problem whenever the caller asks for it or any row is not
            // Ok.
            bar.SetStatus(said is null ? status : $"{said} · {status}", problem is true || held is not null);
        }

        /// <summary>ลูกศรบอกทิศพาดของแผ่นในพรีวิว: ก้านหนึ่งรูปกับหัวหนึ่งรูป</summary>
        private static IEnumerable<IReadOnlyList<SlabPoint>> Arrow(PlankLayout lay)
        {
            var span = lay.Span;
            var across = lay.Across;
            var shift = -lay.WidthMm / 4;
            var tail = new SlabPoint(lay.ArrowFrom.X + across.X * shift + span.X * 150, lay.ArrowFrom.Y + across.Y * shift + span.Y * 150);
            var head = new SlabPoint(lay.ArrowTo.X + across.X * shift - span.X * 150, lay.ArrowTo.Y + across.Y * shift - span.Y * 150);
            if (Math.Sqrt((head.X - tail.X) * (head.X - tail.X) + (head.Y - tail.Y) * (head.Y - tail.Y)) < 400)
            {
                yield break;
            }
            var back = new SlabPoint(head.X - span.X * 260, head.Y - span.Y * 260);
            SlabPoint Side(SlabPoint at, double side) => new(at.X + across.X * side, at.Y + across.Y * side);
            yield return Ccw([Side(tail, -30), Side(back, -30), Side(back, 30), Side(tail, 30)]);
            yield return Ccw([Side(back, -110), head, Side(back, 110)]);
        }

        /// <summary>เรียงจุดให้วนทวนเข็มนาฬิกา</summary>
        private static IReadOnlyList<SlabPoint> Ccw(List<SlabPoint> points)
        {
            var area = 0.0;
            for (int i = 0; i < points.Count; i++)
            {
                var a = points[i];
                var b = points[(i + 1) % points.Count];
                area += a.X * b.Y - b.X * a.Y;
            }
            if (area < 0)
            {
                points.Reverse();
            }
            return points;
        }

        /// <summary>หน้าตัดแผ่นของช่อง พร้อมความกว้างคานรองรับสองปลาย สำหรับแสดงบนป้าย</summary>
        private PlankSection Section(PlankRow row, int index, PlankSettings s)
        {
            // The bearing beam width is the smallest LeftMm + RightMm among the beams whose Id is
            // listed, or 200 when none match.
            double Width(IReadOnlyList<string> ids)
                => beams.Where(c => ids.Contains(c.Id)).Select(d => d.LeftMm + d.RightMm).DefaultIfEmpty(200).Min();
            var lay = row.Layout!;
            var note = $"{lay.Planks.Count} แผ่น × {lay.LengthMm / 1000:0.00} ม. · "
                + (lay.OverhangMm < 0.5 ? "พอดีช่อง" : $"แผ่นริมวางบนคานข้าง {lay.OverhangStartMm:0} + {lay.OverhangEndMm:0} มม. (ปิดช่องพอดี ไม่ย่อแผ่น)")
                + (row.Ok ? "\nคานรองรับสองปลาย ✓ · ไม่ทับพื้นเดิม ✓" : "\nข้าม: " + row.Problem)
                + (row.AutoTurned ? "\nทิศเดิมสร้างไม่ได้ — กลับทิศให้แล้ว" : "");
            return new PlankSection(
                $"ช่องที่ {index + 1}",
                lay.ClearSpanMm, lay.LengthMm, s.BearingStartMm, s.BearingEndMm,
                Width(lay.StartBeams), Width(lay.EndBeams),
                s.ThicknessMm, PlankLayouts.Level(lay.BottomMm), PlankLayouts.Level(lay.TopMm),
                note, row.Ok);
        }

        // ─── สร้าง ───

        /// <summary>
        /// สร้างแผ่นทุกช่องที่วางได้ใน TransactionGroup เดียว ช่องละ Transaction —
        /// ช่องที่สร้างไม่ได้ย้อนเฉพาะช่องนั้น ถ้าไม่สำเร็จเลยสักช่องย้อนทั้งชุด
        /// </summary>
        private void Create()
        {
            Read();
            Replan();
            var ready = rows.Where(r => r.Ok).ToList();
            if (level is not {} at || ready.Count == 0)
            {
                bar.SetStatus("ยังไม่มีช่องที่สร้างได้ — เลือกพื้นที่ก่อน", true);
                return;
            }
            var settings = bar.Settings;
            var pick = settings.Type;
            if (pick < 0 || pick >= types!.Count)
            {
                bar.SetStatus("ยังไม่ได้เลือก Type ของแผ่น — โหลด PrecastPlank หรือเลือก Structural Framing", true);
                return;
            }
            var type = types[pick];
            // The Tag type is optional; an out-of-range index means no tag is placed.
            var tag = settings.TagType is >= 0 and var t && t < tags.Count ? tags[t] : null;
            int bays = 0, planks = 0, tags2 = 0;
            var issues = new List<string>();
            using (var group = new TransactionGroup(document, $"Precast Slab: แผ่นพื้นสำเร็จ {ready.Count} ช่อง"))
            {
                group.Start();
                var writer = new RevitModelWriter(document);
                // s is the index among all rows, not just the ready ones, so the bay numbers match
                // the labels.
                foreach (var (r, s) in rows.Select((r, i) => (r, i)).Where(x => x.Item1.Ok))
                {
                    var lay = r.Layout!;
                    using var transaction = new Transaction(document, "Precast Slab: แผ่น");
                    transaction.Start();
                    var options = transaction.GetFailureHandlingOptions();
                    options.SetFailuresPreprocessor(new QuietWarnings());
                    transaction.SetFailureHandlingOptions(options);
                    try
                    {
                        var made = new List<PlankMade>();
                        foreach (var p in lay.Planks)
                        {
                            var placed = writer.PlacePlank(p, type.Id, at, lay.BottomMm, view, tag?.Id);
                            if (Math.Abs(placed.LengthMm - p.LengthMm) > 2)
                            {
                                throw new InvalidOperationException($"แผ่นยาว {placed.LengthMm:0} มม. ไม่ตรงกับที่วาง {p.LengthMm:0} มม. — Family ตัดปลายแผ่น");
                            }
                            if (Math.Abs(placed.BottomMm - lay.BottomMm) > 2)
                            {
                                throw new InvalidOperationException($"ท้องแผ่นได้ {PlankLayouts.Level(placed.BottomMm)} ไม่ตรงกับ {PlankLayouts.Level(lay.BottomMm)} — ตรวจ Family");
                            }
                            made.Add(placed);
                        }
                        if (transaction.Commit() == TransactionStatus.Committed)
                        {
                            bays++;
                            planks += made.Count;
                            tags2 += made.Count(m => m.Tag is not null);
                            Log.Information("Precast Slab smoke: bay #{Index} {Count} × {Length:0} mm ({Type}), clear {Clear:0}, bearing {Bs:0}/{Be:0}, underside {Bottom:0} (read {Read:0}), top {Top:0}, side reach {L1:0}+{L2:0}, tags {Tags}",
                                s + 1, made.Count, made.Average(m => m.LengthMm), type.Family + " : " + type.Type,
                                lay.ClearSpanMm, settings.Plank.BearingStartMm, settings.Plank.BearingEndMm,
                                lay.BottomMm, made.Average(m => m.BottomMm), lay.TopMm, lay.OverhangStartMm, lay.OverhangEndMm,
                                made.Count(m => m.Tag is not null));
                        }
                        else
                        {
                            issues.Add($"ช่องที่ {s + 1}: Revit ไม่ยอมสร้าง");
                        }
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        // Rolls back only when the transaction is still open, since Commit may
                        // already have ended it.
                        if (transaction.HasStarted() && !transaction.HasEnded())
                        {
                            transaction.RollBack();
                        }
                        Log.Warning(ex, "Precast Slab: bay #{Index} not made", s + 1);
                        issues.Add($"ช่องที่ {s + 1}: {ex.Message}");
                    }
                }
                // If at least one bay was made, Assimilate merges the bay transactions into one
                // undo step; if none were made, the whole group is rolled back.
                if (bays > 0)
                {
                    group.Assimilate();
                }
                else
                {
                    group.RollBack();
                }
            }
            var skipped = rows.Count - ready.Count;
            Log.Information("Precast Slab on {Level}: bays {Bays}, planks {Planks}, tags {Tags}, failed {Failed}, held back {Skipped}",
                at.Name, bays, planks, tags2, issues.Count, skipped);
            // Picks are cleared and the model is read again so the new planks become obstacles for
            // the next round.
            picks = [];
            Read();
            Replan();
            bar.SetStatus(
                $"สร้างแล้ว {bays} ช่อง {planks} แผ่น"
                + (tags2 > 0 ? $" · Tag {tags2} (Mark ของแผ่นยังว่าง — Tag ที่อ่าน Mark จะขึ้น ?)" : "")
                + (skipped > 0 ? $" · ข้าม {skipped}" : "")
                + (issues.Count > 0 ? $" · ไม่สำเร็จ {issues.Count}: {issues[0]}" : "")
                + " · Ctrl+Z ย้อนได้ทั้งชุด · กด เลือกพื้นที่ เพื่อทำต่อ",
                issues.Count > 0);
        }

        /// <summary>
        /// Converts Revit internal feet to millimetres; for example, 1 ft gives 304.8.
        /// </summary>
        private static double Mm(double feet) => UnitUtils.ConvertFromInternalUnits(feet, UnitTypeId.Millimeters);
    }
}
