/*
 * Turns a straight Revit wall into a millimetre working frame and a plan outline, builds the
 * wall's reinforcement from a computed plan, and tints the results in a view. ReadWall measures
 * the exterior face, openings, covers and joined ends into a Read whose origin is the lowest,
 * first corner of the exterior face. Local, World and Vector convert between that frame and
 * Revit's feet. Make deletes earlier reinforcement tagged by Mark, applies cover types, then
 * creates area reinforcement, fabric areas and single bar sets, collecting failures as notes
 * instead of stopping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.IFC;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Obtalix.Core.Dimensions;
using Obtalix.Core.Rebar;

namespace Obtalix.Revit.Adapter;

/// <summary>Wall rebar. Reads Revit's curve frame once and works in millimetres along/out from
/// there (Revit lengths are in feet).</summary>
public static class RevitWallRebar
{
    /// <summary>
    /// There are 304.8 mm in one foot, so 0.5 ft becomes 152.4 mm and Ft reverses it exactly.
    /// </summary>
    private static double Mm(double feet) => feet * 304.8;
    private static double Ft(double mm) => mm / 304.8;

    /// <summary>The wall's own frame: along the line, out the way the wall faces.</summary>
    public sealed record Read(Wall Wall, XYZ Origin, XYZ Along, XYZ Out, WlWall Plan, string Title);

    public static Read ReadWall(Wall wall)
    {
        // Only walls placed by a straight line are read; arcs and other curves return null, and
        // callers must handle that.
        if (wall.Location is not LocationCurve { Curve: Line line }) return null;
        var doc = wall.Document;
        // The direction is flattened to horizontal because Local takes height straight from the
        // world Z difference, so Along must carry no Z component.
        var along = line.Direction.Normalize(); along = new XYZ(along.X, along.Y, 0).Normalize();
        var normal = wall.Orientation.Normalize();
        var start = line.GetEndPoint(0);
        var sides = HostObjectUtils.GetSideFaces(wall, ShellLayerType.Exterior)
            .Select(wall.GetGeometryObjectFromReference).OfType<PlanarFace>().ToList();
        var e = wall.get_BoundingBox(null);
        double width = Mm(wall.Width);
        // zOut is the offset in feet from the location line to the exterior face along the wall's
        // orientation; with no planar exterior face, half the width is assumed.
        double zOut = sides.Count > 0 ? (sides[0].Origin - start).DotProduct(normal) : Ft(width / 2);

        double U(XYZ p) => (p - start).DotProduct(along);
        // The tessellated edges of the exterior faces give the true face extents, which can reach
        // past the location line's ends or its bounding box.
        var silhouette = sides.SelectMany(f => f.GetEdgesAsCurveLoops())
            .SelectMany(loop => loop.SelectMany(c => c.Tessellate())).ToList();
        // U0 and U1 are feet along the line from its start; a face beginning 0.1 ft before the
        // start gives U0 = -0.1, so plan X = 0 falls at the face edge rather than the line start.
        double U0 = silhouette.Count > 0 ? silhouette.Min(U) : 0;
        double U1 = silhouette.Count > 0 ? silhouette.Max(U) : line.Length;
        double Z0 = silhouette.Count > 0 ? silhouette.Min(p => p.Z) : e.Min.Z;
        double Z1 = silhouette.Count > 0 ? silhouette.Max(p => p.Z) : e.Max.Z;

        // The origin sits on the exterior face plane at the lowest point and first corner, so
        // every in-wall point has X ≥ 0 and Z ≥ 0.
        var origin = new XYZ(start.X, start.Y, Z0) + along * U0 + normal * zOut;
        // This Plan-less Read exists only so Local can measure opening points before the plan
        // itself is built.
        var read0 = new Read(wall, origin, along, normal, null, "");

        var openings = new List<WlOpening>();
        // The arguments ask for rectangular openings, embedded walls and shared embedded inserts,
        // but not shadows.
        foreach (var id in wall.FindInserts(true, false, true, true))
        {
            var el = doc.GetElement(id);
            IEnumerable<XYZ> pts = null;
            if (el is FamilyInstance cutter)
                try
                {
                    // If the cutout query throws, pts stays null and a family instance is skipped,
                    // because the Opening branches below do not match it.
                    var loop = ExporterIFCUtils.GetInstanceCutoutFromWall(doc, wall, cutter, out _);
                    pts = loop?.SelectMany(c => c.Tessellate());
                }
                catch (Autodesk.Revit.Exceptions.ApplicationException) { }
            // A rectangular opening supplies two corner points, which is enough for the min/max
            // box below.
            if (pts == null && el is Opening { IsRectBoundary: true } o) pts = o.BoundaryRect;
            else if (pts == null && el is Opening oo)
                pts = oo.BoundaryCurves.Cast<Curve>().SelectMany(c => c.Tessellate());
            var list = pts?.ToList();
            // At least two points are needed to span a box.
            if (list == null || list.Count <= 1) continue;
            var local = list.Select(p => Local(read0, p)).ToList();
            // Opening boxes are clipped to the wall, 0 to length and 0 to height in mm; a door
            // reaching below the base gets z0 = 0, and boxes 10 mm wide or less after clipping are
            // dropped.
            double u0 = Math.Max(0, local.Min(p => p.X)), u1 = Math.Min(Mm(U1 - U0), local.Max(p => p.X));
            double z0 = Math.Max(0, local.Min(p => p.Z)), z1 = Math.Min(Mm(Z1 - Z0), local.Max(p => p.Z));
            if (u1 - u0 > 10 && z1 - z0 > 10) openings.Add(new WlOpening(Math.Round(u0, 1), Math.Round(z0, 1), Math.Round(u1, 1), Math.Round(z1, 1)));
        }

        // A cover is the chosen cover type's distance in mm, or 25 mm when the parameter or type
        // is absent.
        double Cover(BuiltInParameter p)
        {
            var id = wall.get_Parameter(p)?.AsElementId();
            return id != null && doc.GetElement(id) is RebarCoverType t ? Mm(t.CoverDistance) : 25;
        }
        // An end is free when no other wall joins it; an ArgumentException from the join query
        // also counts as free.
        bool Free(int end)
        {
            try { return !((LocationCurve)wall.Location).get_ElementsAtJoin(end).Cast<Element>()
                    .Any(x => x is Wall && x.Id != wall.Id); }
            catch (Autodesk.Revit.Exceptions.ArgumentException) { return true; }
        }
        // Length and height come from the face extents and thickness from the wall width, all in
        // mm, with openings ordered by their start along the wall.
        var plan = new WlWall(Math.Round(Mm(U1 - U0), 1), Math.Round(Mm(Z1 - Z0), 1), width,
            Cover(BuiltInParameter.CLEAR_COVER_EXTERIOR), Cover(BuiltInParameter.CLEAR_COVER_INTERIOR),
            Cover(BuiltInParameter.CLEAR_COVER_OTHER), openings.OrderBy(o => o.U0).ToList(), Free(0), Free(1), true);
        var lvl = doc.GetElement(wall.LevelId)?.Name ?? "";
        var read = read0 with { Plan = plan };
        // The title joins type, level and size in metres to two decimals, so 4500 × 3000 mm reads
        // 4.50×3.00, with the opening count appended when there are any.
        read = read with { Title = $"{wall.WallType.Name} · {lvl} · {plan.Length / 1000:0.00}×{plan.Height / 1000:0.00} ม." +
            (openings.Count > 0 ? $" · ช่องเปิด {openings.Count}" : "") };
        return read;
    }

    /// <summary>A world point in the plan frame (mm) and back.</summary>
    public static FrPt Local(Read read, XYZ p)
    {
        var d = p - read.Origin;
        // Y is the negated offset along Out, so points inside the wall behind the exterior face
        // get positive Y; a point 1 ft along and 0.5 ft behind the face maps to (304.8, 152.4, 0).
        return new FrPt(Mm(d.DotProduct(read.Along)), Mm(-d.DotProduct(read.Out)), Mm(d.Z));
    }
    /// <summary>
    /// World inverts Local because Along, Out and the vertical axis are mutually perpendicular for
    /// a straight wall.
    /// </summary>
    public static XYZ World(Read read, FrPt p) =>
        read.Origin + read.Along * Ft(p.X) - read.Out * Ft(p.Y) + XYZ.BasisZ * Ft(p.Z);
    /// <summary>
    /// Same mapping as World without the origin, used for directions and offsets such as a bar
    /// set's step.
    /// </summary>
    private static XYZ Vector(Read read, FrPt v) =>
        read.Along * Ft(v.X) - read.Out * Ft(v.Y) + XYZ.BasisZ * Ft(v.Z);

    // ------ ownership ------ (only rows marked "wall-rebar")
    public sealed class WallsOnly : ISelectionFilter
    {
        /// <summary>
        /// Accepts exactly the basic walls that ReadWall can read; references are refused so
        /// picking returns whole elements.
        /// </summary>
        public bool AllowElement(Element elem) => elem is Wall w && w.WallType is { Kind: WallKind.Basic }
            && elem.Location is LocationCurve { Curve: Line };
        public bool AllowReference(Reference reference, XYZ position) => false;
    }

    /// <summary>
    /// Ownership rests solely on the record Mark writes, not on the element's type or host.
    /// </summary>
    private static bool Mine(Element e) => ManagedElementStorage.Read(e) is { Purpose: "wall-rebar" };
    /// <summary>
    /// Gathers area reinforcement, fabric areas and rebar hosted on this wall, keeping only those
    /// tagged by Mark, so Make never deletes reinforcement it did not create.
    /// </summary>
    public static IReadOnlyList<Element> Owned(Wall wall) => new FilteredElementCollector(wall.Document)
        .WherePasses(new ElementMulticlassFilter(
            new System.Collections.Generic.List<System.Type> { typeof(AreaReinforcement), typeof(FabricArea), typeof(Rebar) }))
        .Where(e => (e is AreaReinforcement a ? a.GetHostId() == wall.Id
            : e is FabricArea g ? g.HostId == wall.Id
            : e is Rebar r && r.GetHostId() == wall.Id)).Where(Mine).ToList();
    /// <summary>
    /// Expands each owned system into its generated bars or sheets, listing the system id first.
    /// </summary>
    public static IReadOnlyList<ElementId> OwnedWithBars(IEnumerable<Wall> walls) => walls
        .SelectMany(Owned).SelectMany(e => e is AreaReinforcement a ? a.GetRebarInSystemIds().Prepend(a.Id)
            : e is FabricArea f ? f.GetFabricSheetElementIds().Prepend(f.Id) : new[] { e.Id }).ToList();

    // ------ make ------
    public static (IReadOnlyList<ElementId> Made, IReadOnlyList<string> Notes) Make(Read read, WlPlan plan, WallRebarSettings s)
    {
        var doc = read.Wall.Document;
        // Notes begin with the plan's own notes, and creation failures are appended after them.
        var notes = new List<string>(plan.Notes);
        var made = new List<ElementId>();
        // Earlier output is deleted first so that a repeated run replaces the reinforcement
        // instead of stacking a second copy.
        var old = Owned(read.Wall).Select(e => e.Id).ToList();
        if (old.Count > 0) doc.Delete(old);
        SetCovers(read.Wall, s);
        foreach (var area in plan.Areas)
            if (area.Wire) MakeMesh(read, area, made, notes); else MakeArea(read, area, made, notes);
        foreach (var x in plan.Sets) MakeSet(read, x, made, notes);
        return (made, notes);
    }

    /// <summary>
    /// Outline points are (along, height) in mm and are placed at half the thickness, so the sketch
    /// lies in the wall's middle plane.
    /// </summary>
    private static List<XYZ> Boundary(Read read, WlArea area) => area.Outline
        .Select(p => World(read, new FrPt(p.X, read.Plan.Thickness / 2, p.Y))).ToList();

    private static void MakeArea(Read read, WlArea area, List<ElementId> made, List<string> notes)
    {
        var doc = read.Wall.Document;
        // An angle of zero or less means no hook.
        RebarHookType HookAt(double angle) => angle > 0 ? RevitBeamRebar.HookType(doc, angle) : null;
        // Top maps to the exterior face and bottom to the interior face; direction 1 is the major
        // layer and direction 2 the minor, which the last flag marks as true or false.
        var fields = new[] {
            (BuiltInParameter.REBAR_SYSTEM_ACTIVE_TOP_DIR_1,
             BuiltInParameter.REBAR_SYSTEM_BAR_TYPE_TOP_DIR_1,
             BuiltInParameter.REBAR_SYSTEM_SPACING_TOP_DIR_1,
             BuiltInParameter.REBAR_SYSTEM_HOOK_TYPE_TOP_DIR_1, area.ExtMajor, true),
            (BuiltInParameter.REBAR_SYSTEM_ACTIVE_TOP_DIR_2,
             BuiltInParameter.REBAR_SYSTEM_BAR_TYPE_TOP_DIR_2,
             BuiltInParameter.REBAR_SYSTEM_SPACING_TOP_DIR_2,
             BuiltInParameter.REBAR_SYSTEM_HOOK_TYPE_TOP_DIR_2, area.ExtMinor, false),
            (BuiltInParameter.REBAR_SYSTEM_ACTIVE_BOTTOM_DIR_1,
             BuiltInParameter.REBAR_SYSTEM_BAR_TYPE_BOTTOM_DIR_1,
             BuiltInParameter.REBAR_SYSTEM_SPACING_BOTTOM_DIR_1,
             BuiltInParameter.REBAR_SYSTEM_HOOK_TYPE_BOTTOM_DIR_1, area.IntMajor, true),
            (BuiltInParameter.REBAR_SYSTEM_ACTIVE_BOTTOM_DIR_2,
             BuiltInParameter.REBAR_SYSTEM_BAR_TYPE_BOTTOM_DIR_2,
             BuiltInParameter.REBAR_SYSTEM_SPACING_BOTTOM_DIR_2,
             BuiltInParameter.REBAR_SYSTEM_HOOK_TYPE_BOTTOM_DIR_2, area.IntMinor, false),
        };
        // The first present layer supplies the bar type the system is created with; with all four
        // layers absent nothing is made.
        var leader = fields.Select(x => x.Item5).FirstOrDefault(s => s != null);
        if (leader == null) return;
        var type = RevitFootingTemplates.BarType(doc, leader.Bar);
        if (type == null) { notes.Add($"ไม่มีเหล็ก {leader.Bar} ในไฟล์ — ข้ามตะแกรง"); return; }
        // The first area reinforcement type found is reused, and a default one is created only
        // when the model has none.
        var areaType = new FilteredElementCollector(doc).OfClass(typeof(AreaReinforcementType)).FirstElementId();
        if (areaType == ElementId.InvalidElementId) areaType = AreaReinforcementType.CreateDefaultAreaReinforcementType(doc);

        var pts = Boundary(read, area);
        var edges = new List<Curve>();
        // The modulo wrap closes the loop from the last point back to the first.
        for (int i = 0; i < pts.Count; i++) edges.Add(Line.CreateBound(pts[i], pts[(i + 1) % pts.Count]));
        var majorDir = area.MajorVertical ? XYZ.BasisZ : read.Along;
        AreaReinforcement reinforcement;
        try
        {
            reinforcement = AreaReinforcement.Create(doc, read.Wall, edges, majorDir, areaType, type.Id, ElementId.InvalidElementId);
        }
        catch (Exception ex) when (ex is Autodesk.Revit.Exceptions.ApplicationException or System.ArgumentException) { notes.Add("ตะแกรง: " + ex.Message); return; }
        foreach (var (location, barP, spacingP, hookP, bar, byLength) in fields)
        {
            // Each layer is switched on only when it has a bar; absent layers skip their type,
            // spacing and hook settings.
            reinforcement.get_Parameter(location)?.Set(bar != null ? 1 : 0);
            if (bar == null) continue;
            var t = RevitFootingTemplates.BarType(doc, bar.Bar);
            if (t != null) reinforcement.get_Parameter(barP)?.Set(t.Id);
            else notes.Add($"ไม่มีเหล็ก {bar.Bar} ในไฟล์ — ใช้ {type.Name}");
            reinforcement.get_Parameter(spacingP)?.Set(Ft(bar.Spacing));
            reinforcement.get_Parameter(hookP)?.Set(HookAt(bar.HookStart)?.Id ?? ElementId.InvalidElementId);
        }
        // Layers whose end hook differs from their start hook need per-edge overrides, because the
        // system-level hook parameter is set from HookStart alone.
        var w = fields.Where(f => f.Item5 is { HookEnd: var e } && e != f.Item5.HookStart).ToList();
        if (w.Count > 0)
        {
            var xs = reinforcement.GetBoundaryCurveIds().Select(doc.GetElement).OfType<AreaReinforcementCurve>().ToList();
            foreach (var e in xs)
            {
                var middle = e.Curve.Evaluate(0.5, true);
                var dir = (e.Curve.GetEndPoint(1) - e.Curve.GetEndPoint(0)).Normalize();
                bool tagged = false;
                foreach (var (_, _, _, hookEnd, bar, byLength) in w)
                {
                    // way is the direction the layer's bars run: vertical for the major layer when
                    // the major direction is vertical, otherwise along the wall.
                    var way = byLength == area.MajorVertical ? XYZ.BasisZ : read.Along;
                    // An edge receives the end hook only when it lies across the bars and its
                    // midpoint is within 5 mm of the farthest edge along way; for vertical bars
                    // that is the top edge.
                    if (Math.Abs(dir.DotProduct(way)) > 0.01
                        || middle.DotProduct(way) < xs.Max(x => x.Curve.Evaluate(0.5, true).DotProduct(way)) - Ft(5)) continue;
                    // The override flag is set once per edge, before any of its hook parameters
                    // are written.
                    if (!tagged) { e.get_Parameter(BuiltInParameter.REBAR_SYSTEM_OVERRIDE)?.Set(1); tagged = true; }
                    e.get_Parameter(hookEnd)?.Set(HookAt(bar.HookEnd)?.Id ?? ElementId.InvalidElementId);
                }
            }
        }
        // A positive MiddleLift is converted from mm to an additional top offset.
        if (area.MiddleLift > 0) reinforcement.get_Parameter(BuiltInParameter.REBAR_SYSTEM_ADDL_TOP_OFFSET)?.Set(Ft(area.MiddleLift));
        Mark(reinforcement, area.Mark, "mesh", read);
        made.Add(reinforcement.Id);
    }

    /// <summary>
    /// One fabric area is made per face, exterior from ExtMajor and interior from IntMajor, and
    /// each face is tried separately so a failure on one still lets the other be created.
    /// </summary>
    private static void MakeMesh(Read read, WlArea area, List<ElementId> made, List<string> notes)
    {
        var doc = read.Wall.Document;
        var pts = Boundary(read, area);
        var horizontal = area.MajorVertical ? XYZ.BasisZ : read.Along;
        foreach (var (bar, location) in new[] { (area.ExtMajor, FabricLocation.TopOrExterior), (area.IntMajor, FabricLocation.BottomOrInterior) })
        {
            if (bar == null) continue;
            try
            {
                var loop = new CurveLoop();
                for (int i = 0; i < pts.Count; i++) loop.Append(Line.CreateBound(pts[i], pts[(i + 1) % pts.Count]));
                var fabric = FabricArea.Create(doc, read.Wall, new List<CurveLoop> { loop }, horizontal, pts[0],
                    FabricAreaType.CreateDefaultFabricAreaType(doc), RevitSlabRebar.SheetType(doc, bar.Bar.D, bar.Spacing).Id);
                // FabricLocation places the sheets against the exterior or the interior face.
                fabric.FabricLocation = location;
                if (area.MiddleLift > 0) fabric.get_Parameter(BuiltInParameter.FABRIC_PARAM_COVER_OFFSET)?.Set(Ft(area.MiddleLift));
                Mark(fabric, area.Mark, location == FabricLocation.TopOrExterior ? "mesh-ext" : "mesh-int", read);
                made.Add(fabric.Id);
            }
            catch (Exception ex) when (ex is Autodesk.Revit.Exceptions.ApplicationException or System.ArgumentException) { notes.Add("ไวร์เมช: " + ex.Message); }
        }
    }

    private static void MakeSet(Read read, WlSet set, List<ElementId> made, List<string> notes)
    {
        var doc = read.Wall.Document;
        RebarHookType HookAt(double angle) => angle > 0 ? RevitBeamRebar.HookType(doc, angle) : null;
        var path = set.Path.Select(p => World(read, p)).ToList();
        var segments = new List<Curve>();
        // Segments of 5 mm or less are dropped so repeated path points never produce zero-length
        // lines.
        for (int i = 0; i + 1 < path.Count; i++)
            if (path[i].DistanceTo(path[i + 1]) > Ft(5)) segments.Add(Line.CreateBound(path[i], path[i + 1]));
        if (segments.Count == 0) return;
        var step = Vector(read, set.Step);
        // The bar plane follows the first path segment unless the path ends where it starts, in
        // which case the wall direction is used.
        var along0 = (path[path.Count - 1] - path[0]).GetLength() > 1e-6 ? (path[1] - path[0]).Normalize() : read.Along;
        // The step direction becomes the bar-plane normal when it is perpendicular to that segment
        // within 0.01; otherwise the cross product with Out is used, falling back to Out itself.
        var normal = step.GetLength() > 1e-9 && Math.Abs(step.Normalize().DotProduct(along0)) < 0.01 ? step.Normalize()
            : (along0.CrossProduct(read.Out).GetLength() > 1e-6 ? along0.CrossProduct(read.Out).Normalize() : read.Out);
        try
        {
            var type = RevitFootingTemplates.BarType(doc, set.Bar);
            if (type == null) { notes.Add($"ไม่มีเหล็ก {set.Bar} ในไฟล์ — ข้าม {Role(set.Role)}"); return; }
            var bar = Rebar.CreateFromCurves(doc, RebarStyle.Standard, type,
                HookAt(set.HookStart), HookAt(set.HookEnd),
                read.Wall, normal, segments, RebarHookOrientation.Left, RebarHookOrientation.Left, true, true);
            if (set.Count > 1 && step.GetLength() > 1e-9)
                bar.GetShapeDrivenAccessor().SetLayoutAsNumberWithSpacing(set.Count, step.GetLength(), step.DotProduct(normal) > 0, true, true);
            Mark(bar, set.Mark, set.Role, read);
            made.Add(bar.Id);
        }
        catch (Exception ex) when (ex is Autodesk.Revit.Exceptions.ApplicationException or System.ArgumentException) { notes.Add(Role(set.Role) + ": " + ex.Message); }
    }

    /// <summary>
    /// Maps role keys to display labels for notes, passing unknown roles through unchanged.
    /// </summary>
    public static string Role(string role) => role switch
    {
        "edge" => "เหล็กขอบช่องเปิด",
        "diagonal" => "เหล็กกันร้าว",
        "opening-u" => "เหล็ก U ช่องเปิด",
        "wall-u" => "เหล็ก U ขอบผนัง",
        _ => role,
    };

    private static void Mark(Element e, string mark, string role, Read read)
    {
        // The mark goes to both number parameters, and whichever the element lacks is skipped by
        // the null check.
        e.get_Parameter(BuiltInParameter.DOOR_NUMBER)?.Set(mark);
        e.get_Parameter(BuiltInParameter.REBAR_NUMBER)?.Set(mark);
        // This record, with purpose "wall-rebar" and the host wall's UniqueId, is what Mine and
        // Owned look for on later runs.
        ManagedElementStorage.Write(e, new ManagedElementRecord(
            KhElementIds.New(), e.UniqueId, "wall-rebar", role, read.Wall.UniqueId, null));
    }

    /// <summary>Covers by name from the model — set once per host.</summary>
    public static void SetCovers(Wall wall, WallRebarSettings s)
    {
        // Cover types are matched by name; a null or unknown name leaves that wall parameter
        // unchanged, and read-only parameters are skipped.
        var types = new FilteredElementCollector(wall.Document).OfClass(typeof(RebarCoverType)).Cast<RebarCoverType>().ToList();
        void set(BuiltInParameter p, string name)
        {
            if (name == null) return;
            var c = types.FirstOrDefault(t => t.Name == name); if (c == null) return;
            var param = wall.get_Parameter(p);
            if (param != null && !param.IsReadOnly) param.Set(c.Id);
        }
        set(BuiltInParameter.CLEAR_COVER_EXTERIOR, s.CoverExterior);
        set(BuiltInParameter.CLEAR_COVER_INTERIOR, s.CoverInterior);
    }

    /// <summary>The same view set-up the slab tool uses.</summary>
    public static void Unobscure(View view, IEnumerable<ElementId> made) => RevitSlabRebar.Unobscure(view, made);

    /// <summary>
    /// Nothing is painted when the view forbids overrides; without a solid fill pattern, only the
    /// pattern colours are set.
    /// </summary>
    public static void Paint(View view, IEnumerable<ElementId> made, Func<string, (byte R, byte G, byte B)> colourOf)
    {
        if (!view.AreGraphicsOverridesAllowed()) return;
        var doc = view.Document;
        var solid = new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>()
            .FirstOrDefault(f => f.GetFillPattern().IsSolidFill);
        OverrideGraphicSettings Look(string key)
        {
            var (r, g, b) = colourOf(key);
            var c = new Color(r, g, b);
            var settings = new OverrideGraphicSettings()
                .SetSurfaceForegroundPatternColor(c).SetCutForegroundPatternColor(c);
            if (solid != null) settings.SetSurfaceForegroundPatternId(solid.Id).SetCutForegroundPatternId(solid.Id);
            return settings;
        }
        foreach (var id in made)
        {
            switch (doc.GetElement(id))
            {
                // Fabric sheets always take the "vertical" colour.
                case FabricArea f:
                    foreach (var sheetId in f.GetFabricSheetElementIds()) view.SetElementOverrides(sheetId, Look("vertical"));
                    break;
                case Rebar r when ManagedElementStorage.Read(r) is { } mark:
                    view.SetElementOverrides(r.Id, Look(mark.Side ?? ""));
                    break;
                case AreaReinforcement a:
                    foreach (var barId in a.GetRebarInSystemIds())
                        if (doc.GetElement(barId) is RebarInSystem bar)
                        {
                            // Hooks and bend radii are left out of the centerline, so the longest
                            // straight run decides the bar's direction.
                            var line = bar.GetCenterlineCurves(false, true, true).OrderByDescending(c => c.Length).FirstOrDefault();
                            if (line != null)
                            {
                                // A bar whose longest run has |Z| above 0.7, steeper than about 44
                                // degrees, counts as vertical.
                                bool v = Math.Abs((line.GetEndPoint(1) - line.GetEndPoint(0)).Normalize().Z) > 0.7;
                                view.SetElementOverrides(barId, Look(v ? "vertical" : "horizontal"));
                            }
                        }
                    break;
            }
        }
    }
}
