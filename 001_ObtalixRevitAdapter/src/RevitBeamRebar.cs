/*
 * Groups selected Revit structural framing beams into straight continuous lines, finds the columns
 * or crossing beams that support each line, and writes beam rebar from a plan expressed in local
 * millimetres. Lines uses Of to measure each beam from its solid geometry, chains collinear beams,
 * and passes each chunk to the private Make, which builds a local frame and a BmLine of supports
 * and covers. The resulting Read is the input to SetCovers and to the public Make, whose World
 * mapping depends on the Read's frame. The public Make deletes rebar found by Owned, creates main
 * bars and ties, then sets hooks, flips them, and tags comments and managed records so a later run
 * can find the bars again. Made.All has the same shape as Paint's input, and Bends reports the
 * document's bend and hook lengths per bar diameter.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using ApplicationException = Autodesk.Revit.Exceptions.ApplicationException;
using ArgumentException = Autodesk.Revit.Exceptions.ArgumentException;
using Autodesk.Revit.UI.Selection;
using Obtalix.Core.Rebar;
using Obtalix.Core.Dimensions;
using System.IO;
using System.Linq;

namespace Obtalix.Revit.Adapter;

/// <summary>คาน R.C. และการเขียนเหล็กคาน.</summary>
public static class RevitBeamRebar
{
    public const string Tag = "BM";

    /// <summary>เหล็กของคานที่เราเขียนไว้ (จาก managed element หรือคำอธิบายแบบเดิม "BM · ").</summary>
    public static IReadOnlyList<Rebar> Owned(Element beam)
        => (RebarHostData.GetRebarHostData(beam)?.GetRebarsInHost() ?? new List<Rebar>())
            .Where(r => ManagedElementStorage.Read(r) is { Purpose: "beam-rebar" }
                        || (r.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString() ?? "")
                            .StartsWith("BM · ", StringComparison.Ordinal))
            .ToList();

    /// <summary>
    /// Null when the storage read yields no managed record for the bar.
    /// </summary>
    public static string? SetOf(Rebar bar)
        => ManagedElementStorage.Read(bar)?.Side;

    /// <summary>
    /// Revit's internal length unit is the foot, and one foot is 304.8 mm; for example, Ft(1500) is
    /// about 4.92 ft.
    /// </summary>
    private static double Mm(double feet) => feet * 304.8;
    private static double Ft(double mm) => mm / 304.8;

    /// <summary>คานสองอันอยู่แนวเดียวกัน ระดับบนเท่ากัน และขนาดหน้าตัดเท่ากัน.</summary>
    public static bool InLine(FamilyInstance a, FamilyInstance b)
    {
        // Of rejects curved, vertical or geometry-less beams, so these are never in line. The rest
        // of this test must stay identical to the run filter in Lines.
        if (Of(a) is not { } oa || Of(b) is not { } ob) return false;
        // Horizontal axis across beam a; the lateral offset of b's centre is measured along it.
        var y = XYZ.BasisZ.CrossProduct(oa.Dir);
        // The beams must be parallel in either direction, their centres within 20 mm sideways,
        // their tops within 20 mm, and their width and depth within 5 mm.
        return Math.Abs(Math.Abs(ob.Dir.DotProduct(oa.Dir)) - 1) < 1e-3
            && Math.Abs((ob.Centre - oa.Centre).DotProduct(y)) < Ft(20)
            && Math.Abs(ob.Bottom + ob.H - oa.Bottom - oa.H) < Ft(20)
            && Math.Abs(ob.B - oa.B) < Ft(5) && Math.Abs(ob.H - oa.H) < Ft(5);
    }

    /// <summary>จัดคานเป็นแนวต่อเนื่อง; ช่องว่างเกิน 1.5 ม. ตัดเป็นแนวใหม่.</summary>
    public static IReadOnlyList<Read> Lines(IEnumerable<FamilyInstance> beams,
        bool continuous = true, IReadOnlyList<FamilyInstance>? crossing = null)
    {
        // A non-continuous request runs each beam through the continuous path on its own, so every
        // beam becomes a separate Read.
        if (!continuous)
            return beams.SelectMany(b => Lines(new[] { b }, true, crossing)).ToList();
        // Beams that Of rejects drop out here without a note.
        var pool = beams.Select(Of).OfType<One>().ToList();
        var result = new List<Read>();
        // Each pass seeds on the first remaining beam and removes everything that matches it. The
        // seed always matches itself, so the pool shrinks and the loop ends.
        while (pool.Count > 0)
        {
            var first = pool[0];
            var dir = first.Dir;
            var y = XYZ.BasisZ.CrossProduct(dir);
            // Candidates are compared with the seed, not with each other, so the tolerances do not
            // accumulate along a long line.
            var run = pool.Where(o =>
                Math.Abs(Math.Abs(o.Dir.DotProduct(dir)) - 1) < 1e-3
                && Math.Abs((o.Centre - first.Centre).DotProduct(y)) < Ft(20)
                && Math.Abs(o.Bottom + o.H - first.Bottom - first.H) < Ft(20)
                && Math.Abs(o.B - first.B) < Ft(5) && Math.Abs(o.H - first.H) < Ft(5)).ToList();
            foreach (var o in run) pool.Remove(o);
            // Local origin lies at the seed's plan centre and soffit level; frame Z values in Make
            // are measured from this soffit.
            var origin = new XYZ(first.Centre.X, first.Centre.Y, first.Bottom);
            // Distance along the axis from the origin, in feet.
            double T(XYZ p) => (p - origin).DotProduct(dir);
            // A beam's extent is the minimum and maximum projection of its geometry points, and
            // beams are then ordered by start.
            var ordered = run.Select(o => (o, from: o.Points.Min(T), to: o.Points.Max(T)))
                .OrderBy(t => t.from).ToList();
            var chunk = new List<(One o, double from, double to)>();
            foreach (var t in ordered)
            {
                // A gap larger than 1500 mm after the previous beam's end closes the chunk. For
                // example, an end at 6000 mm with the next start at 7600 mm gives a 1600 mm gap
                // and a new Read, while a start at 7000 mm stays in the same chunk.
                if (chunk.Count > 0 && t.from - chunk[^1].to > Ft(1500))
                { result.Add(Make(chunk, dir, y, origin, crossing)); chunk = new List<(One, double, double)>(); }
                chunk.Add(t);
            }
            // Flushes the last open chunk of this direction group.
            if (chunk.Count > 0) result.Add(Make(chunk, dir, y, origin, crossing));
        }
        return result;
    }

    /// <summary>ระยะงอและความยาวขอของเหล็กแต่ละขนาดในไฟล์.</summary>
    public static BmBends Bends(Document doc, string? tieHook = null)
    {
        var hooks = new FilteredElementCollector(doc).OfClass(typeof(RebarHookType)).Cast<RebarHookType>().ToList();
        // Picks a standard-style hook within 0.5° of the angle; ordering by the bool descending
        // puts names starting "Standard" first.
        RebarHookType? Angled(double angle) => hooks.Where(h => h.Style == RebarStyle.Standard
                && Math.Abs(h.HookAngle * 180 / Math.PI - angle) < .5)
            .OrderByDescending(h => h.Name.StartsWith("Standard", StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
        // An explicitly named tie hook wins; otherwise the first stirrup/tie hook at 135° is used,
        // and null means no tie entries are produced.
        var stirrup = hooks.FirstOrDefault(h => h.Name == tieHook)
            ?? hooks.FirstOrDefault(h => h.Style == RebarStyle.StirrupTie
                && Math.Abs(h.HookAngle * 180 / Math.PI - 135) < .5);
        // Tail length in mm is 0 when the bar type forbids the hook, multiplier × diameter when
        // lengths are auto-calculated (12 mm bar, multiplier 6 → 72), and otherwise the tangent
        // length minus the bend-table offset.
        double Tail(RebarBarType t, RebarHookType h, double dia, double bendD)
        {
            var angle = h.HookAngle * 180 / Math.PI;
            if (!t.GetHookPermission(h.Id)) return 0.0;
            if (t.GetAutoCalcHookLengths(h.Id)) return h.StraightLineMultiplier * dia;
            return Mm(t.GetHookTangentLength(h.Id)) - RebarBendTable.BendOffset(bendD, dia, angle);
        }
        // Keys are bar diameters in mm rounded to 0.1; angled is keyed by (diameter, angle in
        // degrees).
        var main = new Dictionary<double, double>();
        var angled = new Dictionary<(double, double), double>();
        var tie = new Dictionary<double, double>();
        foreach (RebarBarType t in new FilteredElementCollector(doc).OfClass(typeof(RebarBarType)))
        {
            var d = Math.Round(Mm(t.BarModelDiameter), 1);
            var m = Mm(t.StandardHookBendDiameter);
            // Bar types without a bend diameter are skipped, and only the first bar type seen for
            // each diameter is used.
            if (m <= 0 || main.ContainsKey(d)) continue;
            main[d] = m;
            foreach (var a in new double[] { 45, 90, 135, 180 })
                if (Angled(a) is { } h)
                    try { angled[(d, a)] = Tail(t, h, d, m); }
                    catch (ApplicationException) { }
            // Ties use the stirrup/tie bend diameter instead of the standard hook bend diameter.
            if (stirrup is not null)
                try { tie[d] = Tail(t, stirrup, d, Mm(t.StirrupTieBendDiameter)); } catch (ApplicationException) { }
        }
        return new BmBends(main, angled, tie);
    }

    /// <summary>คานอื่นที่แตะกรอบของคานที่เลือกแต่ไม่อยู่แนวเดียวกัน.</summary>
    public static IReadOnlyList<FamilyInstance> Crossing(IReadOnlyList<FamilyInstance> beams)
    {
        // The document comes from the first beam, so an empty list returns early.
        if (beams.Count == 0) return Array.Empty<FamilyInstance>();
        var doc = beams[0].Document;
        var boxes = beams.Select(b => b.get_BoundingBox(null)).OfType<BoundingBoxXYZ>().ToList();
        // Bounding boxes overlap on all three axes after growing by 50 mm.
        bool Touches(BoundingBoxXYZ o) => boxes.Any(b =>
            o.Min.X <= b.Max.X + Ft(50) && o.Max.X >= b.Min.X - Ft(50)
            && o.Min.Y <= b.Max.Y + Ft(50) && o.Max.Y >= b.Min.Y - Ft(50)
            && o.Min.Z <= b.Max.Z + Ft(50) && o.Max.Z >= b.Min.Z - Ft(50));
        // Every framing instance in the document is scanned, and selected beams and beams in line
        // with any selected beam are excluded.
        return new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_StructuralFraming)
            .WhereElementIsNotElementType().OfType<FamilyInstance>()
            .Where(o => !beams.Any(b => b.Id == o.Id) && o.get_BoundingBox(null) is { } ob
                        && Touches(ob)
                        && !beams.Any(b => InLine(b, o)))
            .ToList();
    }

    /// <summary>
    /// Local X runs along dir from the start of the chunk's first beam, Y runs across, and Z rises
    /// from the seed's soffit. The support list gets a start, one entry per gap, and an end, so n
    /// beams give n + 1 supports.
    /// </summary>
    private static Read Make(List<(One o, double from, double to)> run, XYZ dir, XYZ y, XYZ origin,
        IReadOnlyList<FamilyInstance>? crossing = null)
    {
        var first = run[0].o;
        var firstShift = run[0].from;
        var frame = Transform.Identity;
        frame.Origin = origin + dir * firstShift;
        frame.BasisX = dir; frame.BasisY = y; frame.BasisZ = XYZ.BasisZ;
        // Top level and depth come from the chunk's first beam, which is not necessarily the seed
        // that set the origin.
        var top = first.Bottom + first.H;
        var columns = new FilteredElementCollector(first.Beam.Document).OfCategory(BuiltInCategory.OST_StructuralColumns)
            .WhereElementIsNotElementType().OfType<FamilyInstance>().ToList();
        double LocalX(XYZ p) => Mm((p - frame.Origin).DotProduct(dir));
        var support = new List<BmSupport>();
        // Always 0, because the frame origin was shifted to run[0].from.
        var startX = Mm(run[0].from - firstShift);
        // Probes 10 mm inside the line first, then 10 mm outside; the fallback is a zero-width
        // support that is not a crossing beam.
        support.Add(Support(startX + 10) ?? Support(startX - 10)    // sample inside the column (not the face)
                    ?? new BmSupport(startX, startX, false));
        for (int i = 1; i < run.Count; i++)
        {
            var a = Mm(run[i - 1].to - firstShift); var b = Mm(run[i].from - firstShift);
            // Probes the gap midpoint, then 10 mm before the previous end. The fallback spans from
            // a to max(a, b), so overlapping beams (b < a) give zero width.
            support.Add(Support((a + b) / 2) ?? Support(a - 10)
                        ?? new BmSupport(a, Math.Max(a, b), false));
        }
        var endX = Mm(run[^1].to - firstShift);
        support.Add(Support(endX - 10) ?? Support(endX + 10)
                     ?? new BmSupport(endX, endX, false));
        var host = run[0].o.Beam;
        // Width, depth and the three covers are read from the first beam only.
        var line = new BmLine(Mm(run[0].o.B), Mm(run[0].o.H), support, Cover(host, BuiltInParameter.CLEAR_COVER_OTHER),
            Cover(host, BuiltInParameter.CLEAR_COVER_TOP), Cover(host, BuiltInParameter.CLEAR_COVER_BOTTOM));
        // Beams keep their sorted order, so plan span indices refer to them.
        return new Read(run.Select(r => r.o.Beam).ToList(), line, frame);

        // Returns the extent, in local mm, of the first column or crossing beam found at the
        // probe; the result is null when none is found.
        BmSupport? Support(double xMm)
        {
            // The probe lies on the axis at soffit level.
            var pt = frame.OfPoint(new XYZ(Ft(xMm), 0, 0));
            foreach (var c in columns)                    // ---- host: เสา
            {
                if (c.get_BoundingBox(null) is not { } bb) continue;
                if (pt.X < bb.Min.X - Ft(5) || pt.X > bb.Max.X + Ft(5)) continue;
                if (pt.Y < bb.Min.Y - Ft(5) || pt.Y > bb.Max.Y + Ft(5)) continue;
                // The column must reach the band from 50 mm below the soffit (top − H) up to 50 mm
                // above the top.
                if (bb.Max.Z < top - Ft(50) - run[0].o.H || bb.Min.Z > top + Ft(50)) continue;
                var pts = Points(c);
                // Columns without solid geometry are passed over, and the support spans the
                // column's full projection on the axis.
                if (pts.Count > 0) return new BmSupport(pts.Min(LocalX), pts.Max(LocalX), false);
            }
            var crossInv = frame.Inverse;                       // ---- host: คานที่ตัดผ่าน
            foreach (var c in crossing ?? Array.Empty<FamilyInstance>())
            {
                var pts = Points(c).Select(crossInv.OfPoint).ToList();
                if (pts.Count == 0) continue;
                // The crossing beam must straddle the axis within 5 mm.
                if (pts.Min(q => q.Y) > Ft(5) || pts.Max(q => q.Y) < -Ft(5)) continue;
                // Its vertical extent must overlap the band from 50 mm below the frame origin to
                // 50 mm above the top, both measured from the frame origin.
                if (pts.Max(q => q.Z) < -Ft(50) || pts.Min(q => q.Z) > top - frame.Origin.Z + Ft(50)) continue;
                double x0 = Mm(pts.Min(q => q.X)), x1 = Mm(pts.Max(q => q.X));
                // Only a crossing beam whose X extent covers the probe within 5 mm counts, and it
                // is flagged as a beam support.
                if (xMm >= x0 - 5 && xMm <= x1 + 5) return new BmSupport(x0, x1, true);
            }
            return null;
        }
    }

    private static One? Of(FamilyInstance beam)
    {
        // Only straight location lines are handled.
        if (beam.Location is not LocationCurve { Curve: Line line }) return null;
        var d = line.Direction;
        // The direction is flattened to plan, so a vertical member has zero length and is
        // rejected.
        var dir = new XYZ(d.X, d.Y, 0);
        if (dir.GetLength() < 1e-6) return null;
        dir = dir.Normalize();
        var pts = Points(beam);
        if (pts.Count == 0) return null;
        var y = XYZ.BasisZ.CrossProduct(dir);
        // Width is the geometry's spread across the axis, depth its vertical spread, and Bottom
        // its lowest Z, all in feet.
        double yMin = pts.Min(p => p.DotProduct(y)), yMax = pts.Max(p => p.DotProduct(y));
        double zMin = pts.Min(p => p.Z), zMax = pts.Max(p => p.Z);
        var mid = (line.GetEndPoint(0) + line.GetEndPoint(1)) / 2;
        var flat = new XYZ(mid.X, mid.Y, 0);
        // Keeps the location midpoint's position along the axis but replaces its sideways offset
        // with the middle of the geometry. Geometry spanning 0–300 mm sideways gives a centre 150
        // mm from the line.
        var centre = flat - y * flat.DotProduct(y) + y * ((yMin + yMax) / 2);
        return new One(beam, dir, centre, yMax - yMin, zMax - zMin, zMin, pts);
    }

    private static List<XYZ> Points(Element e)
    {
        var list = new List<XYZ>();
        Collect(e.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine }), list);
        return list;
    }

    private static void Collect(GeometryElement? ge, List<XYZ> list)
    {
        foreach (var g in (IEnumerable<GeometryObject>?)ge ?? Enumerable.Empty<GeometryObject>())
        {
            // Only solids with volume contribute their tessellated edge points, and nested
            // instances are read through their instance geometry.
            if (g is Solid solid && solid.Volume > 1e-6)
                list.AddRange(solid.Edges.Cast<Edge>().SelectMany(x => x.Tessellate()));
            else if (g is GeometryInstance gi)
                Collect(gi.GetInstanceGeometry(), list);
        }
    }

    /// <summary>
    /// Falls back to 40 mm when the parameter or cover type is missing.
    /// </summary>
    private static double Cover(Element host, BuiltInParameter p)
        => host.get_Parameter(p)?.AsElementId() is { } cid && host.Document.GetElement(cid) is RebarCoverType ct
            ? Math.Round(Mm(ct.CoverDistance), 1) : 40;

    /// <summary>
    /// Plan points are local millimetres; the result is world feet.
    /// </summary>
    public static XYZ World(Read read, BmPt p) => read.Frame.OfPoint(new XYZ(Ft(p.X), Ft(p.Y), Ft(p.Z)));

    /// <summary>ตั้ง cover ด้านข้าง/บน/ล่างของคานตามชื่อ RebarCoverType.</summary>
    public static void SetCovers(Read read, CrCover covers)
    {
        // Cover types are matched by exact name. Null names, unknown names and read-only
        // parameters are skipped, so each face of every beam is set independently.
        var types = new FilteredElementCollector(read.Beams[0].Document).OfClass(typeof(RebarCoverType))
            .Cast<RebarCoverType>().ToList();
        var faces = new[] { (BuiltInParameter.CLEAR_COVER_OTHER, covers.Side), (BuiltInParameter.CLEAR_COVER_TOP, covers.Top),
                            (BuiltInParameter.CLEAR_COVER_BOTTOM, covers.Bottom) };
        foreach (var beam in read.Beams)
            foreach (var (bip, name) in faces)
            {
                if (name is null) continue;
                if (types.FirstOrDefault(t => t.Name == name) is not { } type) continue;
                if (beam.get_Parameter(bip) is { IsReadOnly: false } p) p.Set(type.Id);
            }
    }

    /// <summary>สร้างเหล็กคาน (เหล็กหลัก, เหล็กเสริม, เหล็กปลอก) ตามแผน; ลบเหล็กที่เราเขียนไว้ก่อน.</summary>
    public static Made Make(Read read, BmPlan plan, BeamRebarSettings s)
    {
        var doc = read.Beams[0].Document;
        var notes = new List<string>(plan.Notes);
        // Removing earlier rebar from every beam in the line makes a rerun replace bars instead of
        // duplicating them.
        var owned = read.Beams.SelectMany(Owned).Select(r => r.Id).ToList();
        if (owned.Count > 0) doc.Delete(owned);
        var group = new List<(Rebar rebar, BmSet spec, string comment, string cut)>();
        var hooks = new Dictionary<ElementId, (double? start, double? end)>();
        // Ties laid out by maximum spacing, kept so their bar counts can be checked after
        // regeneration.
        var circles = new List<(Rebar rebar, double spacing, double length, int count)>();
        var shape0 = RevitFootingTemplates.Shape(doc, "M_00");
        var shape17 = RevitFootingTemplates.Shape(doc, "M_17A");
        foreach (var row in BmBarSets.Of(plan.Bars))
        {
            var bar = row.First;
            // Uses the layer row whose diameter matches within 0.01 mm, otherwise the layer's
            // default bar.
            FtBar Layer(BmLayer layer)
                => layer.Rows.Select(r => r.Bar).FirstOrDefault(b => Math.Abs(b.D - bar.D) < .01) ?? layer.Bar;
            // Extra top bars use the inner bar when diameters match; any set other than the three
            // named ones gets the bottom extra bar.
            var spec = bar.Set switch
            {
                BmSet.Top => Layer(s.Main.Top),
                BmSet.Bottom => Layer(s.Main.Bottom),
                BmSet.TopExtra => Math.Abs(s.Extra.InnerBar.D - bar.D) < .01 ? s.Extra.InnerBar : s.Extra.TopBar,
                _ => s.Extra.BottomBar,
            };
            var type = RevitFootingTemplates.BarType(doc, spec);
            if (type is null) { notes.Add($"ไม่มีเหล็ก {spec} ในไฟล์ — ข้าม"); continue; }
            // Clamping maps an out-of-range span to the first or last beam.
            var host = read.Beams[Math.Clamp(bar.Span, 0, read.Beams.Count - 1)];
            var pts = bar.Points.Select(p => World(read, p)).ToList();
            var curves = new List<Curve>();
            // n points give n − 1 straight segments.
            for (int i = 0; i + 1 < pts.Count; i++) curves.Add(Line.CreateBound(pts[i], pts[i + 1]));
            try
            {
                Rebar? bent = null;
                // One segment uses shape M_00, two segments try M_17A, and otherwise or on failure
                // the bar falls back to free curves. Normal BasisY keeps bars in the vertical
                // plane of the beam.
                if (curves.Count == 1 && shape0 is not null)
                    bent = Rebar.CreateFromCurvesAndShape(doc, shape0, type, null, null, host, read.Frame.BasisY, curves,
                        RebarHookOrientation.Left, RebarHookOrientation.Left);
                else if (curves.Count == 2 && shape17 is not null)
                {
                    try
                    {
                        bent = Rebar.CreateFromCurvesAndShape(doc, shape17, type, null, null, host, read.Frame.BasisY, curves,
                            RebarHookOrientation.Left, RebarHookOrientation.Left);
                    }
                    catch (ApplicationException) { bent = null; }
                }
                if (bent is null)
                    bent = Rebar.CreateFromCurves(doc, RebarStyle.Standard, type, null, null, host, read.Frame.BasisY, curves,
                        RebarHookOrientation.Left, RebarHookOrientation.Left, true, true);
                // Fixed-number arrays span (count − 1) × spacing; 4 bars @ 50 mm give 150 mm.
                if (row.Count > 1 && bent.IsRebarShapeDriven())
                {
                    try
                    { bent.GetShapeDrivenAccessor().SetLayoutAsFixedNumber(row.Count, Ft(row.Spacing * (row.Count - 1)), true, true, true); }
                    catch (ApplicationException e) { notes.Add($"ชุดเหล็ก: {e.Message}"); }
                }
                group.Add((bent, bar.Set, bar.Set switch
                {
                    BmSet.Top => "เหล็กบน", BmSet.Bottom => "เหล็กล่าง",
                    BmSet.TopExtra => "เหล็กบนเสริม", _ => "เหล็กล่างเสริม",
                }, $"{bar.Set}|{bar.Span}"));
                // Requested hook angles are held by element id until after all bars and ties
                // exist.
                hooks[bent.Id] = (bar.StartHook, bar.EndHook);
            }
            catch (ApplicationException e) { notes.Add($"เหล็ก: {e.Message}"); }
        }
        foreach (var run in plan.Ties)
        {
            var special = run.Set == BmSet.SpecialTies;
            var stirrup = s.Ties.Of(run.Key).Bar;
            var type = RevitFootingTemplates.BarType(doc, stirrup);
            if (type is null) { notes.Add($"ไม่มีเหล็ก {stirrup} ในไฟล์ — ข้ามเหล็กปลอก"); continue; }
            var host = read.Beams[Math.Clamp(run.Span, 0, read.Beams.Count - 1)];
            // Every loop point is moved to the run's start X.
            var pts = run.Loop.Select(p => World(read, p with { X = run.X0 })).ToList();
            var curves = new List<Curve>();
            // A closed tie gets n segments including the closing one, while an open tie uses only
            // the first two points. Normal BasisX puts ties across the beam.
            if (run.Closed)
                for (int i = 0; i < pts.Count; i++) curves.Add(Line.CreateBound(pts[i], pts[(i + 1) % pts.Count]));
            else curves.Add(Line.CreateBound(pts[0], pts[1]));
            try
            {
                Rebar bar;
                if (!run.Closed) bar = Rebar.CreateFromCurves(doc, RebarStyle.StirrupTie, type, null, null, host,
                    read.Frame.BasisX, curves, RebarHookOrientation.Left, RebarHookOrientation.Right, true, true);
                else if (RevitFootingTemplates.Shape(doc, s.Ties.Shape) is { } tshape)
                    bar = Rebar.CreateFromCurvesAndShape(doc, tshape, type, null, null, host, read.Frame.BasisX, curves,
                        RebarHookOrientation.Left, RebarHookOrientation.Left);
                else bar = Rebar.CreateFromCurves(doc, RebarStyle.StirrupTie, type, null, null, host, read.Frame.BasisX,
                    curves, RebarHookOrientation.Left, RebarHookOrientation.Left, true, true);
                // When the named hook exists it goes on both ends of every tie, including open
                // ones.
                var hook = RevitFootingTemplates.Hook(doc, s.Ties.Hook);
                if (hook is not null) { bar.SetHookTypeId(0, hook.Id); bar.SetHookTypeId(1, hook.Id); }
                if (run.Count > 1)
                {
                    if (s.Ties.Of(run.Key).ByCount)
                        bar.GetShapeDrivenAccessor().SetLayoutAsFixedNumber(run.Count, Ft(run.Spacing * (run.Count - 1)), true, true, true);
                    else
                    {
                        var spacingMm = s.Ties.Of(run.Key).Spacing;
                        // The larger of the run spacing and the setting is used as the maximum
                        // spacing; with 150 mm and 200 mm, bars are at most 200 mm apart over 150
                        // × (n − 1).
                        bar.GetShapeDrivenAccessor().SetLayoutAsMaximumSpacing(Ft(Math.Max(run.Spacing, spacingMm)),
                            Ft(run.Spacing * (run.Count - 1)), true, true, true);
                        circles.Add((bar, Math.Max(run.Spacing, spacingMm), run.Spacing * (run.Count - 1), run.Count));
                    }
                }
                // The cut key includes the tie key so different tie zones in one span stay
                // distinct.
                group.Add((bar, run.Set, (special ? "ปลอกพิเศษ" : "ปลอก") + $" @{run.Spacing:0}", $"{run.Set}|{run.Span}|{run.Key}"));
            }
            catch (ApplicationException e) { notes.Add($"เหล็กปลอก ช่วง {run.Span + 1}: {e.Message}"); }
        }
        if (circles.Count > 0)                           // จำนวนปลอกหลัง regenerate ไม่ตรง → ตั้งระยะใหม่
        {
            // Regeneration updates NumberOfBarPositions; a count that differs from the plan
            // triggers the layout call again, and failures are ignored.
            doc.Regenerate();
            foreach (var (bar, sS, sL, nW) in circles)
                if (bar.NumberOfBarPositions != nW)
                    try { bar.GetShapeDrivenAccessor().SetLayoutAsMaximumSpacing(Ft(sS), Ft(sL), true, true, true); }
                    catch (ApplicationException) { }
        }
        // -- Hook type(s): per-bar overrides --
        var hooked = new List<(Rebar rebar, BmSet spec)>();
        foreach (var (bar, spec, _, _) in group)
        {
            // Bars with neither hook angle are skipped; HookType may create a new hook type.
            if (!hooks.TryGetValue(bar.Id, out var h) || (h.start is null && h.end is null)) continue;
            try
            {
                if (h.start is { } a0) bar.SetHookTypeId(0, HookType(doc, a0).Id);
                if (h.end is { } a1) bar.SetHookTypeId(1, HookType(doc, a1).Id);
                hooked.Add((bar, spec));
            }
            catch (ApplicationException e) { notes.Add($"Hook: {e.Message}"); }
        }
        if (hooked.Count > 0)                       // flip hooks that point away from the beam's mid-height
        {
            // Regeneration makes the centreline curves reflect the hooks just set.
            doc.Regenerate();
            double zMid = World(read, new BmPt(0.0, 0.0, read.Line.H / 2.0)).Z;
            foreach (var (bar, _) in hooked)
                for (int end = 0; end < 2; end++)
                {
                    try
                    {
                        if (bar.GetHookTypeId(end) == ElementId.InvalidElementId) continue;
                        // cs includes hooks while cy suppresses them, so p is the hook tip and py
                        // the plain bar end.
                        var cs = bar.GetCenterlineCurves(false, false, false, MultiplanarOption.IncludeAllMultiplanarCurves, 0);
                        var cy = bar.GetCenterlineCurves(false, true, false, MultiplanarOption.IncludeAllMultiplanarCurves, 0);
                        var p = end == 0 ? cs[0].GetEndPoint(0) : cs[^1].GetEndPoint(1);
                        var py = end == 0 ? cy[0].GetEndPoint(0) : cy[^1].GetEndPoint(1);
                        // A tip farther from mid-height than the bar end means the hook points out
                        // of the beam, so it is flipped. For example, an end at mid + 250 mm with
                        // a tip at mid + 350 mm is flipped.
                        if (Math.Abs(p.Z - zMid) > Math.Abs(py.Z - zMid) + 1e-6)
                            bar.SetHookOrientation(end, bar.GetHookOrientation(end) == RebarHookOrientation.Right
                                ? RebarHookOrientation.Left : RebarHookOrientation.Right);
                    }
                    catch (ApplicationException) { }
                }
        }
        // -- comments + managed element record --
        var beamId = read.Beams[0].UniqueId;
        foreach (var (bar, spec, cat, cut) in group)
        {
            // Ties get an empty comment, and the other bars get their set label.
            if (bar.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS) is { } p)
                p.Set(spec is BmSet.Ties or BmSet.SpecialTies ? "" : cat);
            // Purpose "beam-rebar" is what Owned looks for, so the next Make deletes these bars.
            ManagedElementStorage.Write(bar, new ManagedElementRecord(KhElementIds.New(), bar.UniqueId, "beam-rebar", cut,
                beamId, null));
        }
        // Bars counts positions across all arrays, and notes are deduplicated.
        return new Made(group.Sum(m => m.rebar.NumberOfBarPositions), notes.Distinct().ToList(),
            group.Select(m => (m.rebar.Id, m.spec)).ToList());
    }

    /// <summary>hook type ตามองศา: ใช้ "Standard …" ที่มีอยู่ ไม่อย่างนั้นสร้างใหม่.</summary>
    public static RebarHookType HookType(Document doc, double degrees)
    {
        var rad = degrees * Math.PI / 180.0;
        var ofAngle = new FilteredElementCollector(doc).OfClass(typeof(RebarHookType)).Cast<RebarHookType>()
            .Where(h => h.Style == RebarStyle.Standard && Math.Abs(h.HookAngle - rad) < 1e-3).ToList();
        // A type whose name starts with "Standard" is preferred over any other hook at the angle
        // within 1e-3 rad.
        var existing = ofAngle.FirstOrDefault(h => h.Name.StartsWith("Standard", StringComparison.OrdinalIgnoreCase))
            ?? ofAngle.FirstOrDefault();
        if (existing is not null) return existing;
        var tail = BmHooks.ExtensionD(degrees);
        var hook = RebarHookType.Create(doc, rad, tail);
        hook.Style = RebarStyle.Standard;
        // A rejected name keeps the new type under Revit's default name.
        try { hook.Name = $"Hook {degrees:0}°"; } catch (ArgumentException) { }
        return hook;
    }

    /// <summary>ระบายสีเหล็กตามชนิดในวิว.</summary>
    public static void Paint(View view, IEnumerable<(ElementId rebar, BmSet spec)> bars,
        Func<BmSet, (byte r, byte g, byte b)> colour)
    {
        // Overrides are refused, for example in a view locked by its template.
        if (!view.AreGraphicsOverridesAllowed()) return;           // template-locked view
        var doc = view.Document;
        var solid = new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>()
            .FirstOrDefault(f => f.GetFillPattern().IsSolidFill);
        foreach (var (rebar, spec) in bars)
        {
            // Ids of deleted rebar are skipped.
            if (doc.GetElement(rebar) is null) continue;
            var (r, g, b) = colour(spec);
            var c = new Autodesk.Revit.DB.Color(r, g, b);
            // The cut line is 70 % of the colour; (200,100,0) becomes (140,70,0).
            var darker = new Autodesk.Revit.DB.Color((byte)(r * .7), (byte)(g * .7), (byte)(b * .7));
            var o = new OverrideGraphicSettings().SetSurfaceForegroundPatternColor(c)
                .SetCutForegroundPatternColor(c).SetCutLineColor(darker);
            // Without a solid fill pattern only colours are set.
            if (solid is not null) o.SetSurfaceForegroundPatternId(solid.Id).SetCutForegroundPatternId(solid.Id);
            view.SetElementOverrides(rebar, o);
        }
    }

    public sealed class BeamsOnly : ISelectionFilter
    {
        /// <summary>
        /// Only structural framing family instances can be picked, and references are refused.
        /// </summary>
        public bool AllowElement(Element e)
            => e is FamilyInstance && e.Category?.BuiltInCategory == BuiltInCategory.OST_StructuralFraming;
        public bool AllowReference(Reference r, XYZ p) => false;
    }

    public sealed record Read(IReadOnlyList<FamilyInstance> Beams, BmLine Line, Transform Frame)
    {
        /// <summary>
        /// Lists width × depth, the number of beams, and each span's From–To length in metres with
        /// two decimals and an invariant decimal point.
        /// </summary>
        public string Title => $"คาน {Line.B:0}×{Line.H:0} · {Beams.Count} ช่วง "
                                + $"({string.Join(" · ", Line.Spans.Select(s => ((s.To - s.From) / 1000).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)))} ม.)";
    }

    /// <summary>
    /// Directions and sizes are in world feet; Bottom is the soffit elevation and Points are the
    /// raw geometry points.
    /// </summary>
    private sealed record One(FamilyInstance Beam, XYZ Dir, XYZ Centre, double B, double H, double Bottom,
        List<XYZ> Points);

    public sealed record Made(int Bars, IReadOnlyList<string> Notes, IReadOnlyList<(ElementId rebar, BmSet spec)> All);
}
