using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI.Selection;
using Obtalix.Core.Dimensions;
using Obtalix.Core.Rebar;

namespace Obtalix.Revit.Adapter;

/// <summary>Slab rebar. Reads a floor's top face once into its own plan frame and works in
/// millimetres from there (Revit lengths are in feet): areas become Area Reinforcement (or Fabric
/// Area for wire mesh), the planner's line bars become Rebar.</summary>
public static class RevitSlabRebar
{
    private static double Mm(double feet) => feet * 304.8;
    private static double Ft(double mm) => mm / 304.8;

    /// <summary>A floor, read once. The frame's origin is the outline's lowest corner in the frame
    /// on the top face, x along the outline's longest edge; plan points are mm in that frame.</summary>
    public sealed record Read(Floor Floor, Transform Frame, IReadOnlyList<SbPt> Outline,
        IReadOnlyList<IReadOnlyList<SbPt>> Holes, IReadOnlyList<SbBeam> Beams, IReadOnlyList<SbBay> Bays,
        double Thickness, double CoverTop, double CoverBottom, double CoverSide, double Elevation, string Title);

    public sealed class FloorsOnly : ISelectionFilter
    {
        public bool AllowElement(Element e) => e is Floor;
        public bool AllowReference(Reference r, XYZ p) => false;
    }

    public static Read? ReadFloor(Floor floor)
    {
        var doc = floor.Document;
        var top = HostObjectUtils.GetTopFaces(floor).Select(floor.GetGeometryObjectFromReference).OfType<PlanarFace>()
            .OrderByDescending(f => f.Area).FirstOrDefault();
        if (top is null) return null;
        // The longest loop of the top face is the outline; the others are its openings.
        var loops = top.GetEdgesAsCurveLoops().OrderByDescending(l => l.GetExactLength()).ToList();
        if (loops.Count == 0) return null;
        static List<XYZ> Corners(CurveLoop loop) => loop.SelectMany(c => c.Tessellate().SkipLast(1)).ToList();
        var outer = Corners(loops[0]);
        if (outer.Count < 3) return null;
        // x runs along the longest straight edge, so the beams under a plain slab lie along x or y.
        var longest = loops[0].OfType<Line>().OrderByDescending(l => l.Length).FirstOrDefault();
        var x = longest is null ? XYZ.BasisX : new XYZ(longest.Direction.X, longest.Direction.Y, 0).Normalize();
        var y = XYZ.BasisZ.CrossProduct(x);
        double z = outer.Max(p => p.Z);
        var frame = Transform.Identity;
        frame.Origin = x * outer.Min(p => p.DotProduct(x)) + y * outer.Min(p => p.DotProduct(y)) + XYZ.BasisZ * z;
        frame.BasisX = x; frame.BasisY = y; frame.BasisZ = XYZ.BasisZ;
        SbPt Local(XYZ p) => new(Math.Round(Mm((p - frame.Origin).DotProduct(x)), 1), Math.Round(Mm((p - frame.Origin).DotProduct(y)), 1));
        var outline = outer.Select(Local).ToList();
        var holes = loops.Skip(1).Select(l => (IReadOnlyList<SbPt>)Corners(l).Select(Local).ToList()).Where(h => h.Count >= 3).ToList();

        var box = floor.get_BoundingBox(null);
        double thickness = floor.get_Parameter(BuiltInParameter.FLOOR_ATTR_THICKNESS_PARAM)?.AsDouble() is > 0 and var t
            ? Mm(t) : box is null ? 0 : Mm(box.Max.Z - box.Min.Z);
        thickness = Math.Round(thickness, 1);

        // Beams whose top meets the slab (within its thickness and 50 mm) and whose box overlaps it in plan.
        var beams = new List<SbBeam>();
        if (box is not null)
            foreach (var beam in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_StructuralFraming)
                         .WhereElementIsNotElementType().OfType<FamilyInstance>())
            {
                if (beam.Location is not LocationCurve { Curve: Line line } || beam.get_BoundingBox(null) is not { } bb) continue;
                if (bb.Max.X < box.Min.X || bb.Min.X > box.Max.X || bb.Max.Y < box.Min.Y || bb.Min.Y > box.Max.Y) continue;
                if (bb.Max.Z < z - Ft(thickness + 50) || bb.Max.Z > z + Ft(50)) continue;
                var dir = new XYZ(line.Direction.X, line.Direction.Y, 0);
                // A vertical or near-vertical member has no plan run and is no slab support.
                if (dir.GetLength() < 1e-6) continue;
                var across = XYZ.BasisZ.CrossProduct(dir.Normalize());
                var pts = Points(beam);
                if (pts.Count == 0) continue;
                double lo = pts.Min(p => p.DotProduct(across)), hi = pts.Max(p => p.DotProduct(across));
                // The axis keeps the location line's ends but sits in the middle of the real width,
                // so an off-centre location line still reads right.
                XYZ Centred(XYZ p) => p + across * ((lo + hi) / 2 - p.DotProduct(across));
                beams.Add(new SbBeam(Local(Centred(line.GetEndPoint(0))), Local(Centred(line.GetEndPoint(1))),
                    Math.Round(Mm(hi - lo), 1), Math.Round(Mm(pts.Max(p => p.Z) - pts.Min(p => p.Z)), 1)));
            }
        var bays = SlabBays.Of(outline, beams);
        var title = $"{floor.FloorType.Name} · หนา {thickness:0} มม.";
        return new Read(floor, frame, outline, holes, beams, bays, thickness,
            Cover(floor, BuiltInParameter.CLEAR_COVER_TOP), Cover(floor, BuiltInParameter.CLEAR_COVER_BOTTOM),
            Cover(floor, BuiltInParameter.CLEAR_COVER_OTHER), z, title);
    }

    private static List<XYZ> Points(Element e)
    {
        var list = new List<XYZ>();
        void Collect(GeometryElement? ge)
        {
            foreach (var g in (IEnumerable<GeometryObject>?)ge ?? Enumerable.Empty<GeometryObject>())
            {
                if (g is Solid solid && solid.Volume > 1e-6)
                    list.AddRange(solid.Edges.Cast<Edge>().SelectMany(x => x.Tessellate()));
                else if (g is GeometryInstance gi)
                    Collect(gi.GetInstanceGeometry());
            }
        }
        Collect(e.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine }));
        return list;
    }

    private static double Cover(Element host, BuiltInParameter p)
        => host.get_Parameter(p)?.AsElementId() is { } id && host.Document.GetElement(id) is RebarCoverType t
            ? Math.Round(Mm(t.CoverDistance), 1) : 25;

    /// <summary>A plan point of the floor (mm) at the given height (feet).</summary>
    public static XYZ World(Read read, SbPt p, double z)
    {
        var w = read.Frame.OfPoint(new XYZ(Ft(p.X), Ft(p.Y), 0));
        return new XYZ(w.X, w.Y, z);
    }

    // ------ ownership ------ (only rows marked "slab-rebar")
    private static bool Mine(Element e) => ManagedElementStorage.Read(e) is { Purpose: "slab-rebar" };

    public static IReadOnlyList<AreaReinforcement> Owned(Floor floor) => new FilteredElementCollector(floor.Document)
        .OfClass(typeof(AreaReinforcement)).Cast<AreaReinforcement>().Where(a => a.GetHostId() == floor.Id && Mine(a)).ToList();

    /// <summary>The line bars (corners, openings) this tool drew on the floor.</summary>
    public static IReadOnlyList<Rebar> OwnedPaths(Floor floor)
        => (RebarHostData.GetRebarHostData(floor)?.GetRebarsInHost() ?? new List<Rebar>()).Where(Mine).ToList();

    public static IReadOnlyList<FabricArea> OwnedMesh(Floor floor) => new FilteredElementCollector(floor.Document)
        .OfClass(typeof(FabricArea)).Cast<FabricArea>().Where(f => f.HostId == floor.Id && Mine(f)).ToList();

    public static IReadOnlyList<ElementId> OwnedWithBars(IEnumerable<Floor> floors) => floors
        .SelectMany(f => Owned(f).Cast<Element>().Concat(OwnedPaths(f)).Concat(OwnedMesh(f)))
        .SelectMany(e => e is AreaReinforcement a ? a.GetRebarInSystemIds().Prepend(a.Id)
            : e is FabricArea f ? f.GetFabricSheetElementIds().Prepend(f.Id) : new[] { e.Id }).ToList();

    // ------ make ------
    public static (IReadOnlyList<ElementId> Made, IReadOnlyList<string> Notes) Make(Read read, SbPlan plan, SlabRebarSettings s)
    {
        var doc = read.Floor.Document;
        var notes = new List<string>(plan.Notes);
        var made = new List<ElementId>();
        // Earlier owned elements are deleted first, so a rerun replaces the result.
        var old = Owned(read.Floor).Select(e => e.Id).Concat(OwnedPaths(read.Floor).Select(e => e.Id))
            .Concat(OwnedMesh(read.Floor).Select(e => e.Id)).ToList();
        if (old.Count > 0) doc.Delete(old);
        // Covers are set before creation, and read back, so the new bars lie inside them.
        SetCovers(read.Floor, s);
        read = read with { CoverTop = Cover(read.Floor, BuiltInParameter.CLEAR_COVER_TOP),
                           CoverBottom = Cover(read.Floor, BuiltInParameter.CLEAR_COVER_BOTTOM) };
        foreach (var area in plan.Areas) MakeArea(read, area, made, notes);
        foreach (var line in plan.Bars) MakeLine(read, line, made, notes);
        return (made, notes);
    }

    private static void SetCovers(Floor floor, SlabRebarSettings s)
    {
        var types = new FilteredElementCollector(floor.Document).OfClass(typeof(RebarCoverType)).Cast<RebarCoverType>().ToList();
        foreach (var (p, name) in new[] { (BuiltInParameter.CLEAR_COVER_TOP, s.CoverTop), (BuiltInParameter.CLEAR_COVER_BOTTOM, s.CoverBottom) })
        {
            // A null or unknown name, or a read-only cover, leaves that face as it is.
            if (name is null || types.FirstOrDefault(t => t.Name == name) is not { } type) continue;
            if (floor.get_Parameter(p) is { IsReadOnly: false } param) param.Set(type.Id);
        }
    }

    private static List<XYZ> Boundary(Read read, IReadOnlyList<SbPt> outline)
        => outline.Select(p => World(read, p, read.Elevation)).ToList();

    private static void MakeArea(Read read, SbArea area, List<ElementId> made, List<string> notes)
    {
        var doc = read.Floor.Document;
        // Wire-mesh levels are one fabric sheet each; the bar levels left go into one area.
        if (area.WireBottom && area.BottomMajor is { } wb) MakeMesh(read, area, wb, FabricLocation.BottomOrInterior, made, notes);
        if (area.WireTop && area.TopMajor is { } wt) MakeMesh(read, area, wt, FabricLocation.TopOrExterior, made, notes);
        SbLayer? bottomX = area.WireBottom ? null : area.MajorAlongX ? area.BottomMajor : area.BottomMinor;
        SbLayer? bottomY = area.WireBottom ? null : area.MajorAlongX ? area.BottomMinor : area.BottomMajor;
        SbLayer? topX = area.WireTop ? null : area.MajorAlongX ? area.TopMajor : area.TopMinor;
        SbLayer? topY = area.WireTop ? null : area.MajorAlongX ? area.TopMinor : area.TopMajor;
        RebarHookType? HookAt(double angle) => angle > 0 ? RevitBeamRebar.HookType(doc, angle) : null;
        // Direction 1 of every area is the floor's x, so direction 2 is its y.
        var fields = new[] {
            (BuiltInParameter.REBAR_SYSTEM_ACTIVE_TOP_DIR_1, BuiltInParameter.REBAR_SYSTEM_BAR_TYPE_TOP_DIR_1,
             BuiltInParameter.REBAR_SYSTEM_SPACING_TOP_DIR_1, BuiltInParameter.REBAR_SYSTEM_HOOK_TYPE_TOP_DIR_1, topX),
            (BuiltInParameter.REBAR_SYSTEM_ACTIVE_TOP_DIR_2, BuiltInParameter.REBAR_SYSTEM_BAR_TYPE_TOP_DIR_2,
             BuiltInParameter.REBAR_SYSTEM_SPACING_TOP_DIR_2, BuiltInParameter.REBAR_SYSTEM_HOOK_TYPE_TOP_DIR_2, topY),
            (BuiltInParameter.REBAR_SYSTEM_ACTIVE_BOTTOM_DIR_1, BuiltInParameter.REBAR_SYSTEM_BAR_TYPE_BOTTOM_DIR_1,
             BuiltInParameter.REBAR_SYSTEM_SPACING_BOTTOM_DIR_1, BuiltInParameter.REBAR_SYSTEM_HOOK_TYPE_BOTTOM_DIR_1, bottomX),
            (BuiltInParameter.REBAR_SYSTEM_ACTIVE_BOTTOM_DIR_2, BuiltInParameter.REBAR_SYSTEM_BAR_TYPE_BOTTOM_DIR_2,
             BuiltInParameter.REBAR_SYSTEM_SPACING_BOTTOM_DIR_2, BuiltInParameter.REBAR_SYSTEM_HOOK_TYPE_BOTTOM_DIR_2, bottomY),
        };
        // The first layer in use gives the bar type creation needs; with none, no area is made.
        var leader = fields.Select(f => f.Item5).FirstOrDefault(l => l is not null);
        if (leader is null) return;
        var type = RevitFootingTemplates.BarType(doc, leader.Bar);
        if (type is null) { notes.Add($"ไม่มีเหล็ก {leader.Bar} ในไฟล์ — ข้ามช่อง {area.Bay}"); return; }
        var areaType = new FilteredElementCollector(doc).OfClass(typeof(AreaReinforcementType)).FirstElementId();
        if (areaType == ElementId.InvalidElementId) areaType = AreaReinforcementType.CreateDefaultAreaReinforcementType(doc);
        var pts = Boundary(read, area.Outline);
        var edges = new List<Curve>();
        for (int i = 0; i < pts.Count; i++) edges.Add(Line.CreateBound(pts[i], pts[(i + 1) % pts.Count]));
        AreaReinforcement reinforcement;
        try
        {
            reinforcement = AreaReinforcement.Create(doc, read.Floor, edges, read.Frame.BasisX, areaType, type.Id, ElementId.InvalidElementId);
        }
        catch (Exception ex) when (ex is Autodesk.Revit.Exceptions.ApplicationException or System.ArgumentException)
        { notes.Add($"ช่อง {area.Bay}: " + ex.Message); return; }
        foreach (var (active, barP, spacingP, hookP, layer) in fields)
        {
            // Every layer's flag is written, so layers the plan leaves empty are switched off.
            reinforcement.get_Parameter(active)?.Set(layer is not null ? 1 : 0);
            if (layer is null) continue;
            var t = RevitFootingTemplates.BarType(doc, layer.Bar);
            if (t is not null) reinforcement.get_Parameter(barP)?.Set(t.Id);
            else notes.Add($"ไม่มีเหล็ก {layer.Bar} ในไฟล์ — ใช้ {type.Name}");
            reinforcement.get_Parameter(spacingP)?.Set(Ft(layer.Spacing));
            reinforcement.get_Parameter(hookP)?.Set(HookAt(Math.Max(layer.HookStart, layer.HookEnd))?.Id ?? ElementId.InvalidElementId);
        }
        // A mesh placed in the middle of a topping is lifted off the bottom cover.
        if (area.MeshAt == SbLevel.Middle && (bottomX ?? bottomY) is { } lifted)
            reinforcement.get_Parameter(BuiltInParameter.REBAR_SYSTEM_ADDL_BOTTOM_OFFSET)?.Set(Ft(SlabRebarPlanner.MiddleLift(
                read.Thickness, read.CoverBottom, (bottomX ?? lifted).Bar.D, (bottomY ?? lifted).Bar.D)));
        Mark(reinforcement, area.Mark, area.Role, area.MajorAlongX ? "x" : "y", read);
        made.Add(reinforcement.Id);
    }

    private static void MakeMesh(Read read, SbArea area, SbLayer wire, FabricLocation location, List<ElementId> made, List<string> notes)
    {
        var doc = read.Floor.Document;
        var pts = Boundary(read, area.Outline);
        try
        {
            var loop = new CurveLoop();
            for (int i = 0; i < pts.Count; i++) loop.Append(Line.CreateBound(pts[i], pts[(i + 1) % pts.Count]));
            var areaType = new FilteredElementCollector(doc).OfClass(typeof(FabricAreaType)).FirstElementId();
            if (areaType == ElementId.InvalidElementId) areaType = FabricAreaType.CreateDefaultFabricAreaType(doc);
            var fabric = FabricArea.Create(doc, read.Floor, new List<CurveLoop> { loop },
                area.MajorAlongX ? read.Frame.BasisX : read.Frame.BasisY, pts[0], areaType, SheetType(doc, wire.Bar.D, wire.Spacing).Id);
            fabric.FabricLocation = location;
            if (area.MeshAt == SbLevel.Middle)
                fabric.get_Parameter(BuiltInParameter.FABRIC_PARAM_COVER_OFFSET)?.Set(Ft(SlabRebarPlanner.MiddleLift(
                    read.Thickness, read.CoverBottom, wire.Bar.D, wire.Bar.D)));
            Mark(fabric, area.Mark, location == FabricLocation.TopOrExterior ? "mesh-top" : "mesh-bottom", null, read);
            made.Add(fabric.Id);
        }
        catch (Exception ex) when (ex is Autodesk.Revit.Exceptions.ApplicationException or System.ArgumentException)
        { notes.Add("ไวร์เมช: " + ex.Message); }
    }

    /// <summary>A line bar: A→B at its layer under the cover, N bars the step apart, hooks turned
    /// into the slab.</summary>
    private static void MakeLine(Read read, SbLine line, List<ElementId> made, List<string> notes)
    {
        var doc = read.Floor.Document;
        var type = RevitFootingTemplates.BarType(doc, line.Bar);
        if (type is null) { notes.Add($"ไม่มีเหล็ก {line.Bar} ในไฟล์ — ข้าม {Role(line.Role)}"); return; }
        double z = read.Elevation - Ft(line.Top ? read.CoverTop + line.Bar.D / 2 : read.Thickness - read.CoverBottom - line.Bar.D / 2);
        XYZ a = World(read, line.A, z), b = World(read, line.B, z);
        if (a.DistanceTo(b) <= Ft(5)) return;
        var way = (b - a).Normalize();
        var normal = XYZ.BasisZ.CrossProduct(way);
        var step = read.Frame.OfVector(new XYZ(Ft(line.Step.X), Ft(line.Step.Y), 0));
        // A top bar hooks down into the slab, a bottom bar up.
        var want = line.Top ? -XYZ.BasisZ : XYZ.BasisZ;
        RebarHookOrientation Side(XYZ along) => want.DotProduct(normal.CrossProduct(along)) > 0
            ? RebarHookOrientation.Left : RebarHookOrientation.Right;
        RebarHookType? HookAt(double angle) => angle > 0 ? RevitBeamRebar.HookType(doc, angle) : null;
        try
        {
            var bar = Rebar.CreateFromCurves(doc, RebarStyle.Standard, type, HookAt(line.HookStart), HookAt(line.HookEnd),
                read.Floor, normal, new List<Curve> { Line.CreateBound(a, b) }, Side(way), Side(way), true, true);
            if (line.Count > 1 && step.GetLength() > 1e-9)
                bar.GetShapeDrivenAccessor().SetLayoutAsNumberWithSpacing(line.Count, step.GetLength(), step.DotProduct(normal) > 0, true, true);
            bar.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.Set(Role(line.Role));
            Mark(bar, line.Mark, line.Top ? "top" : "bottom", line.Role, read);
            made.Add(bar.Id);
        }
        catch (Exception ex) when (ex is Autodesk.Revit.Exceptions.ApplicationException or System.ArgumentException)
        { notes.Add(Role(line.Role) + ": " + ex.Message); }
    }

    private static string Role(string role) => role switch
    {
        "corner" => "เหล็กเสริมมุม",
        "opening" => "เหล็กรอบช่องเปิด",
        "opening-diagonal" => "เหล็กทแยงมุมช่องเปิด",
        _ => role,
    };

    private static void Mark(Element e, string mark, string side, string? detail, Read read)
    {
        // The type's mark is what a floor without a mark of its own is listed under.
        e.get_Parameter(BuiltInParameter.ARRAY_MARK)?.Set(mark);
        ManagedElementStorage.Write(e, new ManagedElementRecord(
            KhElementIds.New(), e.UniqueId, "slab-rebar", side, read.Floor.UniqueId, detail));
    }

    /// <summary>The fabric sheet type of this wire and grid: the one of that name in the file, else
    /// a new one with a wire type of that diameter.</summary>
    public static FabricSheetType SheetType(Document doc, double d, double spacing)
    {
        var name = $"W{d:0.#}@{spacing:0}";
        if (new FilteredElementCollector(doc).OfClass(typeof(FabricSheetType)).Cast<FabricSheetType>()
                .FirstOrDefault(t => t.Name == name) is { } known) return known;
        var wire = new FilteredElementCollector(doc).OfClass(typeof(FabricWireType)).Cast<FabricWireType>()
            .FirstOrDefault(w => Math.Abs(Mm(w.WireDiameter) - d) < .05);
        if (wire is null)
        {
            wire = (FabricWireType)doc.GetElement(FabricWireType.CreateDefaultFabricWireType(doc));
            wire.WireDiameter = Ft(d);
            // Renaming can fail when the name is taken; the wire keeps its default name then.
            try { wire.Name = $"W{d:0.#}"; } catch (Autodesk.Revit.Exceptions.ArgumentException) { }
        }
        var sheet = (FabricSheetType)doc.GetElement(FabricSheetType.CreateDefaultFabricSheetType(doc));
        try { sheet.Name = name; } catch (Autodesk.Revit.Exceptions.ArgumentException) { }
        sheet.MajorDirectionWireType = wire.Id;
        sheet.MinorDirectionWireType = wire.Id;
        sheet.MajorSpacing = Ft(spacing);
        sheet.MinorSpacing = Ft(spacing);
        return sheet;
    }

    /// <summary>Bars inside a host are hidden by its concrete: show the new ones through it in this view.</summary>
    public static void Unobscure(View view, IEnumerable<ElementId> made)
    {
        var doc = view.Document;
        foreach (var id in made)
            switch (doc.GetElement(id))
            {
                case Rebar r:
                    r.SetUnobscuredInView(view, true);
                    break;
                case AreaReinforcement a:
                    foreach (var bar in a.GetRebarInSystemIds().Select(doc.GetElement).OfType<RebarInSystem>())
                        bar.SetUnobscuredInView(view, true);
                    break;
            }
    }

    /// <summary>Colours the new reinforcement by layer: bottom, bottom minor, top, top minor.</summary>
    public static void Paint(View view, IEnumerable<ElementId> made, IReadOnlyList<(byte R, byte G, byte B)> colours)
    {
        // Views that refuse overrides are left untouched.
        if (!view.AreGraphicsOverridesAllowed() || colours.Count < 4) return;
        var doc = view.Document;
        var solid = new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>()
            .FirstOrDefault(f => f.GetFillPattern().IsSolidFill);
        OverrideGraphicSettings Look(int layer)
        {
            var (r, g, b) = colours[layer];
            var c = new Color(r, g, b);
            var o = new OverrideGraphicSettings().SetSurfaceForegroundPatternColor(c).SetCutForegroundPatternColor(c)
                .SetProjectionLineColor(c);
            if (solid is not null) o.SetSurfaceForegroundPatternId(solid.Id).SetCutForegroundPatternId(solid.Id);
            return o;
        }
        foreach (var id in made)
            switch (doc.GetElement(id))
            {
                case AreaReinforcement a when ManagedElementStorage.Read(a) is { } mark:
                    var host = doc.GetElement(a.GetHostId())?.get_BoundingBox(null);
                    double mid = host is null ? 0 : (host.Min.Z + host.Max.Z) / 2;
                    foreach (var bar in a.GetRebarInSystemIds().Select(doc.GetElement).OfType<RebarInSystem>())
                    {
                        // The longest centreline segment gives the bar's direction and height.
                        var line = bar.GetCenterlineCurves(false, true, true).OrderByDescending(c => c.Length).FirstOrDefault();
                        if (line is null) continue;
                        var p0 = line.GetEndPoint(0);
                        bool alongX = Math.Abs((line.GetEndPoint(1) - p0).Normalize().DotProduct(a.Direction)) > 0.7;
                        bool major = alongX == (mark.Detail == "x");
                        view.SetElementOverrides(bar.Id, Look((p0.Z > mid ? 2 : 0) + (major ? 0 : 1)));
                    }
                    break;
                case Rebar r when ManagedElementStorage.Read(r) is { } mark:
                    view.SetElementOverrides(r.Id, Look(mark.Side == "top" ? 2 : 0));
                    break;
                case FabricArea f:
                    foreach (var sheetId in f.GetFabricSheetElementIds())
                        view.SetElementOverrides(sheetId, Look(f.FabricLocation == FabricLocation.TopOrExterior ? 2 : 0));
                    break;
            }
    }
}
