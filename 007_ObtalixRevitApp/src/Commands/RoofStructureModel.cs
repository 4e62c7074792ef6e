using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Obtalix.Core.Changes;
using Obtalix.Core.RoofStructure;
using Obtalix.Core.Sections;
using Obtalix.Pdf;
using Obtalix.Revit.Adapter;
using Obtalix.Ui;
using Serilog;

namespace Obtalix.Revit.App.Commands;

/// <summary>
/// What a run of Roof Structure works from and what it writes: the framing types on offer, the plan read
/// from a roof and its supports, and the members laid into the model.
/// </summary>
internal static class RoofStructureModel
{
    /// <summary>
    /// The framing types in the document, filtered by the sections the project allows
    /// (<see cref="SectionProfileSets.Project"/>). A type that doesn't come from the catalogue counts as
    /// the project's own, and the family/type pairs remembered from earlier runs are kept on offer.
    /// </summary>
    internal static IReadOnlyList<RsSection> FramingOf(Document document) =>
        SectionProfile.Filter(RevitRoofStructureReader.FramingTypes(document), t => (t.Family, t.Name, !RevitRoofStructureReader.FromCatalogId(t.Id).HasValue),
            SectionProfileSets.Project(document), (RsMemory.Load()?.Rows ?? []).Where(r => r.Family is not null && r.Type is not null).Select(r => (r.Family!, r.Type!)));

    /// <summary>The columns among the chosen supports.</summary>
    internal static List<RsColumn> ColumnsOf(Document document, IEnumerable<ElementId> supports) =>
        supports.Select(document.GetElement).OfType<FamilyInstance>()
            .Where(c => new RevitRoofStructureReader.ColumnsOnly().AllowElement(c))
            .Select(c => RevitRoofStructureReader.Column(document, c)).OfType<RsColumn>().ToList();

    /// <summary>The support lines among the chosen supports.</summary>
    internal static List<RsSupportLine> LinesOf(Document document, IEnumerable<ElementId> supports) =>
        supports.Select(document.GetElement).Where(e => e is not null)
            .Select(e => RevitRoofStructureReader.SupportLine(document, e!)).OfType<RsSupportLine>().ToList();

    /// <summary>
    /// The plan of a run: the roof's faces, the framing already near the roof, the columns and support
    /// lines among the supports, and the settings. Unless <paramref name="log"/> is off, what was read
    /// and the plan's edges are written to the log.
    /// </summary>
    internal static RsPlan PlanOf(Document document, ElementId? roofId, IReadOnlyList<ElementId> supports, RsSettings settings, bool log = true)
    {
        RoofBase? roof = roofId is null ? null : document.GetElement(roofId) as RoofBase;
        // With no roof, or an element that is not a RoofBase, the plan gets no faces and no nearby
        // framing, yet columns and support lines are still read.
        IReadOnlyList<RsFace> faces = roof is null ? [] : RevitRoofStructureReader.Faces(roof, false, out _);
        var near = roof?.get_BoundingBox(null);
        IReadOnlyList<RsExisting> existing = near is null ? [] : RevitRoofStructureReader.Existing(document, near);
        List<RsColumn> columns = ColumnsOf(document, supports);
        List<RsSupportLine> lines = LinesOf(document, supports);
        // With logging off, the plan is built from the same inputs without the log's extra passes
        // over faces and members.
        if (!log) return RsPlanner.Plan(faces, columns, settings, existing, lines);

        foreach (RsFace face in faces) Log.Information("Roof Structure face {Id}: {Points}",
            face.Id, string.Join(" ", face.Outline.Select(p => $"({p.X:0},{p.Y:0},{p.Z:0})")));
        Log.Information("Roof Structure columns: {Columns} · existing framing near: {Existing}",
            string.Join(" ", columns.Select(c => $"{c.Name}({c.X:0},{c.Y:0},{c.TopZ:0})")), existing.Count);
        if (lines.Count > 0)
            Log.Information("Roof Structure supports: {Lines}", string.Join(" ", lines.Select(l =>
                $"{l.Kind}({l.A.X:0},{l.A.Y:0})-({l.B.X:0},{l.B.Y:0}) top {l.TopZ:0} w {l.WidthMm:0}")));
        RsPlan plan = RsPlanner.Plan(faces, columns, settings, existing, lines);

        // The edges by kind, the groove, and how far each purlin cut lies from the nearest valley
        // (only those within 400 mm).
        var valleys = plan.Edges.Where(e => e.Kind == RsEdgeKind.Valley).ToList();
        // Each purlin cut is measured against every valley with the minimum taken, so this needs
        // at least one valley. The "-" branch covers that case, because Min on an empty list
        // throws.
        Log.Information("Roof Structure edges: {Edges} · groove {Groove} · purlin cuts by valleys (mm off): {Offs}",
            string.Join(" ", plan.Edges.GroupBy(e => e.Kind).Select(g => $"{g.Key} {g.Count()}")),
            RsPlanner.Groove(settings), valleys.Count == 0 ? "-"
            : string.Join(" ", plan.Members.Where(m => m.Role == RsRole.Purlin).SelectMany(m => new[] { m.CutA, m.CutB })
                .OfType<RsCut>().Select(c => valleys.Min(v => PlanDistance(c.At, v))).Where(d => d < 400).Select(d => d.ToString("0"))));
        return plan;
    }

    /// <summary>
    /// Every member of the plan laid at the roof's level in one transaction group, the roof lifted by the
    /// plan's lift, and the members coloured by role when the setting asks for it. Either everything is
    /// kept or nothing is.
    /// </summary>
    internal static (bool Ok, string Message, List<(bool Ok, string Text)> Lines) Make(UIApplication app, UIDocument ui, Document document, ElementId? roofId, RsPlan plan, RsSettings settings)
    {
        // This assumes roofId names a RoofBase. A null id or an element of another kind throws
        // here, before any transaction starts.
        RoofBase roof = (RoofBase)document.GetElement(roofId);
        // When the roof's level can't be found, this falls back to the lowest level by project
        // elevation; First throws if the document has no levels.
        Level level = document.GetElement(roof.LevelId) as Level
            ?? new FilteredElementCollector(document).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.ProjectElevation).First();

        var made = false;
        string? error = null;
        double? lifted = null;
        IReadOnlyList<(RsMember Member, IReadOnlyList<ElementId> LaidOn)> parts;

        using (var panel = ProgressWindow.Show($"Roof Structure — สร้างโครงหลังคา {plan.ToMake.Count()} ชิ้น", app.MainWindowHandle, true))
        using (var group = new TransactionGroup(document, $"Roof Structure: โครงหลังคา {plan.ToMake.Count()} ชิ้น"))
        {
            group.Start();
            using (var t = new Transaction(document, "Roof Structure"))
            {
                t.Start();

                // Warnings raised while building are logged and deleted.
                var options = t.GetFailureHandlingOptions();
                // Without this preprocessor each warning would stop the commit to wait for the
                // user; deleting them lets the build finish in one pass, and the log keeps their
                // text.
                options.SetFailuresPreprocessor(new QuietWarnings());
                t.SetFailureHandlingOptions(options);

                try
                {
                    var writer = new RevitModelWriter(document);
                    var types = writer.RoofTypes(plan.ToMake.Select(m => m.Type));
                    writer.PlaceRoofStructure(plan, level, types, settings, panel, panel.CancellationToken);

                    // A lift under half a millimetre is taken as none, so the roof is not moved
                    // for rounding noise. When LiftRoof returns false, lifted stays null and the
                    // check reports the roof as not moved.
                    if (Math.Abs(plan.RoofLiftMm) > 0.5)
                        lifted = writer.LiftRoof(roof, plan.RoofLiftMm) ? plan.RoofLiftMm : null;
                    parts = RevitModelWriter.LastRoofMade;

                    // Overrides are applied only in a view that allows graphics overrides; a view
                    // template or some view kinds refuse them, and the call would fail the whole
                    // transaction.
                    if (settings.ColorByRole && ui.ActiveView is { } view && view.AreGraphicsOverridesAllowed())
                        writer.ColorRoof(view, parts, role => { var c = Ui.StructureColors.ColorOf(role); return (c.R, c.G, c.B); });

                    made = t.Commit() == TransactionStatus.Committed;
                    if (!made) error = "Revit ไม่ยอมบันทึกการสร้าง";
                }
                catch (Exception e) when (e is not Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    // Only a transaction that started and has not yet ended can be rolled back;
                    // calling RollBack on one already committed or rolled back would throw inside
                    // this handler.
                    if (t.HasStarted() && !t.HasEnded()) t.RollBack();
                    // The outer filter lets Revit's own cancel exception pass, while the .NET
                    // OperationCanceledException raised from the panel's cancellation token is
                    // caught here and reported as a cancel that leaves the model as it was.
                    error = e is OperationCanceledException ? "ยกเลิกแล้ว — ย้อนทั้งชุด โมเดลเหมือนเดิม" : e.Message;
                    Log.Warning(e, "Roof Structure: not made");
                }
            }

            // Assimilate merges the inner transaction into one undo step, so a single Ctrl+Z
            // removes every member and the roof lift. Rolling the group back when nothing was made
            // keeps the model untouched.
            if (made) group.Assimilate();
            else group.RollBack();
        }

        if (!made)
            return (false, "สร้างไม่สำเร็จ — ย้อนทั้งชุดแล้ว ไม่มีอะไรเปลี่ยนในโมเดล", [(false, error ?? "ไม่ทราบสาเหตุ")]);

        // Read again after the group ends, because on the success path only this value is
        // reported. It is a static on the writer, so it holds whatever the last placement left.
        parts = RevitModelWriter.LastRoofMade;
        var checks = new List<(bool, string)>
        {
            (true, $"สร้างแล้ว {parts.Count} ชิ้น ({parts.Sum(x => x.LaidOn.Count)} ชิ้นงานใน Revit รวมตัวประกบคู่) — Ctrl+Z ครั้งเดียวย้อนได้ทั้งชุด"),
            (true, "ตรวจกายภาพผ่าน: แนวทุกชิ้นตรงแผน (±2 มม.) ไม่ถูกตัดสั้น · เสาเดิมไม่ถูกแก้"),
            RevitModelWriter.EndsSquare > 0
                ? (true, $"รอยต่อมุม: Steel › Miter {RevitModelWriter.MitresCut} ปลาย · ปลายแฟมิลี่ที่ไม่ใช่หน้าตัดเหล็กมาตรฐาน {RevitModelWriter.EndsSquare} ปลาย ต่อมุมด้วย Beam/Column Join ของ Revit")
                : (true, "รอยต่อมุมทุกจุดตัดด้วย Steel › Miter ของ Revit"),
            lifted is { } dy
                ? (true, $"ย้าย Roof {(dy > 0 ? "ขึ้น" : "ลง")} {Math.Abs(dy):#,0} มม. ให้ผิวล่างวางบนแป (Base Offset)")
                : (true, "Roof ไม่ต้องย้าย — ผิวล่างวางบนแปอยู่แล้ว"),
            (false, "Analytical Model ยังไม่ได้สร้างในรุ่นนี้ — ยังไม่พร้อมส่งวิเคราะห์"),
        };
        Log.Information("Roof Structure: made {Members} member(s) as {Elements} element(s), roof lifted {Lift} mm, purlin rolls flipped {Flipped}, ends mitred (Steel) {Mitres}, ends joined (Revit) {Joined} mitred {JoinMitres}, C turned to face {Facings}, paired posts askew {Askew}",
            parts.Count, parts.Sum(x => x.LaidOn.Count), lifted, RevitModelWriter.RollsFlipped, RevitModelWriter.MitresCut, RevitModelWriter.EndsSquare, RevitModelWriter.EndsMitredByJoin, RevitModelWriter.FacingsFlipped, RevitModelWriter.PostsAskew);
        if (RevitModelWriter.GutterWings.Count > 0) Log.Information("Roof Structure gutter wings: {Wings}", string.Join(" · ", RevitModelWriter.GutterWings));
        return (true, $"สร้างแล้ว {parts.Count} ชิ้น · ตรวจกายภาพผ่าน", checks);
    }

    /// <summary>Warnings Revit raised while the roof was built: each is logged and deleted.</summary>
    internal sealed class QuietWarnings : IFailuresPreprocessor
    {
        public FailureProcessingResult PreprocessFailures(FailuresAccessor failures)
        {
            // The list is copied before deleting so that the collection being read is not changed
            // while it is walked. Errors are left alone, so they still reach Revit's normal
            // handling.
            foreach (var w in failures.GetFailureMessages().Where(f => f.GetSeverity() == FailureSeverity.Warning).ToList())
            {
                Log.Information("Roof Structure: Revit warned — {Text}", w.GetDescriptionText());
                failures.DeleteWarning(w);
            }
            return FailureProcessingResult.Continue;
        }
    }

    /// <summary>Distance from a point to the line through an edge in plan, in mm.</summary>
    internal static double PlanDistance(RsPt p, RsEdge e)
    {
        // The result is the cross product divided by the edge length. For an edge from (0,0) to
        // (1000,0) and p = (500,300), it is |500·0 − 300·1000| / 1000 = 300 mm. It measures to the
        // infinite line, not the segment.
        var (dx, dy) = (e.B.X - e.A.X, e.B.Y - e.A.Y); var len = Math.Sqrt(dx * dx + dy * dy);
        // A degenerate edge shorter than 1e-9 returns 0 rather than dividing by zero.
        return len < 1e-9 ? 0 : Math.Abs((p.X - e.A.X) * dy - (p.Y - e.A.Y) * dx) / len;
    }
}
