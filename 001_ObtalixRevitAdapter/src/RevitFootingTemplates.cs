/*
 * Reads a pile cap footing's geometry into a Cap record, places template rebar sets in it, reads
 * its existing rebar back into set descriptions, renders a temporary 3D picture, and builds
 * preview polylines. Read takes the largest solid's lowest downward face as a counter-clockwise
 * plan outline and records pile sub-components and cover distances. Make deletes bars tagged by
 * the given template ids, creates main bars from Runs layer by layer and then rings, regenerates,
 * tags each bar's Comments as "id · role", and constrains it through Tie. ReadBars groups hosted
 * bars by that role and infers kind, direction and layout through KindOf and Spacing. Revit
 * lengths are feet and template values are millimetres, so Mm and Ft convert at every boundary.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Obtalix.Core.Rebar;

namespace Obtalix.Revit.Adapter;

/// <summary>วางเหล็กเสริมฐานรากตามแม่แบบ อ่านเหล็กเดิมกลับ และทำภาพ/เส้นตัวอย่าง</summary>
public static class RevitFootingTemplates
{
    /// <summary>
    /// Revit stores lengths in feet; 1 ft is exactly 304.8 mm, so 0.5 ft becomes 152.4 mm, and Ft
    /// is the inverse.
    /// </summary>
    private static double Mm(double feet) => feet * 304.8;
    private static double Ft(double mm) => mm / 304.8;

    /// <summary>
    /// Returns null when the footing has no solid with volume or no downward-facing planar face.
    /// The outline is flattened to Z = 0, Bottom is the bottom face's Z, and Top comes from the
    /// solid's bounding box.
    /// </summary>
    public static Cap? Read(FamilyInstance footing)
    {
        Solid? solid = null;
        // Geometry can be null, so an empty sequence stands in, which leads to the null return
        // below.
        IEnumerable<GeometryObject>? geometry = footing.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine });
        foreach (GeometryObject obj in geometry ?? Enumerable.Empty<GeometryObject>())
        {
            // Keeps the largest solid; the 1e-6 volume threshold skips empty solids.
            if (obj is Solid s && s.Volume > 1e-6 && (solid == null || s.Volume > solid.Volume))
                solid = s;
            // Nested instance geometry is read through GetInstanceGeometry, which gives model
            // coordinates, so nested solids compete in the same size test as direct ones.
            if (obj is GeometryInstance instance)
                foreach (GeometryObject inner in instance.GetInstanceGeometry())
                    if (inner is Solid si && si.Volume > 1e-6 && (solid == null || si.Volume > solid.Volume))
                        solid = si;
        }
        if (solid == null) return null;
        // A normal Z below -0.99 means the face points straight down within about 8 degrees; if
        // several do, the lowest origin wins.
        PlanarFace? bottom = solid.Faces.OfType<PlanarFace>().Where(f => f.FaceNormal.Z < -0.99)
            .OrderBy(f => f.Origin.Z).FirstOrDefault();
        if (bottom == null) return null;
        // The longest loop is taken as the outer boundary, since inner loops of the same face are
        // shorter. Each curve's start point becomes one plan vertex.
        List<XYZ> outline = bottom.GetEdgesAsCurveLoops().OrderByDescending(l => l.GetExactLength()).First()
            .Select(c => c.GetEndPoint(0)).Select(p => new XYZ(p.X, p.Y, 0)).ToList();
        // Area is the signed shoelace area, negative for clockwise order. Reversing makes the
        // outline counter-clockwise, which Inward, Inset and Clip rely on to treat the left normal
        // of an edge as pointing inside.
        if (Area(outline) < 0) outline.Reverse();
        BoundingBoxXYZ box = solid.GetBoundingBox();
        double top = box.Transform.OfPoint(box.Max).Z;
        Document doc = footing.Document;
        // Each sub-component (the piles) is reduced to its bounding-box centre and top Z. The top
        // Z feeds EmbedMm and the centres feed PileLine. Elements without a bounding box are
        // dropped.
        List<(XYZ, double)> piles = footing.GetSubComponentIds().Select(id => doc.GetElement(id))
            .Select(e => e?.get_BoundingBox(null)).Where(b => b != null)
            .Select(b => ((b!.Min + b.Max) / 2, b.Max.Z)).ToList();
        return new Cap(footing, outline, bottom.Origin.Z, top, piles,
            Cover(footing, BuiltInParameter.CLEAR_COVER_TOP),
            Cover(footing, BuiltInParameter.CLEAR_COVER_BOTTOM),
            Cover(footing, BuiltInParameter.CLEAR_COVER_OTHER));
    }

    /// <summary>
    /// Follows the cover parameter to its RebarCoverType and returns that distance in mm. It falls
    /// back to 50 mm when the parameter is missing or does not point at a cover type.
    /// </summary>
    private static double Cover(Element host, BuiltInParameter p)
    {
        ElementId? id = host.get_Parameter(p)?.AsElementId();
        if (id != null && host.Document.GetElement(id) is RebarCoverType cover)
            return Mm(cover.CoverDistance);
        return 50;
    }

    /// <summary>
    /// Deletes and creates elements, so it needs an open transaction. Returns how many distinct
    /// sets produced at least one bar, the total bar positions, and notes about skipped or failed
    /// sets.
    /// </summary>
    public static Made Make(Cap cap, FtTemplate template, IReadOnlyList<FtSet> sets, IReadOnlyCollection<string> templateIds)
    {
        Document doc = cap.Footing.Document;
        List<string> notes = [];
        // When hooks are part of shape definitions, adding hooks changes a bar's shape, so the
        // user is warned through a note.
        if (ReinforcementSettings.GetReinforcementSettings(doc).RebarShapeDefinesHooks)
            notes.Add("ไฟล์นี้เปิด \"Include hooks in Rebar Shape definition\" — Revit จะเปลี่ยน Shape เมื่อใส่ขอ (ปิดได้เมื่อไฟล์ยังไม่มีเหล็ก)");
        // Only bars hosted by this footing whose Comments begin with "<templateId> · " are
        // removed. Rerunning a template therefore replaces its own earlier bars and leaves others
        // alone. For id "F2", "F2 · Bottom" matches, but "F20 · Bottom" does not, because the
        // separator must follow the id directly.
        List<ElementId> old = new FilteredElementCollector(doc).OfClass(typeof(Rebar)).Cast<Rebar>()
            .Where(r => r.GetHostId() == cap.Footing.Id
                && templateIds.Any(id => (Comments(r) ?? "").StartsWith(id + " · ", StringComparison.Ordinal)))
            .Select(r => r.Id).ToList();
        if (old.Count > 0) doc.Delete(old);
        List<(Rebar Rebar, FtSet Set)> made = [];
        // Main sets are built in ascending Layer order, and rings after all main sets.
        foreach (FtSet set in sets.Where(s => s.Kind != FtKind.Ring).OrderBy(s => s.Layer))
            foreach (Rebar rebar in MakeMain(cap, template, set, sets, notes))
                made.Add((rebar, set));
        foreach (FtSet set in sets.Where(s => s.Kind == FtKind.Ring))
            if (MakeRing(cap, template, set, notes) is { } ring)
                made.Add((ring, set));
        // Regenerating gives the new bars their final geometry and constraint handles before they
        // are tagged and tied to covers.
        doc.Regenerate();
        foreach ((Rebar rebar, FtSet set) in made)
        {
            // This "id · role" text is what the deletion filter above and Role in ReadBars parse
            // back.
            Comment(rebar, template.Id + " · " + set.Role);
            Tie(cap, rebar, set, sets);
        }
        return new Made(made.Select(m => m.Set).Distinct().Count(), made.Sum(m => m.Rebar.NumberOfBarPositions), notes);
    }

    /// <summary>
    /// Returns false when the document has no 3D view type, when the export writes no PNG, or on a
    /// Revit or file error. Every model change sits inside a transaction group that is rolled back
    /// at the end, including after a successful export.
    /// </summary>
    public static bool Picture(Cap cap, string path, int pixels = 600)
    {
        Document doc = cap.Footing.Document;
        if (new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
            .FirstOrDefault(t => t.ViewFamily == ViewFamily.ThreeDimensional) is not { } type)
            return false;
        string dir = Path.Combine(Path.GetTempPath(), "OBTALIX", "rebar-pictures");
        Directory.CreateDirectory(dir);
        // A fresh token names the export, so the wildcard search below can only find this call's
        // image even if the exported name carries a suffix.
        string token = $"kh-rebar-{Guid.NewGuid():N}";
        using TransactionGroup group = new(doc, "ภาพเหล็กเสริม (ชั่วคราว)");
        group.Start();
        try
        {
            View3D? view;
            using (Transaction t = new(doc, "ภาพเหล็กเสริม"))
            {
                t.Start();
                view = View3D.CreateIsometric(doc, type.Id);
                view.ViewTemplateId = ElementId.InvalidElementId; // กันไม่ให้ template ปิด detail/section box
                // Elements that are not rebar hosts give null host data, which becomes an empty
                // list, so only the footing and its sub-components are shown.
                IList<Rebar> rebars = RebarHostData.GetRebarHostData(cap.Footing)?.GetRebarsInHost() ?? new List<Rebar>();
                var ids = new List<ElementId> { cap.Footing.Id };
                ids.AddRange(cap.Footing.GetSubComponentIds());
                ids.AddRange(rebars.Select(r => r.Id));
                // Isolating and then making the isolation permanent means the export shows only
                // the footing, its sub-components and its bars.
                view.IsolateElementsTemporary(ids);
                view.ConvertTemporaryHideIsolateToPermanent();
                view.DetailLevel = ViewDetailLevel.Fine;
                view.DisplayStyle = DisplayStyle.ShadingWithEdges;
                var colour = new OverrideGraphicSettings();
                colour.SetSurfaceTransparency(80); //ระบายหน้าโปร่ง (ไม่ใช่ material กลบเหล็ก)
                view.SetElementOverrides(cap.Footing.Id, colour);
                // Margins are in feet through Ft: 150 mm on each side and above the top, and 600
                // mm below the bottom.
                if (cap.Footing.get_BoundingBox(null) is { } box)
                    view.SetSectionBox(new BoundingBoxXYZ
                    {
                        // กล่องที่ตัด: คลุมฐาน+เหล็กทุกเส้น แต่ไม่ให้เสา/เข็มเกิน
                        Min = new XYZ(box.Min.X - Ft(150), box.Min.Y - Ft(150), cap.Bottom - Ft(600)),
                        Max = new XYZ(box.Max.X + Ft(150), box.Max.Y + Ft(150), cap.Top + Ft(150)),
                    });
                t.Commit();
            }
            // FitToPage with PixelSize sets the image size in pixels, 600 by default.
            ImageExportOptions options = new()
            {
                ExportRange = ExportRange.SetOfViews,
                FilePath = Path.Combine(dir, token),
                ZoomType = ZoomFitType.FitToPage,
                PixelSize = pixels,
                HLRandWFViewsFileType = ImageFileType.PNG,
                ShadowViewsFileType = ImageFileType.PNG,
                ImageResolution = ImageResolution.DPI_150,
            };
            options.SetViewsAndSheets(new List<ElementId> { view!.Id });
            doc.ExportImage(options);
            string? written = Directory.GetFiles(dir, token + "*.png").FirstOrDefault();
            if (written == null) return false;
            // The destination folder is created first, an existing file is overwritten, and the
            // temporary export is removed.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.Copy(written, path, overwrite: true);
            File.Delete(written);
            return true;
        }
        catch (Exception e) when (e is Autodesk.Revit.Exceptions.ApplicationException or IOException or UnauthorizedAccessException)
        { return false; }
        finally
        {
            group.RollBack(); // มุมมองชั่วคราวไม่ควรค้างในไฟล์งาน
        }
    }

    /// <summary>
    /// Builds preview polylines in model coordinates without changing the document. Main bars
    /// become U shapes at their layer height, with optional hook ticks; rings become closed loops
    /// repeated over the height. Unlike MakeMain, legs of sets not marked TopCover stop 12 bar
    /// diameters above the bar's level.
    /// </summary>
    public static IReadOnlyList<Sketch> Preview(Cap cap, FtTemplate template, IReadOnlyList<FtSet> sets)
    {
        List<Sketch> lines = [];
        // Springing is the largest ring diameter in mm, or 0 with no rings. Main bars are inset
        // from the sides by this amount so they sit inside the rings.
        double springing = sets.Where(s => s.Kind == FtKind.Ring).Select(s => s.Bar.D).DefaultIfEmpty(0).Max();
        foreach (FtSet s in sets.Where(s => s.Kind != FtKind.Ring))
        {
            double r = s.Bar.D;
            // Height above the bottom is cover + pile embedment + the diameters of lower layers +
            // half this bar. For example, cover 75, embed 100, one lower DB20 layer and a DB16 bar
            // give 75+100+20+8 = 203 mm.
            double z = cap.Bottom + Ft(cap.CoverBottomMm + cap.EmbedMm + Stack(sets, s.Layer) + r / 2);
            double legTop = s.Legs == FtLegs.TopCover ? cap.Top - Ft(cap.CoverTopMm + r / 2) : z + Ft(12 * r);
            // Hook length defaults to 12 diameters; for a 16 mm bar that is 192 mm.
            double hook = Ft((template.HookLengthD ?? 12) * r);
            foreach ((XYZ a, XYZ b, XYZ across, double gap) in Runs(cap, s, Ft(cap.CoverSideMm + springing + r / 2)))
            {
                // A gap of 0 comes from Parallel and Fan runs, where each run is one bar. Mesh
                // runs are spread over their gap.
                int count = gap <= 0 ? 1 : Count(s.Layout, gap);
                XYZ along = new XYZ(b.X - a.X, b.Y - a.Y, 0).Normalize();
                for (int i = 0; i < count; i++)
                {
                    // Positions run evenly from 0 to gap across the set. With count 5 and gap 1.2
                    // ft, the shifts are 0, 0.3, 0.6, 0.9 and 1.2 ft.
                    XYZ shift = count == 1 ? XYZ.Zero : across * (gap * i / (count - 1));
                    XYZ start = new XYZ(a.X, a.Y, 0) + shift;
                    XYZ end = new XYZ(b.X, b.Y, 0) + shift;
                    List<XYZ> polyline = [];
                    // A hook is drawn as a horizontal tick at the leg top, pointing back along the
                    // bar: +along at the start and -along at the end.
                    if (s.HookStart != null) polyline.Add(new XYZ(start.X, start.Y, legTop) + along * hook);
                    polyline.Add(new XYZ(start.X, start.Y, legTop));
                    polyline.Add(new XYZ(start.X, start.Y, z));
                    polyline.Add(new XYZ(end.X, end.Y, z));
                    polyline.Add(new XYZ(end.X, end.Y, legTop));
                    if (s.HookEnd != null) polyline.Add(new XYZ(end.X, end.Y, legTop) - along * hook);
                    lines.Add(new Sketch(s, r, polyline, false));
                }
            }
        }
        foreach (FtSet s in sets.Where(s => s.Kind == FtKind.Ring))
        {
            double r = s.Bar.D;
            // A ring sits at bottom cover + half its diameter. For AboveBottomBars it is raised
            // further by the embedment, every main layer (Stack with 99 counts all layers below
            // 99) and one more diameter.
            double z = cap.Bottom + Ft(cap.CoverBottomMm + r / 2 + (s.Span == FtSpan.AboveBottomBars ? cap.EmbedMm + Stack(sets, 99) + r : 0));
            double top = cap.Top - Ft(cap.CoverTopMm + r / 2);
            List<XYZ> path = Inset(cap.Outline, Ft(cap.CoverSideMm + r / 2));
            int levels = Count(s.Layout, top - z);
            for (int k = 0; k < levels; k++)
            {
                // A single level sits at the bottom height; otherwise levels are evenly spaced
                // from the bottom height up to the top cover line.
                double level = levels == 1 ? z : z + (top - z) * k / (levels - 1);
                lines.Add(new Sketch(s, r, path.Select(p => new XYZ(p.X, p.Y, level)).ToList(), true));
            }
        }
        return lines;
    }

    /// <summary>
    /// This is an iterator, so nothing is created until it is enumerated, as Make does. A missing
    /// bar type or a Revit rejection adds a note instead of throwing.
    /// </summary>
    private static IEnumerable<Rebar> MakeMain(Cap cap, FtTemplate template, FtSet set, IReadOnlyList<FtSet> sets, List<string> notes)
    {
        Document doc = cap.Footing.Document;
        RebarBarType? bar = BarType(doc, set.Bar);
        if (bar == null)
        {
            notes.Add($"ไม่มีเหล็ก {set.Bar} ในไฟล์ — ข้าม {set.Role}");
            yield break;
        }
        // The hook length is written onto the bar type itself for the start hook type, as d times
        // the nominal diameter with auto-calculation off. It therefore applies to every bar of
        // that type using that hook.
        if (template.HookLengthD is { } d)
        {
            RebarHookType? h = Hook(doc, set.HookStart);
            if (h != null)
            {
                bar.SetAutoCalcHookLengths(h.Id, false);
                bar.SetHookLength(h.Id, d * bar.BarNominalDiameter);
            }
        }
        // The diameter comes from the bar type actually found, not the template value, so heights
        // match the real bar.
        double r = Mm(bar.BarNominalDiameter);
        double springing = sets.Where(s => s.Kind == FtKind.Ring).Select(s => s.Bar.D).DefaultIfEmpty(0).Max();

        double z = cap.Bottom + Ft(cap.CoverBottomMm + cap.EmbedMm + Stack(sets, set.Layer) + r / 2);
        // Here both legs always rise to the top cover line, whatever the set's Legs value. Tie
        // then decides whether the ends stay tied there.
        double legTop = cap.Top - Ft(cap.CoverTopMm + r / 2);
        // The side inset is side cover + ring springing + half the diameter, so bars clear the
        // rings.
        double depth = Ft(cap.CoverSideMm + springing + r / 2);
        foreach ((XYZ a, XYZ b, XYZ across, double gap) in Runs(cap, set, depth))
        {
            // The U runs down a leg at a, along the bottom to b, and up a leg at b. `across` is
            // passed as the bar's normal, which is the direction the layout spreads copies.
            List<Curve> curves =
            [
                Line.CreateBound(new XYZ(a.X, a.Y, legTop), new XYZ(a.X, a.Y, z)),
                Line.CreateBound(new XYZ(a.X, a.Y, z), new XYZ(b.X, b.Y, z)),
                Line.CreateBound(new XYZ(b.X, b.Y, z), new XYZ(b.X, b.Y, legTop)),
            ];
            Rebar? rebar;
            try
            {
                // A named shape found in the document is forced. Otherwise Revit matches an
                // existing shape or creates one.
                RebarShape? shape = Shape(doc, set.Shape);
                rebar = shape != null
                    ? Rebar.CreateFromCurvesAndShape(doc, shape, bar, null, null, cap.Footing, across, curves,
                        RebarHookOrientation.Left, RebarHookOrientation.Left)
                    : Rebar.CreateFromCurves(doc, RebarStyle.Standard, bar, null, null, cap.Footing, across, curves,
                        RebarHookOrientation.Left, RebarHookOrientation.Left, true, true);
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException e)
            {
                // A failed run is recorded and skipped, while the set's remaining runs still get
                // created.
                notes.Add(set.Role + ": " + e.Message);
                continue;
            }
            Hooks(rebar, set, (a + b) / 2, a, b);
            // Only mesh runs (gap > 0) get a layout spread over the gap length. The trailing flags
            // put bars on the normal side and include both the first and last bar. For example,
            // FixedNumber 6 over 1.5 m gives 300 mm steps.
            if (gap > 0 && set.Layout.Rule != FtRule.Single)
            {
                RebarShapeDrivenAccessor accessor = rebar.GetShapeDrivenAccessor();
                if (set.Layout.Rule == FtRule.FixedNumber)
                    accessor.SetLayoutAsFixedNumber(Math.Max(1, set.Layout.Count), gap, true, true, true);
                else accessor.SetLayoutAsMaximumSpacing(Ft(set.Layout.Spacing), gap, true, true, true);
            }
            // Hooks have already been oriented at this point.
            yield return rebar;
        }
    }

    /// <summary>แนวเหล็กแต่ละเส้น: จุดเริ่ม จุดปลาย ทิศที่กระจาย และช่วงที่กระจายได้ (0 = เส้นเดี่ยว)</summary>
    private static IEnumerable<(XYZ A, XYZ B, XYZ Across, double Gap)> Runs(Cap cap, FtSet set, double side)
    {
        // `side` is the inset in feet from the outline that bar centrelines keep.
        IReadOnlyList<XYZ> o = cap.Outline;
        // A mesh yields one run spanning the outline's extent along dir, starting at the low
        // normal edge, with the normal extent as the spread length. For a 2000 × 1000 mm cap and
        // side 150, the run goes from 150 to 1850 and the gap is 700.
        if (set.Kind == FtKind.Mesh)
        {
            var (shortDir, longDir) = ShortLong(cap);
            // Pile-line directions fall back to the long side when the cap does not have exactly
            // two piles.
            XYZ dir = set.Along switch
            {
                FtAlong.Long => longDir,
                FtAlong.Short => shortDir,
                FtAlong.PileLine => PileLine(cap) ?? longDir,
                FtAlong.AcrossPileLine => Perp(PileLine(cap) ?? longDir),
                _ => shortDir,
            };
            XYZ normal = Perp(dir);
            double a0 = o.Min(p => p.DotProduct(dir)) + side, a1 = o.Max(p => p.DotProduct(dir)) - side;
            double n0 = o.Min(p => p.DotProduct(normal)) + side, n1 = o.Max(p => p.DotProduct(normal)) - side;
            yield return (dir * a0 + normal * n0, dir * a1 + normal * n0, normal, n1 - n0);
            yield break;
        }
        // These are the three longest edges, re-sorted by index, so Edge1 to Edge3 follow outline
        // order and Edge1 is not necessarily the longest. ElementAtOrDefault gives index 0 when
        // fewer edges exist.
        List<int> longest = Enumerable.Range(0, o.Count)
            .OrderByDescending(i => o[i].DistanceTo(o[(i + 1) % o.Count])).Take(3).OrderBy(i => i).ToList();
        int edge = set.Along switch
        {
            FtAlong.Edge2 => longest.ElementAtOrDefault(1),
            FtAlong.Edge3 => longest.ElementAtOrDefault(2),
            _ => longest[0],
        };
        List<XYZ> ins = Inset(o, side);
        // Parallel bars follow the chosen edge and are spread across the cap perpendicular to it.
        // Each bar is clipped to the inset outline and dropped if shorter than 300 mm. Each
        // yielded bar is single (gap 0).
        if (set.Kind == FtKind.Parallel)
        {
            XYZ a = o[edge];
            XYZ along = (o[(edge + 1) % o.Count] - a).Normalize();
            XYZ normal = Inward(along);
            // Offsets are measured inward from the edge's start vertex, so that edge's own
            // vertices are at 0.
            List<double> offsets = o.Select(p => (p - a).DotProduct(normal)).ToList();
            double lo = offsets.Min() + side, hi = offsets.Max() - side;
            int n = Count(set.Layout, hi - lo);
            for (int i = 0; i < n; i++)
            {
                // A single bar goes midway between the inset limits.
                double t = n == 1 ? (lo + hi) / 2 : lo + i * (hi - lo) / (n - 1);
                XYZ anchor = a + normal * t;
                if (Clip(o, anchor, along, side) is { } span && span.Hi - span.Lo >= Ft(300))
                    yield return (anchor + along * span.Lo, anchor + along * span.Hi, normal, 0);
            }
        }
        else if (set.Kind == FtKind.Fan)
        {
            XYZ start = ins[edge], end = ins[(edge + 1) % o.Count];
            XYZ mid = (start + end) / 2;
            // A three-sided outline leaves no other edges, so the edge after the chosen one
            // becomes the far edge.
            List<int> others = Enumerable.Range(0, o.Count).Except(longest).ToList();
            int far = others.Count > 0
                ? others.OrderByDescending(i => ((ins[i] + ins[(i + 1) % o.Count]) / 2).DistanceTo(mid)).First()
                : (edge + 1) % o.Count;
            XYZ farStart = ins[far], farEnd = ins[(far + 1) % o.Count];
            // The far edge is flipped to run the same way as the near edge, so that bar i joins
            // matching fractions and the fan does not cross over itself.
            if ((farEnd - farStart).DotProduct((end - start).Normalize()) < 0)
                (farStart, farEnd) = (farEnd, farStart);
            // The count is based on the 84% of the near edge that the feet actually cover.
            int n = Count(set.Layout, start.DistanceTo(end) * 0.84);
            for (int i = 0; i < n; i++)
            {
                double t = n == 1 ? 0.5 : (double)i / (n - 1);
                XYZ foot = start + (end - start) * (0.08 + 0.84 * t);
                XYZ tail = farStart + (farEnd - farStart) * (0.1 + 0.8 * t);
                XYZ v = (tail - foot).Normalize();
                yield return (foot, tail, new XYZ(-v.Y, v.X, 0), 0);
            }
        }
    }

    /// <summary>
    /// Builds one closed ring at bottom-cover height, inset by side cover + half a diameter, and
    /// spreads copies vertically. The named shape is used only for four-sided outlines; other
    /// outlines get a stirrup-style shape chosen by Revit.
    /// </summary>
    private static Rebar? MakeRing(Cap cap, FtTemplate template, FtSet set, List<string> notes)
    {
        Document doc = cap.Footing.Document;
        RebarBarType? bar = BarType(doc, set.Bar);
        if (bar == null)
        {
            notes.Add($"ไม่มีเหล็ก {set.Bar} ในไฟล์ — ข้าม {set.Role}");
            return null;
        }
        double r = Mm(bar.BarNominalDiameter);
        double z = cap.Bottom + Ft(cap.CoverBottomMm + r / 2);
        List<XYZ> path = Inset(cap.Outline, Ft(cap.CoverSideMm + r / 2)).Select(p => new XYZ(p.X, p.Y, z)).ToList();
        List<Curve> sides = [];
        for (int i = 0; i < path.Count; i++) sides.Add(Line.CreateBound(path[i], path[(i + 1) % path.Count]));
        try
        {
            RebarShape? shape = Shape(doc, set.Shape);
            Rebar? rebar;
            if (shape != null && path.Count == 4)
            {
                rebar = Rebar.CreateFromCurvesAndShape(doc, shape, bar, null, null, cap.Footing, XYZ.BasisZ, sides,
                    RebarHookOrientation.Left, RebarHookOrientation.Left);
                RebarHookType? start = Hook(doc, set.HookStart);
                if (start != null) rebar.SetHookTypeId(0, start.Id);
                RebarHookType? end = Hook(doc, set.HookEnd);
                if (end != null) rebar.SetHookTypeId(1, end.Id);
            }
            else
            {
                rebar = Rebar.CreateFromCurves(doc, RebarStyle.StirrupTie, bar, null, null, cap.Footing, XYZ.BasisZ,
                    sides, RebarHookOrientation.Left, RebarHookOrientation.Left, true, true);
            }
            // The vertical spread is the clear height minus both covers and one diameter, with a
            // floor of 10 mm. A 1000 mm cap with 75 mm covers and a 12 mm bar gives 838 mm.
            double vertical = Math.Max(Ft(10), cap.Top - cap.Bottom - Ft(cap.CoverTopMm + cap.CoverBottomMm + r));
            // A Single rule sets no layout, which leaves one ring.
            if (set.Layout.Rule == FtRule.FixedNumber)
                rebar.GetShapeDrivenAccessor().SetLayoutAsFixedNumber(Math.Max(1, set.Layout.Count), vertical,
                    true, true, true);
            else if (set.Layout.Rule == FtRule.MaximumSpacing)
                rebar.GetShapeDrivenAccessor().SetLayoutAsMaximumSpacing(Ft(Math.Max(1, set.Layout.Spacing)),
                    vertical, true, true, true);
            return rebar;
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException e)
        {
            notes.Add(set.Role + ": " + e.Message);
            return null;
        }
    }

    /// <summary>
    /// Applies the set's hook types and then checks each hooked end. If the hook tip lies farther
    /// in plan from the bar's midpoint than that end does, the hook points outward, so its
    /// orientation is flipped. Flat is a squared distance, which keeps the comparison valid without
    /// a square root.
    /// </summary>
    private static void Hooks(Rebar r, FtSet set, XYZ mid, XYZ a, XYZ b)
    {
        Document doc = r.Document;
        RebarHookType? start = Hook(doc, set.HookStart), end = Hook(doc, set.HookEnd);
        if (start == null && end == null) return;
        if (start != null) r.SetHookTypeId(0, start.Id);
        if (end != null) r.SetHookTypeId(1, end.Id);
        // Regenerating is needed so the centreline curves read below include the new hooks.
        doc.Regenerate();
        for (int h = 0; h < 2; h++)
            if ((h == 0 ? start : end) != null)
            {
                // The curves are read again on each pass so that a flip made for the start hook is
                // reflected when the end hook is checked.
                var curves = r.GetCenterlineCurves(false, false, false, MultiplanarOption.IncludeAllMultiplanarCurves, 0);
                XYZ tip = h == 0 ? curves[0].GetEndPoint(0) : curves.Last().GetEndPoint(1);
                XYZ target = h == 0 ? a : b;
                if (Flat(tip, mid) > Flat(target, mid))
                {
                    r.SetHookOrientation(h, r.GetHookOrientation(h) == RebarHookOrientation.Left
                        ? RebarHookOrientation.Right : RebarHookOrientation.Left);
                    doc.Regenerate();
                }
            }
    }

    /// <summary>
    /// For every constraint handle of a bar, picks a cover constraint on the footing and sets its
    /// offset so the bar keeps its designed position relative to the host faces. A handle that
    /// Revit rejects is skipped without affecting the others.
    /// </summary>
    private static void Tie(Cap cap, Rebar r, FtSet set, IReadOnlyList<FtSet> sets)
    {
        RebarConstraintsManager manager = r.GetRebarConstraintsManager();
        bool ring = set.Kind == FtKind.Ring;
        double springing = sets.Where(s => s.Kind == FtKind.Ring).Select(s => s.Bar.D).DefaultIfEmpty(0).Max();
        foreach (RebarConstrainedHandle handle in manager.GetAllHandles())
        {
            try
            {
                // Only cover constraints against this footing count; handles with none are left as
                // they are.
                var all = manager.GetConstraintCandidatesForHandle(handle, cap.Footing.Id).Where(c => c.IsToCover()).ToList();
                if (all.Count == 0) continue;
                RebarHandleType kind = handle.GetHandleType();
                RebarConstraint? constraint = null;
                double z;
                // For rings, the plane handle is tied to the bottom face and the out-of-plane
                // extent to the top face. The top offset is 0; the bottom offset is 0 for
                // CoverToCover, otherwise the embedment + all main layers + half the ring
                // diameter.
                if (ring && kind is RebarHandleType.RebarPlane or RebarHandleType.OutOfPlaneExtent)
                {
                    bool up = kind == RebarHandleType.OutOfPlaneExtent;
                    constraint = all.FirstOrDefault(x => FaceZ(x) is var dz && (up ? dz > .9 : dz < -.9));
                    if (constraint == null) continue;
                    z = up || set.Span == FtSpan.CoverToCover ? 0 : cap.EmbedMm + Stack(sets, 99) + set.Bar.D / 2;
                }
                else if (!ring && kind is RebarHandleType.StartOfBar or RebarHandleType.EndOfBar)
                {
                    // Main bar ends are tied to the top cover only for sets whose legs reach the
                    // top cover.
                    if (set.Legs != FtLegs.TopCover || (constraint = all.FirstOrDefault(x => FaceZ(x) > .9)) == null) continue;
                    z = 0;
                }
                else
                {
                    // The nearest cover face is used. On the bottom face, rings keep their current
                    // distance while main bars take embedment + lower layers. On the top face,
                    // main bars take 0. A side face closer than 150 mm gives rings 0 and main bars
                    // the springing; anything farther keeps its distance.
                    constraint = all.OrderBy(x => Math.Abs(x.GetDistanceToTargetCover())).First();
                    double faceZ = FaceZ(constraint);
                    double cover = Math.Abs(Mm(constraint.GetDistanceToTargetCover()));
                    z = faceZ < -.9
                        ? (ring ? cover : cap.EmbedMm + Stack(sets, set.Layer))
                        : faceZ > .9 ? (ring ? cover : 0)
                        : cover < 150 ? (ring ? 0 : springing) : cover;
                }
                // The distance in mm is converted to feet and stored negated. For example, embed
                // 100 with one DB20 layer below gives -120 mm.
                constraint.SetDistanceToTargetCover(-Ft(z));
                manager.SetPreferredConstraint(constraint);
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException) { }
        }
    }

    /// <summary>
    /// Z of the target face's normal: about -1 for the bottom, +1 for the top, near 0 for sides,
    /// and 0 when the face is not planar.
    /// </summary>
    private static double FaceZ(RebarConstraint c)
        => (c.GetTargetHostFaceAndTransform(0, Transform.Identity) as PlanarFace)?.FaceNormal.Z ?? 0;

    /// <summary>
    /// Sums each lower layer's largest diameter. Layers 1 (DB20, DB16) and 2 (DB16) give 36 for
    /// Stack(sets, 3).
    /// </summary>
    private static double Stack(IReadOnlyList<FtSet> sets, int layer)
        => sets.Where(s => s.Kind != FtKind.Ring && s.Layer < layer).GroupBy(s => s.Layer).Sum(g => g.Max(s => s.Bar.D));

    /// <summary>
    /// Turns the footing's hosted bars into one description per role. The key selector runs once
    /// per bar, so every bar without a comment gets its own numbered group.
    /// </summary>
    public static IReadOnlyList<FtReadBar> ReadBars(Cap cap)
    {
        Document doc = cap.Footing.Document;
        List<Rebar> bars = new FilteredElementCollector(doc).OfClass(typeof(Rebar)).Cast<Rebar>()
            .Where(r => r.GetHostId() == cap.Footing.Id).ToList();
        List<FtReadBar> result = [];
        int unnamed = 0;
        foreach (var group in bars.GroupBy(r => Role(Comments(r)) ?? $"ชุด {++unnamed}"))
        {
            Rebar first = group.First();
            // Type, shape, hooks and layout rule come from the group's first bar.
            RebarBarType type = (RebarBarType)doc.GetElement(first.GetTypeId());
            RebarShape? barShape = doc.GetElement(first.GetShapeId()) as RebarShape;
            bool ring = barShape?.RebarStyle == RebarStyle.StirrupTie;
            double d = Mm(type.BarNominalDiameter);
            // Collects the endpoints of every bar position's centreline without hooks, moved to
            // its actual position by the position transform.
            var world = group.SelectMany(x => Enumerable.Range(0, x.NumberOfBarPositions)
                .SelectMany(i => x.GetCenterlineCurves(false, true, true, MultiplanarOption.IncludeAllMultiplanarCurves, i)
                    .Select(c => c.CreateTransformed(x.LayoutRule == RebarLayoutRule.Single ? Transform.Identity
                        : x.GetShapeDrivenAccessor().GetBarPositionTransform(i)))))
                .SelectMany(c => new[] { c.GetEndPoint(0), c.GetEndPoint(1) }).ToList();
            // Clear distance from the bottom cover line to the bar's underside. A centreline 203
            // mm above the bottom with 75 mm cover and a 16 mm bar gives 120.
            double bottom = Mm(world.Min(p => p.Z) - cap.Bottom) - cap.CoverBottomMm - d / 2;
            // The bar counts as reaching the top when its uppermost edge is within 15 mm of the
            // top cover line.
            bool hitsTop = Mm(cap.Top - world.Max(p => p.Z)) - cap.CoverTopMm - d / 2 < 15;
            int count = group.Sum(x => x.NumberOfBarPositions);
            FtLayout layout = first.LayoutRule == RebarLayoutRule.MaximumSpacing
                ? new FtLayout(FtRule.MaximumSpacing, Math.Round(Mm(first.MaxSpacing)), 0)
                : count == 1 ? new FtLayout(FtRule.Single, 0, 0) : new FtLayout(FtRule.FixedNumber, 0, count);
            FtKind kind; FtAlong? along;
            (kind, along) = ring ? (FtKind.Ring, (FtAlong?)null) : KindOf(cap, group.ToList());
            // Parallel sets are built as separate single bars, so their spacing is recovered from
            // bar offsets instead of a layout.
            if (kind == FtKind.Parallel && first.LayoutRule == RebarLayoutRule.Single)
            {
                double gap = Spacing(group.ToList());
                if (gap > 0) layout = new FtLayout(FtRule.MaximumSpacing, gap, 0);
            }
            string? shapeName = barShape?.Name;
            // The kind is "RB" when the type name contains it and "DB" otherwise. Shape names
            // starting with "Rebar Shape" are reported as null, and the bottom distance is clamped
            // at 0.
            result.Add(new FtReadBar(group.Key,
                new FtBar(type.Name.Contains("RB", StringComparison.OrdinalIgnoreCase) ? "RB" : "DB", Math.Round(d)),
                shapeName != null && !shapeName.StartsWith("Rebar Shape", StringComparison.Ordinal) ? shapeName : null,
                Hook(doc, first.GetHookTypeId(0)), Hook(doc, first.GetHookTypeId(1)), ring, layout,
                Math.Max(0, Math.Round(bottom)), hitsTop, kind, along));
        }
        return result;
    }

    /// <summary>
    /// Uses each bar's longest horizontal centreline segment as its direction. Caps that are not
    /// triangular are always Mesh: with two piles the first bar is compared to the pile line,
    /// otherwise to the short side. |cos| &gt; 0.7 means within about 45 degrees.
    /// </summary>
    private static (FtKind, FtAlong?) KindOf(Cap cap, IReadOnlyList<Rebar> bars)
    {
        List<XYZ> dirs = bars.Select(r => r.GetCenterlineCurves(false, true, true, MultiplanarOption.IncludeAllMultiplanarCurves, 0)
            .OfType<Line>().OrderByDescending(l => Math.Abs(l.Direction.X) + Math.Abs(l.Direction.Y)).First().Direction)
            .Select(v => new XYZ(v.X, v.Y, 0).Normalize()).ToList();
        if (!cap.Triangular)
        {
            if (cap.Piles.Count == 2 && PileLine(cap) is { } line)
                return (FtKind.Mesh, Math.Abs(dirs[0].DotProduct(line)) > .7 ? FtAlong.PileLine : FtAlong.AcrossPileLine);
            XYZ across = ShortLong(cap).Across;
            return (FtKind.Mesh, Math.Abs(dirs[0].DotProduct(across)) > .7 ? FtAlong.Short : FtAlong.Long);
        }
        // Bars count as parallel when all are within about 2.6 degrees (cos 0.999) of the first.
        bool parallel = dirs.All(d => Math.Abs(d.DotProduct(dirs[0])) > .999);
        IReadOnlyList<XYZ> o = cap.Outline;
        List<int> longest = Enumerable.Range(0, o.Count)
            .OrderByDescending(i => o[i].DistanceTo(o[(i + 1) % o.Count])).Take(3).OrderBy(i => i).ToList();
        int edge;
        if (parallel)
        {
            // The edge best aligned with the bars is chosen. k is its position in the index-sorted
            // list, which maps to Edge1..Edge3 exactly as Runs reads them.
            edge = longest.Select((i, k) => (k, Math.Abs((o[(i + 1) % o.Count] - o[i]).Normalize().DotProduct(dirs[0]))))
                .OrderByDescending(x => x.Item2).First().k;
        }
        else
        {
            // Endpoints of each bar's main horizontal segment are used to find the edge the fan
            // starts from.
            List<XYZ> ends = bars.SelectMany(r => r.GetCenterlineCurves(false, true, true, MultiplanarOption.IncludeAllMultiplanarCurves, 0)
                .OfType<Line>().OrderByDescending(l => Math.Abs(l.Direction.X) + Math.Abs(l.Direction.Y)).Take(1)
                .SelectMany(l => new[] { l.GetEndPoint(0), l.GetEndPoint(1) })).ToList();
            // The edge with the most endpoints within 250 mm of it and between 5% and 95% of its
            // length is chosen.
            edge = longest.Select((i, k) =>
            {
                XYZ a = o[i], b = o[(i + 1) % o.Count];
                double len = a.DistanceTo(b);
                XYZ dir = (b - a).Normalize(), normal = Perp(dir);
                int hits = ends.Count(p =>
                {
                    XYZ dd = new XYZ(p.X, p.Y, a.Z) - a;
                    double t = dd.DotProduct(dir) / len;
                    return t > .05 && t < .95 && Math.Abs(dd.DotProduct(normal)) < Ft(250);
                });
                return (k, hits);
            }).OrderByDescending(x => x.hits).First().k;
        }
        FtAlong along = edge switch
        {
            1 => FtAlong.Edge2,
            2 => FtAlong.Edge3,
            _ => FtAlong.Edge1,
        };
        return (parallel ? FtKind.Parallel : FtKind.Fan, along);
    }

    /// <summary>
    /// Sorts the bars' start offsets across their direction and rounds the gaps to mm, ignoring
    /// gaps of 1 mm or less. It takes the most frequent gap (the smaller on ties) and rounds it up
    /// to a multiple of 50. Gaps 198, 198, 201 give 200; the 1e-9 keeps an exact 200 from becoming
    /// 250.
    /// </summary>
    private static double Spacing(IReadOnlyList<Rebar> bars)
    {
        List<Line> centres = bars.Select(r => r.GetCenterlineCurves(false, true, true, MultiplanarOption.IncludeAllMultiplanarCurves, 0)
            .OfType<Line>().OrderByDescending(l => Math.Abs(l.Direction.X) + Math.Abs(l.Direction.Y)).First()).ToList();
        XYZ dir = new XYZ(centres[0].Direction.X, centres[0].Direction.Y, 0).Normalize(), normal = new XYZ(-dir.Y, dir.X, 0);
        List<double> offsets = centres.Select(l => l.GetEndPoint(0).DotProduct(normal)).OrderBy(x => x).ToList();
        List<double> gaps = [.. offsets.Zip(offsets.Skip(1), (a, b) => Math.Round(Mm(b - a))).Where(g => g > 1)];
        if (gaps.Count == 0) return 0;
        double probe = gaps.GroupBy(g => g).OrderByDescending(x => x.Count()).ThenBy(x => x.Key).First().Key;
        return Math.Ceiling(probe / 50 - 1e-9) * 50;
    }

    /// <summary>
    /// Maximum spacing gives ceil(length / spacing) + 1 bars, with spacing at least 1 mm. 1000 mm
    /// at 200 gives 6 and 1050 gives 7; the 1e-9 stops an exact division from adding a bar.
    /// </summary>
    private static int Count(FtLayout layout, double length) => layout.Rule switch
    {
        FtRule.FixedNumber => Math.Max(1, layout.Count),
        FtRule.Single => 1,
        _ => (int)Math.Ceiling(length / Ft(Math.Max(1, layout.Spacing)) - 1e-9) + 1,
    };

    /// <summary>
    /// Returns the shorter side's direction as Across and the longer as Along. Sides within Ft(1),
    /// which is 1 mm, keep Axes' order.
    /// </summary>
    private static (XYZ Across, XYZ Along) ShortLong(Cap cap)
    {
        var (e1, e2, l1, l2) = Axes(cap);
        if (Math.Abs(l1 - l2) < Ft(1)) return (e1, e2);
        return l1 < l2 ? (e1, e2) : (e2, e1);
    }

    private static string? Comments(Element e) => e.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString();
    private static void Comment(Element e, string text) => e.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.Set(text);

    /// <summary>
    /// Returns the text after the first " · ", or the whole trimmed text when there is none. "F2 ·
    /// Bottom X" gives "Bottom X"; blank gives null.
    /// </summary>
    private static string? Role(string? comments)
    {
        if (string.IsNullOrWhiteSpace(comments)) return null;
        int i = comments.IndexOf(" · ", StringComparison.Ordinal);
        return i < 0 ? comments.Trim() : comments[(i + 3)..].Trim();
    }

    /// <summary>
    /// Matches nominal diameter within 0.6 mm and a name containing the kind. Ordering by booleans
    /// puts names with the given prefix, then stirrup names, after the others.
    /// </summary>
    public static RebarBarType? BarType(Document doc, FtBar bar)
        => new FilteredElementCollector(doc).OfClass(typeof(RebarBarType)).Cast<RebarBarType>()
            .Where(b => Math.Abs(Mm(b.BarNominalDiameter) - bar.D) < .6
                && b.Name.Contains(bar.Kind, StringComparison.OrdinalIgnoreCase))
            .OrderBy(b => b.Name.StartsWith("LORRIVAN_", StringComparison.Ordinal))
            .ThenBy(b => b.Name.Contains("Stirrup", StringComparison.OrdinalIgnoreCase)).FirstOrDefault();

    /// <summary>
    /// Lists distinct kind and rounded-diameter pairs, ordered by kind and then diameter.
    /// </summary>
    public static IReadOnlyList<FtBar> Bars(Document doc)
        => new FilteredElementCollector(doc).OfClass(typeof(RebarBarType)).Cast<RebarBarType>()
            .Select(b => new FtBar(b.Name.Contains("RB", StringComparison.OrdinalIgnoreCase) ? "RB" : "DB",
                Math.Round(Mm(b.BarNominalDiameter))))
            .Distinct().OrderBy(b => b.Kind).ThenBy(b => b.D).ToList();

    /// <summary>
    /// The first exact, case-sensitive name match, or null when the name is null or not found.
    /// </summary>
    internal static RebarShape? Shape(Document doc, string? name)
        => name == null ? null : new FilteredElementCollector(doc).OfClass(typeof(RebarShape))
            .Cast<RebarShape>().FirstOrDefault(s => s.Name == name);
    internal static RebarHookType? Hook(Document doc, string? name)
        => name == null ? null : new FilteredElementCollector(doc).OfClass(typeof(RebarHookType))
            .Cast<RebarHookType>().FirstOrDefault(h => h.Name == name);
    /// <summary>
    /// Maps a hook id back to its name; an id with no element gives null.
    /// </summary>
    private static string? Hook(Document doc, ElementId id) => doc.GetElement(id)?.Name;

    /// <summary>
    /// Takes the first two edges' plan directions and lengths and swaps them so the first is the
    /// more X-aligned. It then flips signs so the first points +X and the second +Y.
    /// </summary>
    private static (XYZ, XYZ, double, double) Axes(Cap cap)
    {
        var o = cap.Outline;
        XYZ a = new(o[1].X - o[0].X, o[1].Y - o[0].Y, 0);
        XYZ b = new(o[2].X - o[1].X, o[2].Y - o[1].Y, 0);
        double len1 = a.GetLength();
        double len2 = b.GetLength();
        a = a.Normalize();
        b = b.Normalize();
        if (Math.Abs(a.X) < Math.Abs(b.X))
        {
            (a, b) = (b, a);
            (len1, len2) = (len2, len1);
        }
        if (a.X < 0) a = -a;
        if (b.Y < 0) b = -b;
        return (a, b, len1, len2);
    }

    /// <summary>
    /// Plan direction from the first pile to the second, only when there are exactly two piles.
    /// </summary>
    private static XYZ? PileLine(Cap cap) => cap.Piles.Count == 2
        ? new XYZ(cap.Piles[1].Item1.X - cap.Piles[0].Item1.X, cap.Piles[1].Item1.Y - cap.Piles[0].Item1.Y, 0).Normalize()
        : null;
    /// <summary>
    /// Perp and Inward both rotate a vector 90 degrees to the left. On a counter-clockwise outline,
    /// Inward of an edge points into the cap.
    /// </summary>
    private static XYZ Perp(XYZ d) => new(-d.Y, d.X, 0);
    private static XYZ Inward(XYZ edge) => new(-edge.Y, edge.X, 0);
    /// <summary>
    /// Shoelace formula: a counter-clockwise unit square gives +1, and a clockwise one gives -1.
    /// </summary>
    private static double Area(IReadOnlyList<XYZ> o)
    {
        double sum = 0;
        for (int i = 0; i < o.Count; i++)
            sum += o[i].X * o[(i + 1) % o.Count].Y - o[(i + 1) % o.Count].X * o[i].Y;
        return sum / 2;
    }
    /// <summary>
    /// True when all four corners are right angles within |cos| 0.01, so any rectangle passes.
    /// </summary>
    private static bool Square(IReadOnlyList<XYZ> o)
    {
        for (int i = 0; i < 4; i++)
            if (Math.Abs(((o[(i + 1) % 4] - o[i]).Normalize()).DotProduct((o[(i + 2) % 4] - o[(i + 1) % 4]).Normalize())) > .01) return false;
        return true;
    }
    private static double Flat(XYZ a, XYZ b) => (a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y);

    /// <summary>
    /// Shifts each edge line inward by c and intersects consecutive lines to get the new corners. A
    /// 2 × 1 m rectangle inset 0.1 m becomes 1.8 × 0.8 m. Where consecutive edges are parallel, the
    /// shifted start point is used.
    /// </summary>
    private static List<XYZ> Inset(IReadOnlyList<XYZ> o, double c)
    {
        var lines = new List<(XYZ P, XYZ Dir)>();
        for (int i = 0; i < o.Count; i++)
        {
            XYZ dir = (o[(i + 1) % o.Count] - o[i]).Normalize();
            lines.Add((o[i] + Inward(dir) * c, dir));
        }
        List<XYZ> points = [];
        for (int i = 0; i < lines.Count; i++)
        {
            var (p, d) = lines[(i + lines.Count - 1) % lines.Count];
            var (q, e) = lines[i];
            double den = d.X * e.Y - d.Y * e.X;
            XYZ pq = q - p;
            points.Add(Math.Abs(den) < 1e-9 ? q : p + d * ((pq.X * e.Y - pq.Y * e.X) / den));
        }
        return points;
    }

    /// <summary>
    /// Finds the parameter range of the line point + t·v that stays at least c inside every edge.
    /// It returns null when a parallel edge already excludes the point or the range is empty.
    /// </summary>
    private static (double Lo, double Hi)? Clip(IReadOnlyList<XYZ> o, XYZ point, XYZ v, double c)
    {
        double lo = -1e9, hi = 1e9;
        for (int i = 0; i < o.Count; i++)
        {
            XYZ n = Inward((o[(i + 1) % o.Count] - o[i]).Normalize());
            double d = (point - o[i]).DotProduct(n) - c, av = v.DotProduct(n);
            if (Math.Abs(av) < 1e-9) { if (d < 0) return null; continue; }
            double t = -d / av;
            if (av > 0) lo = Math.Max(lo, t); else hi = Math.Min(hi, t);
        }
        return hi > lo ? (lo, hi) : null;
    }

    /// <summary>
    /// Holds the plan outline, bottom and top Z in feet, pile centres with top Z, and cover
    /// distances in mm.
    /// </summary>
    public sealed record Cap(FamilyInstance Footing, IReadOnlyList<XYZ> Outline, double Bottom, double Top,
        IReadOnlyList<(XYZ Point, double Cut)> Piles, double CoverTopMm, double CoverBottomMm, double CoverSideMm)
    {
        /// <summary>
        /// Anything other than a right-angled four-sided outline counts as triangular and uses the
        /// Parallel and Fan paths.
        /// </summary>
        public bool Triangular => Outline.Count != 4 || !Square(Outline);
        /// <summary>
        /// Height of the highest pile top above the cap bottom in mm; it is 0 with no piles or when
        /// piles stop below the bottom.
        /// </summary>
        public double EmbedMm => Piles.Count == 0 ? 0 : Math.Max(0, Mm(Piles.Max(p => p.Cut) - Bottom));
        public FtFootingInfo Info => new(Footing.Id.Value.ToString(), Piles.Count, Triangular);
    }

    /// <summary>
    /// Closed is true for ring loops, whose last point joins back to the first.
    /// </summary>
    public sealed record Sketch(FtSet Set, double D, IReadOnlyList<XYZ> Points, bool Closed);
    /// <summary>
    /// Sets counts distinct sets that produced bars, and Bars counts all bar positions.
    /// </summary>
    public sealed record Made(int Sets, int Bars, IReadOnlyList<string> Notes);
}
