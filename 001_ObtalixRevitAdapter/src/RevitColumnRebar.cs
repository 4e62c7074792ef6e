using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI.Selection;
using Obtalix.Core.Dimensions;
using Obtalix.Core.Rebar;
using ApplicationException = Autodesk.Revit.Exceptions.ApplicationException;

namespace Obtalix.Revit.Adapter;

/// <summary>เสา R.C. และการเขียนเหล็กเสา (เหล็กยืน, เหล็กเดือย, เหล็กปลอก).</summary>
public static class RevitColumnRebar
{
    public const string Tag = "COL";

    private static double Mm(double feet) => feet * 304.8;
    private static double Ft(double mm) => mm / 304.8;

    /// <summary>A column, read once: its section in mm and its frame — origin on the axis at the
    /// column's base, x along the column's own x, z up.</summary>
    public sealed record Read(FamilyInstance Column, CrColumn Shape, Transform Frame, string Title);

    public sealed record Made(int Bars, IReadOnlyList<string> Notes, IReadOnlyList<(ElementId Id, CrSet Set)> All,
        IReadOnlyList<Rebar> Mains);

    public sealed class ColumnsOnly : ISelectionFilter
    {
        public bool AllowElement(Element e)
            => e is FamilyInstance && e.Category?.BuiltInCategory == BuiltInCategory.OST_StructuralColumns;
        /// <summary>Only whole columns are picked; references are refused.</summary>
        public bool AllowReference(Reference r, XYZ p) => false;
    }

    /// <summary>A footing the column's dowels can go down into.</summary>
    public static bool IsFooting(Element e)
        => e is FamilyInstance && e.Category?.BuiltInCategory == BuiltInCategory.OST_StructuralFoundation;

    /// <summary>Reads a column: the extents of its solids in its own frame give the section and the
    /// height, a cylindrical face makes it round. Null without geometry.</summary>
    public static Read? Of(FamilyInstance column)
    {
        var placed = column.GetTransform();
        var x = new XYZ(placed.BasisX.X, placed.BasisX.Y, 0);
        // A column whose own x points straight up (a slanted family) falls back to world x.
        x = x.GetLength() < 1e-6 ? XYZ.BasisX : x.Normalize();
        var y = XYZ.BasisZ.CrossProduct(x);
        var (points, round) = Points(column);
        if (points.Count == 0) return null;
        double xMin = points.Min(p => p.DotProduct(x)), xMax = points.Max(p => p.DotProduct(x));
        double yMin = points.Min(p => p.DotProduct(y)), yMax = points.Max(p => p.DotProduct(y));
        double zMin = points.Min(p => p.Z), zMax = points.Max(p => p.Z);
        var frame = Transform.Identity;
        // The origin is the middle of the section at the base, so bar coordinates run ±B/2, ±H/2.
        frame.Origin = x * ((xMin + xMax) / 2) + y * ((yMin + yMax) / 2) + XYZ.BasisZ * zMin;
        frame.BasisX = x; frame.BasisY = y; frame.BasisZ = XYZ.BasisZ;
        double b = Math.Round(Mm(xMax - xMin), 1), h = Math.Round(Mm(yMax - yMin), 1);
        // A round column's diameter is the larger plan extent; tessellation can cut it a little short.
        var shape = new CrColumn(round ? CrShape.Round : CrShape.Rect, round ? Math.Max(b, h) : b, round ? Math.Max(b, h) : h,
            Math.Round(Mm(zMax - zMin), 1),
            Cover(column, BuiltInParameter.CLEAR_COVER_OTHER), Cover(column, BuiltInParameter.CLEAR_COVER_TOP),
            Cover(column, BuiltInParameter.CLEAR_COVER_BOTTOM));
        var title = (round ? $"เสากลม Ø{shape.B:0}" : $"เสา {shape.B:0}×{shape.H:0}") + $" · สูง {shape.Height / 1000:0.00} ม.";
        return new Read(column, shape, frame, title);
    }

    private static (List<XYZ> Points, bool Round) Points(Element e)
    {
        var list = new List<XYZ>();
        var round = false;
        void Collect(GeometryElement? ge)
        {
            foreach (var g in (IEnumerable<GeometryObject>?)ge ?? Enumerable.Empty<GeometryObject>())
            {
                // Only solids with volume count; a vertical cylindrical face marks a round column.
                if (g is Solid solid && solid.Volume > 1e-6)
                {
                    list.AddRange(solid.Edges.Cast<Edge>().SelectMany(x => x.Tessellate()));
                    round |= solid.Faces.OfType<CylindricalFace>().Any(f => Math.Abs(Math.Abs(f.Axis.Z) - 1) < 1e-3);
                }
                else if (g is GeometryInstance gi)
                    Collect(gi.GetInstanceGeometry());
            }
        }
        Collect(e.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine }));
        return (list, round);
    }

    private static double Cover(Element host, BuiltInParameter p)
        => host.get_Parameter(p)?.AsElementId() is { } cid && host.Document.GetElement(cid) is RebarCoverType ct
            ? Math.Round(Mm(ct.CoverDistance), 1) : 40;

    /// <summary>Column-frame mm → document feet.</summary>
    public static XYZ World(Read read, CrPt p) => read.Frame.OfPoint(new XYZ(Ft(p.X), Ft(p.Y), Ft(p.Z)));

    /// <summary>Every cover type in the file, by name, with its distance in mm.</summary>
    public static IReadOnlyList<(string Name, double Mm)> CoverTypes(Document doc)
        => new FilteredElementCollector(doc).OfClass(typeof(RebarCoverType)).Cast<RebarCoverType>()
            .Select(t => (t.Name, Math.Round(Mm(t.CoverDistance), 1))).OrderBy(t => t.Item2).ThenBy(t => t.Name).ToList();

    /// <summary>The coupler types loaded in the file (category Structural Rebar Couplers).</summary>
    public static IReadOnlyList<string> CouplerTypes(Document doc)
        => new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Coupler).WhereElementIsElementType()
            .Select(t => t.Name).Distinct().OrderBy(n => n).ToList();

    /// <summary>ตั้ง cover ด้านข้าง/บน/ล่างของเสาตามชื่อ RebarCoverType.</summary>
    public static void SetCovers(FamilyInstance column, CrCover covers)
    {
        var types = new FilteredElementCollector(column.Document).OfClass(typeof(RebarCoverType))
            .Cast<RebarCoverType>().ToList();
        foreach (var (bip, name) in new[] { (BuiltInParameter.CLEAR_COVER_OTHER, covers.Side),
                     (BuiltInParameter.CLEAR_COVER_TOP, covers.Top), (BuiltInParameter.CLEAR_COVER_BOTTOM, covers.Bottom) })
        {
            // A null or unknown name, or a read-only cover, leaves that face as it is.
            if (name is null || types.FirstOrDefault(t => t.Name == name) is not { } type) continue;
            if (column.get_Parameter(bip) is { IsReadOnly: false } p) p.Set(type.Id);
        }
    }

    /// <summary>How deep the dowels go below the column's base: down to the top of the footing's
    /// bottom mat. Null when the footing does not stand under the column.</summary>
    public static double? FootingDepth(Read read, Element footing, double d)
    {
        if (footing is not FamilyInstance fi || RevitFootingTemplates.Read(fi) is not { } cap) return null;
        var at = read.Frame.Origin;
        // The column's axis must fall inside the footing's outline and its base above the
        // footing's bottom.
        if (!Inside(cap.Outline, at) || cap.Bottom >= at.Z) return null;
        // The bottom mat is two layers of the biggest bar already in the footing (none yet: no mat).
        var mat = (RebarHostData.GetRebarHostData(fi)?.GetRebarsInHost() ?? new List<Rebar>())
            .Select(r => r.Document.GetElement(r.GetTypeId())).OfType<RebarBarType>()
            .Select(t => Mm(t.BarNominalDiameter)).DefaultIfEmpty(0).Max();
        var depth = Mm(at.Z - cap.Bottom) - cap.CoverBottomMm - 2 * mat - d / 2;
        return depth > 0 ? Math.Round(depth) : null;
    }

    private static bool Inside(IReadOnlyList<XYZ> outline, XYZ p)
    {
        bool inside = false;
        for (int i = 0, j = outline.Count - 1; i < outline.Count; j = i++)
            if (outline[i].Y > p.Y != outline[j].Y > p.Y
                && p.X < (outline[j].X - outline[i].X) * (p.Y - outline[i].Y) / (outline[j].Y - outline[i].Y) + outline[i].X)
                inside = !inside;
        return inside;
    }

    /// <summary>เหล็กของเสาที่เราเขียนไว้ (จาก managed element หรือคำอธิบาย "COL · ").</summary>
    public static IReadOnlyList<ElementId> Owned(Read read)
        => (RebarHostData.GetRebarHostData(read.Column)?.GetRebarsInHost() ?? new List<Rebar>())
            .Where(r => ManagedElementStorage.Read(r) is { Purpose: "column-rebar" }
                        || (r.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString() ?? "")
                            .StartsWith(Tag + " · ", StringComparison.Ordinal))
            .Select(r => r.Id).ToList();

    /// <summary>สร้างเหล็กเสาตามแผน; ลบเหล็กที่เราเขียนไว้ก่อน.</summary>
    public static Made Make(Read read, CrPlan plan, ColumnRebarSettings s)
    {
        var doc = read.Column.Document;
        var notes = new List<string>(plan.Notes);
        // Bars this tool created earlier are deleted first, so a rerun replaces them.
        var owned = Owned(read);
        if (owned.Count > 0) doc.Delete(owned.ToList());
        var made = new List<(Rebar Bar, CrSet Set, string Words)>();
        var mains = new List<Rebar>();
        foreach (var (bar, dowel) in plan.Mains.Select(b => (b, false)).Concat(plan.Dowels.Select(b => (b, true))))
        {
            var spec = dowel ? s.DowelBar : s.Main.Bar;
            // The plan's own diameter wins over the settings' when the two differ.
            if (Math.Abs(spec.D - bar.D) > .01) spec = spec with { D = bar.D };
            var type = RevitFootingTemplates.BarType(doc, spec);
            if (type is null) { notes.Add($"ไม่มีเหล็ก {spec} ในไฟล์ — ข้าม"); continue; }
            // The start hook is drawn into the bar's own path, as the preview draws it.
            var pts = CrHooks.WithStart(bar).Select(p => World(read, p)).ToList();
            var curves = Curves(pts, false);
            if (curves.Count == 0) continue;
            var outward = ColumnRebarPlanner.Outward(read.Shape, bar.Points[0]);
            var normal = Normal(pts, XYZ.BasisZ.CrossProduct(read.Frame.OfVector(new XYZ(outward.X, outward.Y, 0))));
            try
            {
                var rebar = Rebar.CreateFromCurves(doc, RebarStyle.Standard, type, null, null, read.Column, normal, curves,
                    RebarHookOrientation.Left, RebarHookOrientation.Left, true, true);
                made.Add((rebar, bar.Set, dowel ? "เหล็กเดือย" : "เหล็กยืน"));
                if (!dowel) mains.Add(rebar);
            }
            catch (ApplicationException e) { notes.Add($"{(dowel ? "เหล็กเดือย" : "เหล็กยืน")}: {e.Message}"); }
        }
        foreach (var run in plan.Ties)
        {
            var zone = s.Ties.Of(run.Zone).Bar;
            var spec = Math.Abs(zone.D - run.D) < .01 ? zone : zone with { D = run.D };
            var type = RevitFootingTemplates.BarType(doc, spec);
            if (type is null) { notes.Add($"ไม่มีเหล็ก {spec} ในไฟล์ — ข้ามเหล็กปลอก"); continue; }
            // The loop is drawn at the run's first height and arrayed up the column.
            var pts = run.Loop.Select(p => World(read, p with { Z = run.Z0 })).ToList();
            var curves = Curves(pts, run.Closed);
            if (curves.Count == 0) continue;
            var words = (run.Set == CrSet.Cross ? "ปลอกเสริม" : "ปลอก") + " " + run.Zone;
            try
            {
                Rebar tie;
                // A four-sided loop takes the tie shape of the settings where it fits; anything
                // else, or a shape Revit refuses, is a generic stirrup/tie from curves.
                Rebar? shaped = null;
                if (run.Closed && curves.Count == 4 && RevitFootingTemplates.Shape(doc, s.Ties.Shape) is { } shape)
                {
                    try
                    {
                        shaped = Rebar.CreateFromCurvesAndShape(doc, shape, type, null, null, read.Column, XYZ.BasisZ, curves,
                            RebarHookOrientation.Left, RebarHookOrientation.Left);
                    }
                    catch (ApplicationException) { shaped = null; }
                }
                tie = shaped ?? Rebar.CreateFromCurves(doc, RebarStyle.StirrupTie, type, null, null, read.Column, XYZ.BasisZ,
                    curves, RebarHookOrientation.Left, RebarHookOrientation.Left, true, true);
                if (run.Closed && RevitFootingTemplates.Hook(doc, s.Ties.Hook) is { } hook)
                {
                    try { tie.SetHookTypeId(0, hook.Id); tie.SetHookTypeId(1, hook.Id); }
                    catch (ApplicationException e) { notes.Add($"Hook: {e.Message}"); }
                }
                // The ties go up from the first one, the run's spacing apart.
                if (run.Count > 1 && tie.IsRebarShapeDriven())
                    tie.GetShapeDrivenAccessor().SetLayoutAsNumberWithSpacing(run.Count, Ft(run.Spacing), true, true, true);
                made.Add((tie, run.Set, words));
            }
            catch (ApplicationException e) { notes.Add($"เหล็กปลอก {run.Zone}: {e.Message}"); }
        }
        // -- comments + managed element record --
        var columnId = read.Column.UniqueId;
        foreach (var (bar, set, words) in made)
        {
            bar.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.Set($"{Tag} · {words}");
            ManagedElementStorage.Write(bar, new ManagedElementRecord(KhElementIds.New(), bar.UniqueId, "column-rebar",
                set.ToString(), columnId, null));
        }
        return new Made(made.Sum(m => m.Bar.NumberOfBarPositions), notes.Distinct().ToList(),
            made.Select(m => (m.Bar.Id, m.Set)).ToList(), mains);
    }

    /// <summary>Segments between the points; those of 1 mm or less are dropped.</summary>
    private static List<Curve> Curves(IReadOnlyList<XYZ> pts, bool closed)
    {
        var curves = new List<Curve>();
        var n = closed ? pts.Count : pts.Count - 1;
        for (int i = 0; i < n; i++)
            if (pts[i].DistanceTo(pts[(i + 1) % pts.Count]) > Ft(1))
                curves.Add(Line.CreateBound(pts[i], pts[(i + 1) % pts.Count]));
        return curves;
    }

    /// <summary>The normal of a bar's plane: from its first two segments that are not in line,
    /// else the given one (a straight bar lies in any plane through it).</summary>
    private static XYZ Normal(IReadOnlyList<XYZ> pts, XYZ fallback)
    {
        for (int i = 0; i + 2 < pts.Count; i++)
        {
            var n = (pts[i + 1] - pts[i]).CrossProduct(pts[i + 2] - pts[i + 1]);
            if (n.GetLength() > 1e-9) return n.Normalize();
        }
        return fallback.GetLength() > 1e-9 ? fallback.Normalize() : XYZ.BasisX;
    }

    /// <summary>Couples the top end of each main bar to the bottom end of the main bar of the column
    /// above standing at the same plan point (within 50 mm).</summary>
    public static void Couple(Document doc, IReadOnlyList<Rebar> lower, IReadOnlyList<Rebar> upper, string? coupler,
        FtBar bar, List<string> notes)
    {
        var types = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Coupler).WhereElementIsElementType()
            .ToElements();
        // The named coupler type, else one whose name carries the bar size.
        var type = types.FirstOrDefault(t => t.Name == coupler)
                   ?? types.FirstOrDefault(t => t.Name.Contains($"{bar.D:0}", StringComparison.Ordinal));
        if (type is null) { notes.Add($"ไม่มี Coupler สำหรับ {bar} ในไฟล์ — ข้าม"); return; }
        static XYZ End(Rebar r, int end)
        {
            var cs = r.GetCenterlineCurves(false, false, false, MultiplanarOption.IncludeAllMultiplanarCurves, 0);
            return end == 0 ? cs[0].GetEndPoint(0) : cs[^1].GetEndPoint(1);
        }
        foreach (var below in lower)
        {
            var top = End(below, 1);
            var above = upper.Select(u => (u, at: End(u, 0)))
                .Where(x => Math.Abs(x.at.X - top.X) < Ft(50) && Math.Abs(x.at.Y - top.Y) < Ft(50))
                .OrderBy(x => x.at.DistanceTo(top)).Select(x => x.u).FirstOrDefault();
            if (above is null) continue;
            try
            {
                var made = RebarCoupler.Create(doc, type.Id, ReinforcementData.Create(below.Id, 1),
                    ReinforcementData.Create(above.Id, 0), out var error);
                if (made is null) notes.Add($"Coupler: {error}");
            }
            catch (ApplicationException e) { notes.Add($"Coupler: {e.Message}"); }
        }
    }

    /// <summary>ระบายสีเหล็กตามชุดในวิว.</summary>
    public static void Paint(View view, IEnumerable<(ElementId Id, CrSet Set)> bars, Func<CrSet, (byte r, byte g, byte b)> colour)
    {
        // Views whose graphics overrides are not allowed are left untouched.
        if (!view.AreGraphicsOverridesAllowed()) return;
        var doc = view.Document;
        var solid = new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>()
            .FirstOrDefault(f => f.GetFillPattern().IsSolidFill);
        foreach (var (id, set) in bars)
        {
            if (doc.GetElement(id) is null) continue;
            var (r, g, b) = colour(set);
            var c = new Color(r, g, b);
            // Cut lines are drawn at 70 % of the fill colour, as for beams.
            var darker = new Color((byte)(r * .7), (byte)(g * .7), (byte)(b * .7));
            var o = new OverrideGraphicSettings().SetSurfaceForegroundPatternColor(c)
                .SetCutForegroundPatternColor(c).SetCutLineColor(darker);
            if (solid is not null) o.SetSurfaceForegroundPatternId(solid.Id).SetCutForegroundPatternId(solid.Id);
            view.SetElementOverrides(id, o);
        }
    }
}
