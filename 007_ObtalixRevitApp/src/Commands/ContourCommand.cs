using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Obtalix.Core.Contour;
using Obtalix.Revit.Adapter;
using Obtalix.Ui;
using Serilog;

namespace Obtalix.Revit.App.Commands;

/// <summary>Contour lines — a floating bar: pick the site surface in 3D, set the intervals, turn the
/// elevation lines on, and control what is drawn outside the surveyed line. Every Toposolid of the
/// chosen TYPE changes together (an existing line is hidden out both ways, so no surface doubles as
/// the other), the line label + unit live on the type, and every calculation is shown. Outside is
/// pick-what-stays (a Revit line can't be deleted per element) or an Area plan you draw. Nothing is
/// modal while you work: the bar stays up while you pick more ground, adjust the intervals, park
/// the cursor on a contour to label, or draw the outside boundary — its Create/Label/Outside work
/// runs as queued external events. Pick the Contours and Level Labels Object Styles to recolor; the
/// surfaces, the type catalog and labels stay untouched. Reloading the add-in drops a session.</summary>
public sealed class ContourCommand : CommandBase
{
    /// <summary>
    /// Remembered across runs for the life of the loaded add-in; written back only when a bar
    /// closes, so the next bar opens with the last intervals.
    /// </summary>
    private static ContourSettings _last = new(0.25, 1.0);
    private static bool _showInView = true;
    /// <summary>
    /// At most one bar at a time: a new run either reuses this one or closes it before opening
    /// another.
    /// </summary>
    private static Session? _open;

    protected override string CommandName => "Contour";

    protected override Result Run(ExternalCommandData commandData)
    {
        var ui = commandData.Application.ActiveUIDocument;
        var document = ui?.Document;
        if (ui == null || document is not { IsFamilyDocument: false })
        {
            Tell("เปิดไฟล์โมเดลก่อนแล้วลองใหม่", MessageKind.Info);
            return Result.Cancelled;
        }

        // Scale, outside regions and labels belong to a plan, so 3D, sections and templates are
        // refused.
        if (ui.ActiveView is not ViewPlan view || view.IsTemplate)
        {
            Tell(
                "เปิดแปลน (เช่น ผัง Site) แล้วสั่งใหม่ — "
                + "มาตราส่วน พื้นที่นอกสำรวจ และป้ายระดับเป็นของแปลน",
                MessageKind.Info);
            return Result.Cancelled;
        }

        // The bar keeps running while the user is in 3D / other views / other documents — reusing
        // it is what makes Label honest (it edits this exact view) and spares a second copy.
        var current = _open;
        if (current is { IsOpen: true })
        {
            if (current.IsOn(document, view))
            {
                current.Activate();
                return Result.Succeeded;
            }
            // A bar on another view or document is closed rather than kept, so Label and Outside
            // never act on a plan other than the one the user just ran from.
            current.Close();
        }

        _open = new Session(this, ui, view, commandData.Application.MainWindowHandle);
        _open.Start();
        return Result.Succeeded;
    }

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint window);

    /// <summary>The bar plus everything it can do. It outlives the command's Run: the bar holds its
    /// three actions as events and this object keeps the Revit objects (and the routine command
    /// ids) that a repeat click needs — the live-session model the project rules sanction, reset
    /// wholesale when the session closes or this document closes.</summary>
    private sealed class Session
    {
        private const string ToposurfaceNote =
            "Toposurface ตั้งเส้นชั้นจากที่นี่ไม่ได้ — แปลงเป็น Toposolid ก่อน "
            + "(เลือก Toposurface › Create Toposolid from Toposurface)";

        private readonly ContourCommand _command;
        private readonly UIDocument _ui;
        private readonly Document _document;
        private readonly ViewPlan _view;
        private readonly List<ElementId> _picked = [];
        private readonly nint _revit;
        private readonly ContourBar _bar;
        private bool _picking;

        public Session(ContourCommand command, UIDocument ui, ViewPlan view, nint revit)
        {
            _command = command;
            _ui = ui;
            _document = ui.Document;
            _view = view;
            _revit = revit;
            // The bar starts from the remembered settings and the plan's own scale, not the
            // remembered one.
            _bar = new ContourBar(_last, _showInView, view.Scale, revit);

            _bar.Pick += () => Task(Pick);
            _bar.FinishPick += () =>
            {
                // Finish and Cancel only mean something while a PickObjects call is waiting;
                // outside one, sending Revit the keys could hit whatever tool is active.
                if (_picking)
                {
                    RevitPickKeys.Finish(_revit);
                }
            };
            _bar.CancelPick += () =>
            {
                if (_picking)
                {
                    RevitPickKeys.Cancel(_revit);
                }
            };
            _bar.Create += () => Task(Create);
            _bar.LabelContours += () => Task(LabelContours);
            _bar.LabelSingle += () => Task(LabelSingle);
            _bar.DrawOutside += kind => Task(() => DrawOutside(kind));
            _bar.Closed += () =>
            {
                // Only a close saves the settings; values changed in a bar that never closes are
                // not carried over.
                _last = _bar.Settings;
                _showInView = _bar.ShowInView;
            };
        }

        public bool IsOpen => !_bar.IsClosed;

        /// <summary>
        /// The document may have been closed since; checking IsValidObject first keeps Equals from
        /// touching a dead object.
        /// </summary>
        public bool IsOn(Document document, View view) =>
            _document.IsValidObject && _document.Equals(document) && view.Id == _view.Id;

        public void Activate() => _bar.Activate();

        public void Close() => _bar.Close();

        public void Start()
        {
            // Backwards compatibility: a selection made before the bar opened seeds it, so the
            // old select-then-run habit still works and you can add to it from the bar.
            var topographySurfaces = 0;
            // Plain TopographySurfaces are only counted so the status can explain the conversion;
            // they are never added to the pick list.
            foreach (var id in _ui.Selection.GetElementIds())
            {
                switch (_document.GetElement(id))
                {
                    case Toposolid:
                        _picked.Add(id);
                        break;
                    case TopographySurface:
                        topographySurfaces++;
                        break;
                    default:
                        break;
                }
            }

            ShowPicked();
            _bar.SetRegions(RevitContour.OutsideCount(_document, _view));
            _bar.Show();
            // The Toposurface note wins over the pick hints and is shown as an error.
            _bar.SetStatus(topographySurfaces > 0
                ? ToposurfaceNote
                : _picked.Count > 0
                    ? "กด สร้าง เพื่อตั้งเส้นชั้น"
                    : "กด เลือกผิวดิน แล้วคลิก Toposolid ในวิว",
                topographySurfaces > 0);
        }

        // Every modifying action runs as a queued external event, so the bar stays responsive while
        // Revit works (and while a document its API dislikes — a family editor — answers too slowly
        // for a modal dialog): the bar greys out, the action replies, the bar comes back.
        private void Task(Action work)
        {
            _bar.SetBusy(true);
            RevitTask.Current.Run(_command.CommandName, _ =>
            {
                try
                {
                    // The event can run after the bar was closed while it sat in the queue; work
                    // is dropped rather than done for a gone bar.
                    if (_bar.IsClosed)
                    {
                        return;
                    }

                    // The document or view can be closed between queueing and running; the session
                    // cannot recover, so the bar closes.
                    if (!_document.IsValidObject || !_view.IsValidObject)
                    {
                        _bar.Close();
                        return;
                    }

                    work();
                }
                catch (Exception exception) when (exception is not Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    Log.Error(exception, "Contour failed");
                    _bar.SetStatus("ทำไม่สำเร็จ: " + exception.Message, true);
                }
                finally
                {
                    // SetBusy on a closed bar is skipped; Close may have run inside work.
                    if (!_bar.IsClosed)
                    {
                        _bar.SetBusy(false);
                    }
                }
            });
        }

        /// <summary>The chosen Toposolid TYPES (picked groups of exactly them) with how many
        /// Toposolids are on each: an existing-site line is only ever hidden out both ways, so it
        /// must span them all; a new-site line sets the whole type. Non-Toposolid picks drop here
        /// with their earlier note (SetPicked says so once).</summary>
        private List<(ToposolidType Type, int Count, bool ExistingHidden)> Types()
        {
            // Ids whose element is gone or no longer a Toposolid drop out here, so a deleted pick
            // never reaches a transaction.
            var picked = _picked.Select(_document.GetElement).OfType<Toposolid>().ToList();
            var types = picked.GroupBy(t => t.GetTypeId());
            // A type id that does not resolve to a ToposolidType removes the whole group. Example:
            // picks A1, A2 of type A and B1 of type B give (A, 2, …) and (B, 1, …).
            return [.. types.Select(g => (Type: _document.GetElement(g.Key) as ToposolidType,
                                          Count: g.Count(),
                                          AnyExisting: g.Any(RevitContour.IsFinished)))
                            .Where(g => g.Type is not null)
                            .Select(g => (g.Type!, g.Count, g.AnyExisting))];
        }

        private void ShowPicked()
        {
            _bar.SetPicked([.. Types().Select(t => (t.Type.Name, t.Count, t.ExistingHidden))]);
        }

        private void Pick()
        {
            _bar.SetStatus(
                "คลิก Toposolid ที่จะทำเส้นชั้น · ลากคลุมได้หลายก้อน · "
                + "✓ Finish = จบ · ✗ Cancel = เลิก");

            // Give focus to Revit's own window first: a command can reach the bar at a moment
            // when no Revit window is foreground (Windows refuses its foreground requests), and
            // an unfocused Revit seems to abort the pick without ever calling its filter — the
            // bar then stranded with you on Revit.
            SetForegroundWindow(_revit);

            _picking = true;
            _bar.SetPicking(true, true);
            try
            {
                // The current picks are passed in as preselected, so a new pick adds to or trims
                // the old set instead of starting over.
                var picked = _ui.Selection.PickObjects(
                    ObjectType.Element,
                    new GroundFilter(),
                    "Contour — คลิก Toposolid (เลือกได้หลายก้อน) แล้วกด Finish",
                    [.. _picked
                        .Where(id => _document.GetElement(id) != null)
                        .Select(id => new Reference(_document.GetElement(id)))]);
                _picked.Clear();
                // Distinct guards against a reference for the same element appearing twice.
                _picked.AddRange(picked.Select(r => r.ElementId).Distinct());
                ShowPicked();
                _bar.SetStatus(_picked.Count > 0
                    ? "กด สร้าง เพื่อตั้งเส้นชั้น"
                    : "ยังไม่ได้เลือกผิวดิน");
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // ✗ Cancel (or Esc): the previous selection is untouched.
                _bar.SetStatus("ไม่ได้เลือกผิวดิน");
            }
            finally
            {
                // Reset in finally so Finish/Cancel stop sending keys even when the pick throws.
                _picking = false;
                if (!_bar.IsClosed)
                {
                    _bar.SetPicking(false, true);
                }
            }
        }

        private void Create()
        {
            var types = Types();
            if (types.Count == 0)
            {
                _bar.SetStatus("เลือก Toposolid ก่อน", true);
                return;
            }

            var settings = _bar.Settings;
            var stopwatch = Stopwatch.StartNew();
            var changed = new List<string>();
            var tooClose = new List<string>();
            bool visible;

            using (var transaction = new Transaction(_document, "Contour: เส้นชั้นความสูง"))
            {
                transaction.Start();
                // The scale is written only when it differs and the parameter is writable; a
                // template-controlled scale is left as it is.
                if (_view.Scale != _bar.Scale && _view.get_Parameter(BuiltInParameter.VIEW_SCALE)
                        is { IsReadOnly: false })
                {
                    _view.Scale = _bar.Scale;
                }

                foreach (var (type, count, existingHidden) in types)
                {
                    // The reach is computed cumulatively (made contours counted), so under the
                    // existing-site line the lowest contour idles at the trenches and the highest
                    // runs to the building.
                    var reach = RevitContour.Reach(_document, type.Id);
                    // A type with no measurable height range is skipped silently, counted neither
                    // as changed nor as too fine.
                    if (reach is not var (lowest, highest))
                    {
                        continue;
                    }

                    // No range means the minor interval is too fine for the surface's height; that
                    // type is listed, the others still go ahead.
                    if (ContourRange.For(lowest, highest, settings) is not { } range)
                    {
                        tooClose.Add(type.Name);
                        continue;
                    }

                    RevitContour.Apply(type, existingHidden, range, settings);
                    changed.Add(type.Name);
                    Log.Information(
                        "Contour: {Type} ({Kind}) {Start}..{Stop} m every {Minor}/{Major}",
                        type.Name,
                        existingHidden ? "new" : "existing",
                        range.Start,
                        range.Stop,
                        settings.Minor,
                        settings.Major);
                }

                // The bar's "lines on" — shown on the view, so drawing under a template that
                // hides the class (an overriding Level Labels color) can't look like failure.
                visible = !_bar.ShowInView || RevitContour.ShowContours(_document, _view);
                transaction.Commit();
            }

            Log.Information(
                "Contour: {Types} types set in {Ms} ms",
                changed.Count,
                stopwatch.ElapsedMilliseconds);
            var minor = settings.Minor.ToString("0.00");
            var major = settings.Major.ToString("0.00");
            _bar.SetStatus(
                changed.Count == 0
                    ? $"ระยะเส้นรอง {minor} ม. ละเอียดเกินไปสำหรับความสูงของผิวดิน — เพิ่มระยะแล้วลองใหม่"
                    : $"ตั้งเส้นชั้นแล้ว {changed.Count} Type (รอง {minor} · หลัก {major} ม.)"
                        + " — ทุกก้อนใน Type เปลี่ยนตาม · 1:" + _view.Scale
                        + (tooClose.Count > 0
                            ? " · ละเอียดเกินไป: " + string.Join(", ", tooClose)
                            : "")
                        + (visible ? "" : " · วิวใช้ View Template ที่ซ่อนเส้นชั้น"),
                changed.Count == 0 || tooClose.Count > 0);
        }

        /// <summary>Make the contour class visible on this plan (the shared family — never renamed,
        /// the label catalog untouched) or refuse with the reason. On Label's way: nothing below
        /// can outrank a family Object Styles color, but a template that forces linework hidden
        /// hides the lines and puts the bare element label on a line that isn't drawn.</summary>
        private bool ShowLabels()
        {
            using var transaction = new Transaction(_document, "Contour: แสดงเส้นชั้นและป้าย");
            transaction.Start();
            if (!RevitContour.ShowContours(_document, _view))
            {
                // Rolled back so a refused view keeps no partial visibility edit.
                transaction.RollBack();
                _bar.SetStatus(
                    "วิวนี้ใช้ View Template ที่ซ่อนเส้นชั้น/ป้าย — "
                    + "เปิด Contour Labels ใน Template ก่อน ป้ายจึงจะเห็น",
                    true);
                return false;
            }
            transaction.Commit();
            return true;
        }

        private void LabelContours()
        {
            // Labels are not started on a view where they could not be seen.
            if (!ShowLabels())
            {
                return;
            }

            // Revit's own tool — the level-datum "Spot Elevations on Level - Spec Level"
            // (ID_SPOT_ELEV_STACK_ROOM_REGION): every contour the drag crosses gets its level.
            _ui.Application.PostCommand(
                RevitCommandId.LookupPostableCommandId(PostableCommand.SpotElevationPickLevel));
            _bar.SetStatus("ลากเส้นตัดผ่านเส้นชั้น — ป้ายระดับของ Revit ขึ้นทุกจุดที่ตัด (Esc = จบ)");
            // PostCommand runs after this event returns; focusing Revit lets the posted tool take
            // the drag.
            SetForegroundWindow(_revit);
        }

        private void LabelSingle()
        {
            // Clicks snap to multiples of the minor interval, e.g. 0.25 m turns a click at 12.37
            // into 12.25 or 12.50 depending on TextAt.
            var increment = _bar.Settings.Minor;
            var placed = new List<string>();
            _picking = true;
            _bar.SetPicking(true, false);
            SetForegroundWindow(_revit);
            try
            {
                // The loop only ends through the cancel exception from Esc or ✗ Cancel; every
                // other click places one more label.
                for (;;)
                {
                    _bar.SetStatus(
                        $"คลิกบนเส้นชั้นทีละเส้น — เลขระดับขึ้นตรงจุดที่คลิก (ปัดเข้าเส้นทุก {increment:0.00} ม.) "
                        + "· วางแล้ว " + placed.Count + " · ✗ Cancel หรือ Esc = จบ");
                    var picked = _ui.Selection.PickObject(
                        ObjectType.PointOnElement,
                        new GroundFilter(),
                        "Contour — คลิกบนเส้นชั้นที่จะใส่ป้าย (Esc = จบ)");
                    // A pick resolving to anything but a Toposolid is passed over without a label.
                    if (_document.GetElement(picked) is Toposolid ground)
                    {
                        placed.Add(RevitContour.TextAt(
                            _document, _view, ground, picked, increment));
                    }
                }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // ✗ Cancel (or Esc): the fixed pick command ended; what was placed stays.
                _bar.SetStatus(
                    $"วางป้ายระดับ {placed.Count} จุด"
                    + (placed.Count > 0 ? " (" + string.Join(" · ", placed.TakeLast(5)) + ")" : "")
                    + " — เป็นข้อความ ไม่ขยับตามผิวดิน");
            }
            finally
            {
                _picking = false;
                if (!_bar.IsClosed)
                {
                    _bar.SetPicking(false, true);
                }
            }

            Log.Information("Contour: {Made} single labels as text", placed.Count);
        }

        private void DrawOutside(int kind)
        {
            using (var transaction = new Transaction(_document, "Contour: Type พื้นที่นอกสำรวจ"))
            {
                transaction.Start();
                // The filled-region default type is set first, in its own committed transaction,
                // so the posted tool opens with the outside type already chosen.
                _document.SetDefaultElementTypeId(
                    ElementTypeGroup.FilledRegionType,
                    RevitContour.OutsideType(_document, kind));
                transaction.Commit();
            }

            // Boundary / Filled mode — the boundary's sketch plane is this plan's level. A line
            // through linework under a finish pattern draws black: on the outside Type.
            _ui.Application.PostCommand(
                RevitCommandId.LookupPostableCommandId(PostableCommand.FilledRegion));
            _bar.SetStatus(
                "วาดขอบเขต" + RevitContour.Outside[kind].label + "ด้วย Filled Region แล้วกด ✓ Finish Edit Mode"
                + " — เส้นชั้นใต้ขอบเขตถูกบังในแปลนนี้");
            SetForegroundWindow(_revit);
        }
    }

    /// <summary>Picks Toposolids only — the site surface. Topography Surfaces are refused with a
    /// status note: they have neither an Object Styles category nor a conversion API (Revit's own
    /// INVALIDCONVERSIONREASON_CannotConvertTopographySurfaceToDirectShapeType), so this command
    /// cannot restyle one and Convert would silently replace the watershed.</summary>
    private sealed class GroundFilter : ISelectionFilter
    {
        public bool AllowElement(Element elem) => elem is Toposolid;

        /// <summary>
        /// Point picks rely on AllowElement alone, since every reference on an allowed element is accepted here.
        /// </summary>
        public bool AllowReference(Reference reference, XYZ position) => true;
    }

}
