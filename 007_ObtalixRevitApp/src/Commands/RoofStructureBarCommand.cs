/*
 * A Revit external command that opens a floating roof-structure bar for the active model and keeps
 * at most one live session in a static field. The nested Session wires bar settings, picker
 * selection and hover into Replan. Replan reads roof faces (cached per roof), asks RsPlanner for a
 * plan and sends member boxes, flat plan fills and a lifted veil to StructurePreview, plus
 * summaries and blocking notes to the bar. Create rebuilds the plan from the model, clears the
 * preview, calls RoofStructureModel.Make, then reloads types, picks and the view. The constructor
 * must wire events before Start shows the bar and starts the picker.
 */
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.DB;
using Obtalix.Core;
using Obtalix.Core.RoofStructure;
using Obtalix.Revit.Adapter;
using Obtalix.Ui;

namespace Obtalix.Revit.App.Commands;

/// <summary>
/// Roof Structure ในแถบลอย — การกระทำเดียว คำนวณเดี๋ยวนั้น. ชี้ Roof / เสา / ผนัง = เห็นโครงสดก่อน;
/// คลิกซ้ำ / กรอบ = ตัดออก ('ลบบางส่วน'); ตัวเลขในมือ = สั่งสร้าง แล้วแถบอยู่ต่อ. แผนคิดใน Core ที่เดียว —
/// ของสดกับที่สร้างจริงไม่วันเพี้ยนกัน (ถูกออกแบบไว้แบบนั้น).
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class RoofStructureBarCommand : CommandBase
{
    /// <summary>
    /// Holds the most recent session; Run replaces it whenever it starts a new one.
    /// </summary>
    static Session _open;

    protected override string CommandName => "Roof Structure (แถบลอย)";

    protected override Result Run(ExternalCommandData commandData)
    {
        var ui = commandData.Application.ActiveUIDocument;
        var document = ui?.Document;
        if (document is null || document.IsFamilyDocument) { Tell("เปิดไฟล์โมเดลก่อนแล้วลองใหม่", MessageKind.Info); return Result.Cancelled; }
        if (ui!.ActiveView is not (ViewPlan or View3D or ViewSection))
        {
            Tell("เปิดแปลน รูปตัด หรือวิว 3D ที่เห็น Roof ก่อน แล้วสั่งใหม่", MessageKind.Info);
            return Result.Cancelled;
        }
        // Read once into a local so the checks and the calls below use the same session object.
        var open = _open;
        if (open is not null && open.IsOpen)
        {
            // The same document reuses the open bar and brings it forward; a bar open on another
            // document is closed before a new session starts.
            if (open.IsOn(document)) { open.Activate(); return Result.Succeeded; }
            open.Close();
        }
        _open = new Session(this, ui, commandData.Application.MainWindowHandle);
        _open.Start();
        return Result.Succeeded;
    }

    /// <summary>หนึ่งครั้งที่ใช้แถบ — ตัวเลข, พิกเกอร์, พรีวิว, ความจำ.</summary>
    sealed class Session
    {
        readonly UIDocument _ui;
        readonly Document _document;
        readonly RoofStructureBar _bar;
        readonly BarPicker _picker;
        readonly StructurePreview _preview;
        /// <summary>
        /// Faces and existing items per roof id, so frequent hover replans do not re-measure
        /// geometry; Create clears it before planning and after Make so no reads from before a
        /// model change survive.
        /// </summary>
        readonly Dictionary<ElementId, (IReadOnlyList<RsFace> Faces, IReadOnlyList<RsExisting> Existing)> _roofs = new();

        public Session(RoofStructureBarCommand command, UIDocument ui, nint revit)
        {
            _ui = ui;
            _document = ui.Document;
            _bar = new RoofStructureBar(RoofStructureModel.FramingOf(_document), RevitRoofStructureReader.PlateTypes(_document), revit);
            _preview = StructurePreview.Start(_document);
            _picker = new BarPicker(command.CommandName, ui, revit, _bar.Workbench, Top,
                "Roof Structure — คลิก Roof แล้วคลิกเสา คาน ผนังที่รองรับ (คลิกซ้ำ = เอาออก) · ลากกรอบ = ทุกตัวในกรอบ · ชี้ = เห็นโครงก่อน · Finish / Esc = จบ",
                [BuiltInCategory.OST_Roofs, BuiltInCategory.OST_StructuralColumns, BuiltInCategory.OST_StructuralFraming, BuiltInCategory.OST_Walls]);
            _picker.Changed += Replan;
            _bar.SettingsChanged += () => { Replan(); _picker.RefreshSoon(); };
            // Removes only roof picks, so the chosen supports stay selected for the next roof.
            _bar.ClearRoof += () => _picker.Request(() =>
            {
                _picker.Picks.RemoveAll(id => _document.GetElement(id) is RoofBase);
                Replan();
            }, true, true);
            // Settings are remembered before the build request is queued.
            _bar.Workbench.Create += () =>
            {
                _bar.Remember();
                _picker.Request(Create, false, true);
            };
            // Zooms to the chosen roof, or to the first pick when no roof is chosen.
            _bar.Workbench.ZoomSample += () => _picker.Request(
                () => _picker.ZoomTo(Roof() ?? _picker.Picks.FirstOrDefault()), true, true);
            // Stops the preview through RevitTask and refreshes the view only while the document
            // is still valid.
            _bar.Workbench.Closed += () => RevitTask.Current.Run(command.CommandName, (UIApplication _) =>
            {
                _preview.Stop();
                if (_document.IsValidObject) _ui.RefreshActiveView();
            });
        }

        public bool IsOpen => !_bar.IsClosed;

        /// <summary>
        /// IsValidObject is checked first so a closed document is never compared.
        /// </summary>
        public bool IsOn(Document document) => _document.IsValidObject && _document.Equals(document);

        public void Activate() => _bar.Activate();

        public void Close() => _bar.Close();

        public void Start()
        {
            _bar.Show();
            _picker.Start();
        }

        /// <summary>สิ่งที่ชี้ได้: Roof · สิ่งที่ตัวกรองจุดรองรับยอมรับ.</summary>
        static Element? Top(Element e)
        {
            // Roofs are always pickable; any other element passes only if the SupportsOnly filter
            // accepts it, otherwise null.
            if (e is RoofBase) return e;
            var preset = new RevitRoofStructureReader.SupportsOnly();
            return preset.AllowElement(e) ? e : null;
        }

        ElementId? Roof()
        {
            // Roof เลือกได้ตัวเดียว — ตัวสุดท้ายชนะ.
            var roofs = _picker.Picks.Where(id => _document.GetElement(id) is RoofBase).ToList();
            // This changes the picks, e.g. picks [R1, C1, R2, R3] leave [C1, R3] and R3 is
            // returned; with no roof, Take(-1) removes nothing and null is returned.
            foreach (var surplus in roofs.Take(roofs.Count - 1)) _picker.Picks.Remove(surplus);
            return roofs.LastOrDefault();
        }

        /// <summary>
        /// Ids whose element no longer exists are dropped along with roofs.
        /// </summary>
        List<ElementId> Supports(IEnumerable<ElementId> ids) =>
            ids.Where(id => _document.GetElement(id) is { } e && e is not RoofBase).ToList();

        /// <summary>หน้าของชิ้น Roof + สิ่งบนหลัง — วัดครั้งเดียวต่อชิ้น (ชี้ Roof ยิง Replan ถี่).</summary>
        (IReadOnlyList<RsFace> Faces, IReadOnlyList<RsExisting> Existing) Read(ElementId? roof)
        {
            // A null id or a non-roof element gives empty lists, which makes Plan return null.
            if (roof is null || _document.GetElement(roof) is not RoofBase rb)
                return ([], []);
            if (_roofs.TryGetValue(roof, out var read)) return read;
            var faces = RevitRoofStructureReader.Faces(rb, false, out _);
            var box = rb.get_BoundingBox(null);
            // A roof without a bounding box is planned with no existing items.
            var existing = box is null ? (IReadOnlyList<RsExisting>)[] : RevitRoofStructureReader.Existing(_document, box);
            return _roofs[roof] = (faces, existing);
        }

        RsPlan? Plan(ElementId? roof, IReadOnlyList<ElementId> supports)
        {
            var read = Read(roof);
            // No faces means no plan; Replan then shows nothing and the bar gets a null plan.
            if (read.Faces.Count == 0) return null;
            return RsPlanner.Plan(read.Faces,
                RoofStructureModel.ColumnsOf(_document, supports), _bar.Settings(), read.Existing,
                RoofStructureModel.LinesOf(_document, supports));
        }

        void Replan()
        {
            var roof = Roof();
            var supports = Supports(_picker.Picks);
            var plan = Plan(roof, supports);
            // ชี้มีความหมายเฉพาะตอน 'จะทำเพิ่ม' — เหนือของที่เลือกแล้วมันเก็บก่อน ไม่โชว์เป็น 'ชี้'.
            var element = _picker.Hover is { } hover && !_picker.Picks.Contains(hover)
                ? _document.GetElement(hover) : null;
            RsPlan? previewPlan = null;
            string? previewSource = null;
            // Hovering a roof previews a plan for that roof with the current supports and
            // describes its faces.
            if (element is RoofBase)
            {
                previewPlan = Plan(element.Id, supports);
                previewSource = $"ชี้ Roof: {RsQuick.Describe(Read(element.Id).Faces).Summary}";
            }
            else if (element is not null && roof is not null)
            {
                // Hovering a support while a roof is chosen previews the plan with that element
                // appended, and the source line counts the members it adds.
                previewPlan = Plan(roof, [.. supports, element.Id]);
                if (previewPlan is not null && plan is not null)
                    previewSource = $"ชี้ {Kind(element)}: +{RsQuick.Added(plan, previewPlan).Count} ชิ้น";
            }
            // The hover preview takes priority over the committed plan.
            var shown = previewPlan ?? plan;
            // With no preview nothing is marked added; with no base plan, or when hovering a roof,
            // every preview member counts as added; otherwise only the difference from the base
            // plan.
            var added = previewPlan is null ? new HashSet<string>()
                : plan is null || element is RoofBase ? previewPlan.Members.Select(m => m.Key).ToHashSet()
                : RsQuick.Added(plan, previewPlan).ToHashSet();
            _preview.ShowBoxes(shown is null ? [] : Boxes(shown, added));
            // CutZ is null outside plan views, so the flat fills appear only on plans.
            _preview.ShowFlat([], shown is not null && CutZ() is { } cut ? Flat(shown, added, cut) : []);
            _preview.VeilView = _ui.ActiveView.Id;
            // หน้า Roof เป้ายกขึ้นตามระยะของแผน เป็นเงาจาง ๆ.
            _preview.ShowVeil(shown is not null && element is not RoofBase
                ? Veil(Read(roof).Faces, shown.RoofLiftMm) : [], new ColorWithTransparency(206, 216, 228, 160));
            // Columns and the beam and wall lines are counted from the committed supports only,
            // not the hovered one.
            var columns = RoofStructureModel.ColumnsOf(_document, supports).Count;
            var lines = RoofStructureModel.LinesOf(_document, supports);
            _bar.SetSource(RsQuick.Describe(Read(roof).Faces),
                RsQuick.Supports(columns, lines.Count(l => l.Kind == RsSupportKind.Beam), lines.Count(l => l.Kind == RsSupportKind.Wall)));
            _bar.ShowPlan(plan, previewSource);
            // Blocking notes open a notice keyed by their joined text and list the first five;
            // with no blocking notes the notice is hidden.
            var problems = plan?.Notes.Where(n => n.Blocking).Select(n => n.Text).ToList() ?? [];
            if (problems.Count > 0)
                _bar.Workbench.ShowNotice("blocked:" + string.Join("|", problems), "ยังสร้างไม่ได้ — แก้ก่อน",
                    problems.Take(5).ToList(), false);
            else
                _bar.Workbench.HideNotice();
        }

        /// <summary>
        /// Anything that is neither a wall nor a beam is labelled a column.
        /// </summary>
        static string Kind(Element e) => e is Wall ? "ผนัง" : RevitRoofStructureReader.IsBeam(e) ? "คาน" : "เสา";

        // ส้ม = จะสร้างเพิ่ม, ส้มอ่อน = ข้ามไว้.
        static readonly ColorWithTransparency Orange = new(240, 154, 94, 0);
        static readonly ColorWithTransparency KeptFill = new(255, 214, 160, 0), KeptLine = new(178, 107, 0, 0);

        /// <summary>
        /// Scales each channel by 0.6 with truncation, e.g. Orange (240, 154, 94) becomes (144, 92,
        /// 56); transparency is reset to 0.
        /// </summary>
        static ColorWithTransparency Dim(ColorWithTransparency c) => new((uint)(c.GetRed() * 0.6), (uint)(c.GetGreen() * 0.6), (uint)(c.GetBlue() * 0.6), 0);

        /// <summary>แต่ละชิ้น = กล่องสีตามบทบาท + เส้นขอบสีเข้มกว่า; ชิ้นที่จะเพิ่มเป็นส้ม, ชิ้นที่ข้ามเป็นส้มอ่อน.</summary>
        static IEnumerable<(XYZ[] Box, ColorWithTransparency Fill, ColorWithTransparency Line)> Boxes(RsPlan plan, IReadOnlyCollection<string> added)
        {
            foreach (var m in plan.Members)
            {
                var color = StructureColors.ColorOf(m.Role);
                (ColorWithTransparency Fill, ColorWithTransparency Line) Style(bool mine) => m.Skipped
                    ? (KeptFill, KeptLine)
                    : mine ? (new ColorWithTransparency(color.R, color.G, color.B, 0), Dim(new ColorWithTransparency(color.R, color.G, color.B, 0)))
                    : (Orange, Dim(Orange));
                // A member not in the added set keeps its role colour, an added one is orange, and
                // a skipped member is always shown in the kept colours.
                var style = Style(!added.Contains(m.Key));
                foreach (var part in RsBoxes.Parts(m))
                    yield return (part.Select(F).ToArray(), style.Fill, style.Line);
            }
        }

        /// <summary>ระดับตัดของแปลนปัจจุบัน (ฟุต) — ไม่ใช่แปลน = ไม่มี.</summary>
        double? CutZ()
        {
            // Returns the cut height in feet as the cut level's elevation plus the cut offset,
            // falling back to the view's GenLevel when the cut level id is not a Level.
            if (_ui.ActiveView is not ViewPlan pv) return null;
            var range = pv.GetViewRange();
            return (_document.GetElement(range.GetLevelId(PlanViewPlane.CutPlane)) as Level ?? pv.GenLevel) is { } lv
                ? lv.ProjectElevation + range.GetOffset(PlanViewPlane.CutPlane) : null;
        }

        static IEnumerable<(XYZ A, XYZ B, XYZ C, ColorWithTransparency Color)> Flat(
            RsPlan plan, IReadOnlyCollection<string> added, double cutFeet)
        {
            // TopDown is reversed so the lower roles get smaller indexes, which places them deeper
            // under the cut. Existing (skipped) members sort last
            // with 99.
            var order = RoofStructureBar.TopDown.Reverse().ToList();
            foreach (var m in plan.Members
                .OrderBy(m => m.Skipped ? 99 : order.IndexOf(m.Role)))
            {
                var color = StructureColors.ColorOf(m.Role);
                var colour = m.Skipped ? KeptFill
                    : added.Contains(m.Key) ? Orange
                    : new ColorWithTransparency(color.R, color.G, color.B, 0);
                // Depth below the cut in mm is 60 minus twice the role index, e.g. index 2 sits 56
                // mm (about 0.184 ft) down; skipped members sit 40 mm down; a role missing from
                // TopDown gets index -1, sorts first and sits 62 mm down.
                var z = cutFeet - (60 - (m.Skipped ? 20 : order.IndexOf(m.Role) * 2)) / 304.8;
                var pts = RsDetails.PlanOutline(m).Select(p => new XYZ(p.Item1 / 304.8, p.Item2 / 304.8, z)).ToList();
                // Fan triangulation from the first point; an outline with fewer than three points
                // yields no triangles.
                for (var i = 1; i + 1 < pts.Count; i++)
                    yield return (pts[0], pts[i], pts[i + 1], colour);
            }
        }

        static IEnumerable<XYZ[]> Veil(IReadOnlyList<RsFace> faces, double liftMm)
        {
            foreach (var f in faces)
            {
                // The lift is added in millimetres before the conversion to feet.
                var pts = f.Outline.Select(p => F(p with { Z = p.Z + liftMm })).ToList();
                for (var i = 1; i + 1 < pts.Count; i++) yield return [pts[0], pts[i], pts[i + 1]];
            }
        }

        /// <summary>
        /// Converts millimetre points to Revit's internal feet (304.8 mm per foot).
        /// </summary>
        static XYZ F(RsPt p) => new(p.X / 304.8, p.Y / 304.8, p.Z / 304.8);

        void Create()
        {
            var roof = Roof();
            if (roof is null) { _bar.SetStatus("เลือก Roof ก่อน — คลิก Roof ในวิว", true); return; }
            var settings = _bar.Settings();
            _roofs.Clear(); // อ่านใหม่หลังแก้ในมือ — กันค่าเก่า
            // The plan is rebuilt from the model rather than reusing the last Replan result.
            var plan = RoofStructureModel.PlanOf(_document, roof, Supports(_picker.Picks), settings);
            // Replan runs here so the blocking notes show in the panel.
            if (!plan.CanCreate) { Replan(); _bar.SetStatus("ยังสร้างไม่ได้ — ดูผลตรวจในแผง", true); return; }
            // The preview is cleared before Make so the built members are not hidden under the
            // overlays.
            _preview.ShowBoxes([]);
            _preview.ShowFlat([], []);
            _preview.ShowVeil([], new ColorWithTransparency(0, 0, 0, 255));
            var result = RoofStructureModel.Make(_ui.Application, _ui, _document, roof, plan, settings);
            _roofs.Clear();
            // Framing and plate types are reloaded so the bar lists what the document holds after
            // the build.
            _bar.SetTypes(RoofStructureModel.FramingOf(_document), RevitRoofStructureReader.PlateTypes(_document));
            // Picks are cleared only on success; after a failure the selection stays for a retry.
            if (result.Ok) _picker.Picks = [];
            Replan();
            _ui.RefreshActiveView();
            _bar.ShowResult(result.Message + (result.Ok ? " · กด เลือก Roof / จุดรองรับ เพื่อทำต่อ" : ""), result.Lines);
            var bad = result.Lines.Where(l => !l.Ok).Select(l => l.Text).ToList();
            // The tick-based key makes each failure notice distinct, and it lists up to six
            // failing lines.
            if (!result.Ok)
                _bar.Workbench.ShowNotice("made:" + DateTime.UtcNow.Ticks, result.Message, [.. bad.Take(6)],
                    false);
        }

    }
}
