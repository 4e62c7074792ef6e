/*
 * Creates a sectioned 3D view of a rectangle that the user drags on the active floor plan. Run
 * checks that the active view is a plan with a level, then opens a Session; only one Session is
 * kept, and a new run closes the previous one. Each Session drives a floating bar: a box pick, a
 * preview drawn on the plan, corner grips that resize the box, and finally Make. Work that touches
 * the model goes through RevitTask. The below/above offsets and the template name are kept in
 * static fields when the bar closes, so the next Session starts with them.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Obtalix.Core.Views;
using Obtalix.Ui;
using System.Runtime.InteropServices;
using Serilog;
using Point = System.Windows.Point;

namespace Obtalix.Revit.App.Commands;

/// <summary>
/// 3D View — สร้าง 3D View ที่มี section box ครอบเฉพาะพื้นที่ที่ลากกรอบบน Floor Plan.
///
/// ต้องยืนบน Floor Plan ของชั้นที่จะดูก่อน — เราใช้ระดับของแปลนเป็นความสูงของภาพ 3 มิติ.
/// </summary>
public sealed class View3DCommand : CommandBase
{
    /// <summary>
    /// Feet per metre, because the Revit API works in feet. Metres times Ft gives feet, and feet
    /// divided by Ft gives metres: 3 m * Ft ≈ 9.843 ft.
    /// </summary>
    const double Ft = 1.0 / 0.3048;

    /// <summary>
    /// The Session still open, if any. Run closes it before starting a new one, so at most one bar
    /// and one preview exist at a time.
    /// </summary>
    static Session _open;
    // ค่าที่ใส่ไว้คงอยู่ข้ามรอบ — พื้นที่แต่ละแห่งระยะใกล้–ระยะไกลต่างกัน
    static double _below, _above;
    /// <summary>
    /// Template name chosen on the last bar. It is null until a bar has closed, and the Session
    /// then falls back to the 3D type's default template.
    /// </summary>
    static string _template;
    /// <summary>
    /// Used by Drag to bring the Revit main window to the front, so the box pick gets the mouse
    /// after a click on the bar.
    /// </summary>
    [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr window);
    protected override string CommandName => "View3D";

    /// <summary>
    /// Rejects runs with no model open and runs whose active view is not a non-template plan with a
    /// level. Otherwise the Session starts and Run returns at once, while the bar stays open.
    /// </summary>
    protected override Result Run(ExternalCommandData commandData)
    {
        UIDocument ui = commandData.Application.ActiveUIDocument;
        Document document = ui?.Document;
        if (document is null || document.IsFamilyDocument)
        { Tell("เปิดไฟล์โมเดลก่อนแล้วลองใหม่", MessageKind.Info); return Result.Cancelled; }

        // Runs only after the null check above, so ui is not null here.
        View view = ui!.ActiveView;
        if (view is not ViewPlan plan || view.IsTemplate || view.GenLevel is null)
        {
            Tell("เปิด Floor Plan ของชั้นที่จะดูก่อน แล้วสั่งใหม่ — ความสูงของภาพ 3 มิติยึดระดับของแปลน",
                 MessageKind.Info);
            return Result.Cancelled;
        }

        // Close raises the old bar's Closed handler, which saves its settings and stops its
        // preview before the new Session reads them.
        _open?.Close();
        _open = new Session(this, ui, plan, commandData.Application.MainWindowHandle);
        _open.Start();
        return Result.Succeeded;
    }

    /// <summary>ชั้นของ Level สำหรับคำนวณช่วงความสูง — ระดับเป็นเมตร และเป็นชั้นอาคารหรือไม่.</summary>
    internal static CutLevel Cut(Level level)
        => new(level.Name, level.ProjectElevation / Ft, level.get_Parameter(BuiltInParameter.LEVEL_IS_BUILDING_STORY)?.AsInteger() != 0);

    /// <summary>The 3D view of one storey, in a transaction of its own: named for its level apart from the
    /// names taken, its section box the frame's (u, v) box between the range's heights, active, with the template.</summary>
    internal static View3D Make(Document document, ViewFamilyType type, string level, Transform frame,
        (double MinU, double MaxU, double MinV, double MaxV) box, CutRange range, ElementId template)
    {
        (double minU, double maxU, double minV, double maxV) = box;
        // Names are read before the transaction, so ViewName can pick a name for this level that
        // differs from every existing 3D view.
        List<string> existingNames = new FilteredElementCollector(document).OfClass(typeof(View3D))
            .Cast<View3D>().Select(v => v.Name).ToList();
        View3D view;
        using (Transaction tx = new(document, "3D View"))
        {
            tx.Start();
            view = View3D.CreateIsometric(document, type.Id);
            view.Name = View3DCut.ViewName(level, existingNames);
            // Min and Max are in the frame's (u, v) axes, so the box follows the plan's
            // orientation. The heights are converted from metres to feet.
            view.SetSectionBox(new BoundingBoxXYZ
            {
                Transform = frame,
                Min = new XYZ(minU, minV, range.Bottom * Ft),
                Max = new XYZ(maxU, maxV, range.Top * Ft),
            });
            view.IsSectionBoxActive = true;
            // Create passes InvalidElementId when no template by that name exists, which leaves
            // the view without a template.
            view.ViewTemplateId = template;
            tx.Commit();
        }
        return view;
    }

    /// <summary>แผงลอยหนึ่งรอบ: ลากกรอบบนแปลน ปรับมุม แล้วสร้าง 3D View.</summary>
    sealed class Session
    {
        /// <summary>
        /// Fields of one bar's lifetime. The constructor reads them from the model once, and the
        /// box fields are filled by Hold and changed by Follow.
        /// </summary>
        readonly View3DCommand _command;
        readonly UIDocument _ui;
        readonly Document _document;
        readonly ViewPlan _plan;
        readonly IntPtr _revit;
        readonly View3DBar _bar;
        readonly List<CutLevel> _levels;
        readonly CutLevel _level;                         // ชั้นของแปลน
        readonly Dictionary<string, ElementId> _templates;
        readonly ViewFamilyType _type;
        BoxPreview _preview;
        Transform _frame;                                  // แกนของแปลน (ขวา, บน)
        (double MinU, double MaxU, double MinV, double MaxV) _box;
        /// <summary>
        /// Stays null on any level that has one above it, and also when no model element is found
        /// in the box.
        /// </summary>
        double? _modelTop;                                 // ยอดโมเดลในกรอบ — ใช้เมื่อเป็นชั้นบนสุด
        bool _picking;                                     // PickBox กำลังรออยู่
        ViewScreen _screen;                                // แปลงพิกัดแปลน ↔ จอ
        BoxGrips _grips;
        (double U, double V) _fixed;                       // มุมตรงข้ามกับมุมที่จับอยู่
        /// <summary>
        /// Lets Follow keep at most one queued refresh during a grip drag.
        /// </summary>
        bool _refreshing;                                  // สั่ง refresh ไว้แล้ว ยังไม่ได้รัน

        /// <summary>
        /// Height at which the preview corners are drawn, so they fall inside the plan's view range
        /// and can be seen.
        /// </summary>
        double _z;                                         // ระดับที่วาดกรอบ — ใต้ขอบบนของ view range เล็กน้อย

        public Session(View3DCommand command, UIDocument ui, ViewPlan plan, IntPtr revit)
        {
            _command = command;
            _ui = ui;
            _document = ui.Document;
            _plan = plan;
            _revit = revit;
            // Reads every level, and the plan's own level, into CutLevel in metres, which
            // View3DCut uses to find the next storey up.
            List<Level> levels = new FilteredElementCollector(_document).OfClass(typeof(Level)).Cast<Level>().ToList();
            _levels = levels.Select(Cut).ToList();
            _level = Cut(plan.GenLevel);
            // Takes the first 3D view family type found. Create refuses to run when there is none.
            _type = new FilteredElementCollector(_document).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                        .FirstOrDefault(t => t.ViewFamily == ViewFamily.ThreeDimensional);
            // Template names can repeat, so each name is grouped and the first view's id is kept.
            _templates = new FilteredElementCollector(_document).OfClass(typeof(View3D)).Cast<View3D>()
                            .Where(v => v.IsTemplate)
                            .GroupBy(v => v.Name).ToDictionary(g => g.Key, g => g.First().Id);
            // Uses the saved name first, then the name of the 3D type's default template, and
            // otherwise a placeholder label that matches no template.
            string wanted = View3DCommand._template
                         ?? (_type != null && _document.GetElement(_type.DefaultTemplateId) is View def ? def.Name : "<ไม่ใช้>");
            _bar = new View3DBar(View3DCommand._below, View3DCommand._above,
                _templates.Keys.OrderBy(n => n, StringComparer.CurrentCulture).ToList(), wanted, revit);
            _bar.Drag += () => Task(Drag);
            _bar.Create += () => Task(Create);
            _bar.OffsetsChanged += ShowRange;
            // Runs whenever the bar closes, whether after Create, Close or a click by the user. It
            // stores the offsets and template for the next run, then tears down the pick, the
            // grips and the preview. The last refresh clears the preview from the plan, but only
            // if the plan is still the active view.
            _bar.Closed += () =>
            {
                View3DCommand._below = _bar.Below;
                View3DCommand._above = _bar.Above;
                View3DCommand._template = _bar.Template;
                if (_picking) RevitPickKeys.Cancel(_revit);
                _grips?.Dispose(); _grips = null;
                if (_preview is null) return;
                _preview.Stop();
                _preview = null;
                RevitTask.Current.Run(_command.CommandName, _ =>
                {
                    if (_document.IsValidObject && _ui.ActiveView?.Id == _plan.Id)
                        _ui.RefreshActiveView();
                });
            };
        }

        /// <summary>ปิดแผงของรอบนี้.</summary>
        public void Close() => _bar.Close();

        /// <summary>
        /// ShowRange fills the label before the bar is shown, and the first box pick starts
        /// straight away.
        /// </summary>
        public void Start()
        {
            ShowRange();
            _bar.Show();
            Task(Drag);                                    // เริ่มลากกรอบทันที
        }

        /// <summary>
        /// Shows the storey range and height for the current offsets. On the top level before any
        /// box exists, no model top is known yet, so only a label is shown with no height.
        /// </summary>
        void ShowRange()
        {
            // ชั้นบนสุดที่ยังไม่มีกรอบ — ยังไม่รู้ยอดโมเดล
            if (View3DCut.Next(_levels, _level) is null && _frame is null)
            { _bar.SetRange($"{_level.Name} → ยอดโมเดล", null); return; }
            CutRange range = View3DCut.Range(_levels, _level, _modelTop, _bar.Below, _bar.Above);
            _bar.SetRange(range.Label, range.Height);
        }

        /// <summary>รันงานใน Revit ถ้าไฟล์/แปลนยังอยู่ — ข้อผิดพลาดแสดงบนแผง.</summary>
        void Task(Action work)
        {
            // The bar stays busy until the queued work has run, and the finally block clears it
            // only if the bar is still open.
            _bar.SetBusy(true);
            RevitTask.Current.Run(_command.CommandName, _ =>
            {
                try
                {
                    // The bar may have closed or the document may be gone between queueing and
                    // running, so both are checked before any model access.
                    if (_bar.IsClosed) return;                   // แผงปิดไปแล้ว
                    if (!_document.IsValidObject || !_plan.IsValidObject)
                    {                                            // ไฟล์หรือแปลนถูกปิด/ลบไปแล้ว
                        _bar.Close();
                        return;
                    }
                    work();
                }
                catch (Exception ex) when (ex is not Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    Log.Error(ex, "3D View failed");
                    _bar.SetStatus($"ทำไม่สำเร็จ: {ex.Message}", true);
                }
                finally
                {
                    if (!_bar.IsClosed) _bar.SetBusy(false);
                }
            });
        }

        /// <summary>ให้ผู้ใช้ลากกรอบบนแปลน — Esc คงกรอบเดิมไว้.</summary>
        void Drag()
        {
            // PickBox works in the active view, so the plan is made active again if the user has
            // moved to another view.
            if (_ui.ActiveView.Id != _plan.Id) _ui.ActiveView = _plan;
            _bar.SetStatus("ลากกรอบพื้นที่ที่จะดู 3 มิติ · Esc = ยกเลิก", false);
            SetForegroundWindow(_revit);
            // Tells ScreenCorners to hide the grips while the pick is running.
            _picking = true;
            PickedBox box;
            try { box = _ui.Selection.PickBox(PickBoxStyle.Enclosing, "3D View — ลากกรอบพื้นที่ที่จะดู 3 มิติ (Esc = ยกเลิก)"); }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // Cancel also fires when the bar's Closed handler cancels the pick, so nothing
                // more is done once the bar is closed.
                if (_bar.IsClosed) return;
                _bar.SetStatus(_frame is null ? "ยกเลิกแล้ว — กด ลากกรอบ เพื่อลากใหม่"
                                              : "ยังใช้กรอบเดิม — กด สร้าง หรือ ลากกรอบ ใหม่", false);
                return;
            }
            finally { _picking = false; }
            if (_bar.IsClosed) return;                     // รอนานจนผู้ใช้กดปิด — อย่าแตะ UI อีก
            Hold(box);
        }

        /// <summary>เก็บกรอบที่ลาก วาดตัวอย่าง และเปิดจุดจับมุม.</summary>
        void Hold(PickedBox box)
        {
            // The picked corners are projected onto the plan's right and up axes. Min/Max orders
            // them, since a drag may go in any direction.
            XYZ right = _plan.RightDirection;
            XYZ up = _plan.UpDirection;
            double a = box.Min.DotProduct(right), b = box.Max.DotProduct(right);
            double c = box.Min.DotProduct(up), d = box.Max.DotProduct(up);
            (double minU, double maxU) = (Math.Min(a, b), Math.Max(a, b));
            (double minV, double maxV) = (Math.Min(c, d), Math.Max(c, d));
            // Rejects a box under 0.1 m on either side. For example, 0.2 ft ≈ 0.061 m is too
            // small, and the box held before stays in place.
            if ((maxU - minU) / Ft < 0.1 || (maxV - minV) / Ft < 0.1)
            { _bar.SetStatus("กรอบเล็กเกินไป — กด ลากกรอบ แล้วลากใหม่", true); return; }

            // The origin is zero and the axes are right, up and their cross product, so
            // frame.OfPoint(u, v, 0) = u*right + v*up. This turns box values back into model
            // points.
            Transform frame = Transform.Identity;
            frame.BasisX = right;
            frame.BasisY = up;
            frame.BasisZ = right.CrossProduct(up);
            _frame = frame;
            _box = (minU, maxU, minV, maxV);
            _z = BoxPreview.TopClip(_plan) - 0.1;

            // The preview and the grips are set up only on the first box. Later picks reuse them.
            if (_preview is null) _preview = BoxPreview.Start(_document, _plan);
            DrawBox();
            _ui.RefreshActiveView();
            if (_grips is null)
            {
                _screen = ViewScreen.Of(_ui, _plan);
                _grips = new BoxGrips(_revit, ScreenCorners);
                _grips.Grabbed += Grab;
                _grips.Moved += Follow;
                // On release, the last position is applied first, then Settle runs through Task to
                // recompute the model top in Revit's context.
                _grips.Released += at => { Follow(at); Task(Settle); };
            }
            Settle();
            _bar.SetReady(true);
        }

        /// <summary>มุมทั้ง 4 ของกรอบในพิกัดโมเดล ที่ระดับ _z.</summary>
        XYZ[] Corners()
        {
            (double u0, double u1, double v0, double v1) = _box;
            // The order is corner index 0 to 3. Grab depends on it: index k is held opposite index
            // (k+2) mod 4.
            return new[] { (u0, v0), (u1, v0), (u1, v1), (u0, v1) }
                .Select(c => _frame.OfPoint(new XYZ(c.Item1, c.Item2, 0)))
                .Select(p => new XYZ(p.X, p.Y, _z))
                .ToArray();
        }

        /// <summary>วาดกรอบตัวอย่างบนแปลน.</summary>
        void DrawBox() => _preview?.Show(Corners());

        /// <summary>หายอดโมเดลใหม่ (เฉพาะชั้นบนสุด) แล้วแสดงช่วงความสูงและขนาดกรอบ.</summary>
        void Settle()
        {
            (double u0, double u1, double v0, double v1) = _box;
            // Scans the model only on the top level, where there is no level above to bound the
            // range.
            _modelTop = View3DCut.Next(_levels, _level) is not null ? null : ModelTop(_frame, u0, u1, v0, v1);   // เฉพาะชั้นบนสุด
            ShowRange();
            _bar.SetStatus($"กรอบ {(u1 - u0) / Ft:0.00} × {(v1 - v0) / Ft:0.00} ม. · ลากมุมเพื่อย่อ/ขยาย — กด สร้าง",
                           false);
        }

        /// <summary>มุมกรอบบนจอ — null เมื่อยังแสดงจุดจับไม่ได้.</summary>
        Point[] ScreenCorners()
        {
            // Returns null, which hides the grips, during a pick, before any box exists, after
            // closing, or when another view is active. Reading ActiveView can throw, so that case
            // also gives null.
            if (_picking || _frame is null || _screen is null || _bar.IsClosed) return null;
            try { if (_ui.ActiveView?.Id != _plan.Id) return null; } catch { return null; }
            // ViewScreen takes millimetres, so feet are multiplied by 304.8. If any corner cannot
            // be mapped, all four are dropped.
            List<Point?> corners = Corners().Select(p => _screen.ToScreen(p.X * 304.8, p.Y * 304.8, p.Z)).ToList();
            return corners.All(p => p.HasValue) ? corners.Select(p => p.Value).ToArray() : null;
        }

        /// <summary>จุดบนจอ → พิกัด (u, v) บนระนาบของแปลน.</summary>
        (double X, double Y) OnPlan(Point at)
        {
            (double x, double y) = _screen.FromScreen(at);
            // Converts millimetres back to feet, then projects onto the frame axes to get plan (u,
            // v).
            XYZ p = new(x / 304.8, y / 304.8, 0);
            return (p.DotProduct(_frame.BasisX), p.DotProduct(_frame.BasisY));
        }

        /// <summary>จับมุมไหน มุมตรงข้ามอยู่นิ่ง.</summary>
        void Grab(int corner, Point at)
        {
            (double u0, double u1, double v0, double v1) = _box;
            // Corner 0 (u0,v0) keeps (u1,v1) fixed, 1 keeps (u0,v1), 2 keeps (u0,v0), and 3 keeps
            // (u1,v0).
            _fixed = corner switch { 0 => (u1, v1), 1 => (u0, v1), 2 => (u0, v0), _ => (u1, v0) };
        }

        /// <summary>ลากมุมตามเมาส์ — กรอบไม่เล็กกว่า 10 ซม.; refresh ทีละครั้ง.</summary>
        void Follow(Point at)
        {
            (double u, double v) = OnPlan(at);
            double min = 0.1 * Ft;                         // 10 ซม.
            // Keeps the dragged side at least 10 cm from the fixed one, on the side the mouse is
            // on. With fixed.U = 5 and u = 5.2 ft, min ≈ 0.328 ft, so u becomes ≈ 5.328.
            if (Math.Abs(u - _fixed.U) < min) u = _fixed.U + (u >= _fixed.U ? min : -min);
            if (Math.Abs(v - _fixed.V) < min) v = _fixed.V + (v >= _fixed.V ? min : -min);
            _box = (Math.Min(u, _fixed.U), Math.Max(u, _fixed.U),
                    Math.Min(v, _fixed.V), Math.Max(v, _fixed.V));
            DrawBox();
            (double u0, double u1, double v0, double v1) = _box;
            _bar.SetStatus($"กรอบ {(u1 - u0) / Ft:0.00} × {(v1 - v0) / Ft:0.00} ม.", false);
            // Mouse moves come faster than Revit can refresh. While one refresh is queued, further
            // moves only redraw the preview data.
            if (_refreshing) return;                       // refresh ที่สั่งไว้ยังไม่ได้รัน
            _refreshing = true;
            RevitTask.Current.Run(_command.CommandName, _ =>
            {
                _refreshing = false;
                if (_document.IsValidObject && !_bar.IsClosed) _ui.RefreshActiveView();
            });
        }

        void Create()
        {
            // Nothing to make until Hold has stored a box.
            if (_frame is null) return;
            if (_type is null)
            { _bar.SetStatus("ไฟล์นี้ไม่มี View Type ของ 3D View", true); return; }

            (double minU, double maxU, double minV, double maxV) = _box;
            // The range is recomputed from the offsets on the bar now, so a change made after the
            // last Settle is used.
            CutRange range = View3DCut.Range(_levels, _level, _modelTop, _bar.Below, _bar.Above);
            View3D view = Make(_document, _type, _level.Name, _frame, _box, range,
                _templates.TryGetValue(_bar.Template, out ElementId template) ? template : ElementId.InvalidElementId);
            Log.Information("3D View: {Name} {Label} {Bottom:0.00}–{Top:0.00} m, {W:0.00} x {D:0.00} m, template {Template}",
                             view.Name, range.Label, range.Bottom, range.Top,
                             (maxU - minU) / Ft, (maxV - minV) / Ft, _bar.Template);

            // The bar is closed first, which saves settings and stops the preview, then the new
            // view is activated. The queued refresh then finds another view active and is skipped.
            _bar.Close();
            _ui.ActiveView = view;
        }

        /// <summary>ยอดสูงสุดของโมเดลในกรอบ เหนือระดับของแปลน (เมตร) — null ถ้าไม่มี.</summary>
        double? ModelTop(Transform frame, double minU, double maxU, double minV, double maxV)
        {
            // The box corners in model space give the XY extent. The query box runs from the plan
            // level up 3000 ft, in feet.
            List<XYZ> box = new[] { (minU, minV), (maxU, minV), (maxU, maxV), (minU, maxV) }
                .Select(c => frame.OfPoint(new XYZ(c.Item1, c.Item2, 0))).ToList();
            double baseElev = _level.Elevation * Ft;
            Outline mass = new(new XYZ(box.Min(p => p.X), box.Min(p => p.Y), baseElev),
                               new XYZ(box.Max(p => p.X), box.Max(p => p.Y), baseElev + 3000));
            double? top = null;
            foreach (Element element in new FilteredElementCollector(_document)
                         .WhereElementIsNotElementType()
                         .WherePasses(new BoundingBoxIntersectsFilter(mass)))
            {
                // ของที่เป็นของ view ใด view หนึ่ง ไม่ใช่โมเดลจริง
                if (element.Category is not { CategoryType: CategoryType.Model }) continue;
                // Elements owned by a view, such as annotations, are skipped, and so are cameras,
                // section boxes, viewers, levels and grids, so that only physical model elements
                // set the top.
                if (element.OwnerViewId != ElementId.InvalidElementId) continue;
                BuiltInCategory cat = element.Category.BuiltInCategory;
                if (cat is BuiltInCategory.OST_Cameras
                        or BuiltInCategory.OST_SectionBox
                        or BuiltInCategory.OST_Viewers) continue;
                if (element is Level or Grid) continue;

                // Uses the model bounding box with no view, in feet. Elements without one are
                // ignored.
                BoundingBoxXYZ bb = element.get_BoundingBox(null);
                if (bb is not null && (top is null || bb.Max.Z > top.Value)) top = bb.Max.Z;
            }
            // Converts the highest Max.Z from feet to metres. The result is null when no element
            // counted.
            return top is null ? null : top / Ft;
        }
    }
}
