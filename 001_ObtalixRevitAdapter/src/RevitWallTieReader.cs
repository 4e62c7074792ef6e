using Autodesk.Revit.DB;
using Autodesk.Revit.DB.IFC;
using Obtalix.Core.Dimensions;
using Obtalix.Core.Naming;
using Obtalix.Core.WallTies;

namespace Obtalix.Revit.Adapter;

/// <summary>Reads the project's walls for the wall-tie tool. No transaction.</summary>
public static class RevitWallTieReader
{
    public const string BeamFamily = "TieBeam(คานเอ็น)";
    public const string ColumnFamily = "TieColumn(เสาเอ็น)";

    /// <summary>True for a wall-tie family.</summary>
    public static bool IsTie(string family) => LorrivanNames.Is(family, BeamFamily) || LorrivanNames.Is(family, ColumnFamily);

    public static WallTieScan Read(Document document)
    {
        var walls = new List<TieWall>();
        var skipped = new List<TieSkipped>();
        foreach (var wall in new FilteredElementCollector(document).OfClass(typeof(Wall)).Cast<Wall>())
        {
            var name = $"{wall.WallType.Name} · {wall.Id}";
            if (wall.WallType.Kind == WallKind.Curtain) { skipped.Add(new(name, "Curtain Wall")); continue; }
            if (wall.WallType.Kind == WallKind.Stacked) { skipped.Add(new(name, "Stacked Wall")); continue; }
            // The reason text says 50 mm while the test accepts 49.5 mm and up, so a wall that
            // rounds to 50 mm still qualifies.
            if (!ThickEnough(wall)) { skipped.Add(new(name, $"บางกว่า {50d:0} มม.")); continue; }
            if (wall.Location is not LocationCurve { Curve: Line line }) { skipped.Add(new(name, "ผนังโค้ง")); continue; }

            var structure = wall.WallType.GetCompoundStructure();
            if (structure is null) { skipped.Add(new(name, "อ่านชั้นผนังไม่ได้")); continue; }

            var first = structure.GetFirstCoreLayerIndex();
            var last = structure.GetLastCoreLayerIndex();
            // Core thickness is the sum of the layers from the first to the last core index; a
            // negative first index means no core, giving zero, which is then skipped.
            var core = first < 0 ? 0 : structure.GetLayers().Skip(first).Take(last - first + 1).Sum(l => l.Width);
            if (core <= 0) { skipped.Add(new(name, "ผนังไม่มีชั้นหลัก")); continue; }

            var box = wall.get_BoundingBox(null);
            if (box is null) { skipped.Add(new(name, "อ่านขนาดผนังไม่ได้")); continue; }

            walls.Add(Read(document, wall, line, structure, core, box));
        }

        // Walls inside linked models are never read; their presence is reported once as a single
        // skipped entry with the link count.
        var links = new FilteredElementCollector(document).OfClass(typeof(RevitLinkInstance)).GetElementCount();
        if (links > 0) skipped.Add(new($"Linked Model {links} ไฟล์", "ไม่อ่านผนังในไฟล์ลิงก์"));

        return new WallTieScan(walls, skipped, Existing(document));
    }

    /// <summary>One wall, read: its straight run along the location curve, the tie line placed across the
    /// wall at the middle of the core, and the door and window openings cut into it.</summary>
    private static TieWall Read(Document document, Wall wall, Line line, CompoundStructure structure,
                                double core, BoundingBoxXYZ box)
    {
        var start = line.GetEndPoint(0);
        var end = line.GetEndPoint(1);
        var along = (end - start).Normalize();

        var finish = structure.GetLayers().Take(Math.Max(0, structure.GetFirstCoreLayerIndex())).Sum(l => l.Width);
        var across = wall.Orientation * structure.GetOffsetForLocationLine(WallLocationLine.CoreCenterline);

        // With a planar, vertical exterior face, the tie line is measured from that face: inward past the
        // finish layers and half the core.
        var finished = HostObjectUtils.GetSideFaces(wall, ShellLayerType.Exterior).FirstOrDefault();
        // The face-based offset is used only for a planar face whose normal is horizontal;
        // otherwise the core-centreline offset from the compound structure stands.
        if (finished is not null && wall.GetGeometryObjectFromReference(finished) is PlanarFace face
            && Math.Abs(face.FaceNormal.Z) < 1e-6)
        {
            var outward = face.FaceNormal;
            // Signed distance from the exterior face to the location line along the outward
            // normal; subtracting it re-bases the offset on the face rather than on the location
            // line.
            var gap = (start - face.Origin).DotProduct(outward);
            // Worked case: 20 mm finish, 100 mm core and the location line 10 mm inside the face
            // give -(20 + 50) - (-10) = -60, i.e. 60 mm inward from the location line.
            across = outward * (-(finish + core / 2) - gap);
        }

        var ends = new[] { start + across, end + across };
        var bottom = box.Min.Z;

        var openings = new List<TieOpening>();
        foreach (var id in wall.FindInserts(true, false, false, false))
        {
            // Only doors and windows placed at a point are read; one without a width is left out.
            if (document.GetElement(id) is not FamilyInstance { Location: LocationPoint point } insert
                || insert.Category?.BuiltInCategory is not (BuiltInCategory.OST_Doors or BuiltInCategory.OST_Windows)) continue;
            var kind = insert.Category!.BuiltInCategory == BuiltInCategory.OST_Doors
                ? OpeningKind.Door : OpeningKind.Window;

            var width = Size(insert, BuiltInParameter.FAMILY_ROUGH_WIDTH_PARAM, BuiltInParameter.WINDOW_WIDTH, "Width");
            if (width <= 0) continue;

            // Sill and head heights are taken from the insert's own level, falling back to the
            // wall's bounding-box bottom when that level cannot be read.
            var level = (document.GetElement(insert.LevelId) as Level)?.Elevation ?? bottom;
            var cutSill = insert.get_Parameter(BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM)?.AsDouble() ?? 0;
            var cutHeight = insert.get_Parameter(BuiltInParameter.INSTANCE_HEAD_HEIGHT_PARAM)?.AsDouble();
            // The head height is used only when it lies above the sill; otherwise the top is the
            // sill plus the first positive height found, or the sill itself when none is.
            var above = cutHeight > cutSill ? cutHeight.Value
                                            : cutSill + Size(insert, BuiltInParameter.FAMILY_ROUGH_HEIGHT_PARAM,
                                                             BuiltInParameter.WINDOW_HEIGHT, "Height");

            // Position of the insert's point along the wall, measured from the start end; the
            // opening spans half the width on each side of it.
            var centre = (point.Point - start).DotProduct(along);
            var left = centre - width / 2;
            var right = centre + width / 2;

            // The opening's cut boundary, where it can be read, replaces the estimate from the sizes.
            var cut = Cutout(wall, insert);
            var bottomZ = level + cutSill;
            var topZ = level + above;
            if (cut is { Count: > 0 })
            {
                // With a cutout, extents along the wall and in height come from the loop's end
                // points and replace the size-based estimate entirely.
                left = cut.Min(p => (p - start).DotProduct(along));
                right = cut.Max(p => (p - start).DotProduct(along));
                bottomZ = cut.Min(p => p.Z);
                topZ = cut.Max(p => p.Z);
            }

            // Opening heights are reported relative to the wall bottom, not to any level.
            openings.Add(new(GlobalIds.Of(document, insert), kind,
                Units.ToMillimetres(left), Units.ToMillimetres(right),
                Units.ToMillimetres(bottomZ - bottom), Units.ToMillimetres(topZ - bottom)));
        }

        return new TieWall(GlobalIds.Of(document, wall), GlobalIds.Of(document, wall.WallType), wall.WallType.Name,
                           Units.ToMillimetres(line.Length), Units.ToMillimetres(box.Max.Z - box.Min.Z),
                           Math.Round(Units.ToMillimetres(core), 1), openings)
        {
            // The frame is the tie line shifted across the wall, at the wall's bounding-box
            // bottom, all in millimetres.
            Frame = new(Units.ToMillimetres(ends[0].X), Units.ToMillimetres(ends[0].Y),
                        Units.ToMillimetres(ends[1].X), Units.ToMillimetres(ends[1].Y),
                        Units.ToMillimetres(bottom)),
            Level = (document.GetElement(wall.LevelId) as Level)?.Name ?? ""
        };
    }

    /// <summary>A wall the tie can sit in at all: basic, straight, and thick enough to hold it.</summary>
    public static bool Offered(Element element) =>
        element is Wall { WallType.Kind: WallKind.Basic, Location: LocationCurve { Curve: Line } } wall
        && ThickEnough(wall);

    /// <summary>
    /// Wall width is in document units; the 49.5 mm floor matches the 50 mm named in the skip
    /// reason.
    /// </summary>
    private static bool ThickEnough(Wall wall) =>
        Units.ToMillimetres(wall.Width) >= 49.5;

    /// <summary>The insert's cutout boundary in the wall (document units), or null when it cannot be read.</summary>
    private static List<XYZ>? Cutout(Wall wall, FamilyInstance insert)
    {
        try
        {
            // The cutout call can throw a Revit application exception; that is treated the same as
            // no loop, so the size-based estimate stays.
            if (ExporterIFCUtils.GetInstanceCutoutFromWall(wall.Document, wall, insert,
                                                           out _) is not { } loop) return null;
            return loop.SelectMany(c => new[] { c.GetEndPoint(0), c.GetEndPoint(1) }).ToList();
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException) { return null; }
    }

    /// <summary>The first positive size: the rough size on the instance and then its type, then the plain size,
    /// then the parameter of the given name.</summary>
    private static double Size(FamilyInstance insert, BuiltInParameter rough, BuiltInParameter plain, string name)
    {
        foreach (var read in new[]
        {
            insert.get_Parameter(rough)?.AsDouble(),
            insert.Symbol.get_Parameter(rough)?.AsDouble(),
            insert.get_Parameter(plain)?.AsDouble(),
            insert.Symbol.get_Parameter(plain)?.AsDouble(),
            insert.LookupParameter(name)?.AsDouble(),
            insert.Symbol.LookupParameter(name)?.AsDouble()
        })
            if (read is > 0) return read.Value;
        return 0;
    }

    /// <summary>What the wall-tie tool has drawn, each with whether it has changed from its record.
    /// No transaction.</summary>
    private static List<TieExisting> Existing(Document document)
    {
        var found = new List<TieExisting>();
        foreach (var tie in new FilteredElementCollector(document).OfClass(typeof(FamilyInstance))
                     .Cast<FamilyInstance>().Where(f => IsTie(f.Symbol.FamilyName)))
        {
            var record = ManagedElementStorage.Read(tie);
            // A tie counts only when its stored record is for this tool and names this same
            // element; a copied instance carrying another element's record is passed over.
            if (record is null || record.Purpose != "wall-tie" || record.RevitUniqueId != tie.UniqueId) continue;
            // A record whose source text does not parse is left out rather than reported.
            if (TieRecord.Parse(record.Source) is not { } source) continue;

            var (from, to) = Ends(document, tie);
            var (width, depth) = Section(tie.Symbol);
            found.Add(source.AsExisting(GlobalIds.Of(document, tie), source.ChangedTo(
                Units.ToMillimetres(from.X), Units.ToMillimetres(from.Y), Units.ToMillimetres(from.Z),
                Units.ToMillimetres(to.X), Units.ToMillimetres(to.Y), Units.ToMillimetres(to.Z),
                width, depth)));
        }
        return found;
    }

    /// <summary>The two ends of a tie in document units.</summary>
    internal static (XYZ From, XYZ To) Ends(Document document, FamilyInstance tie)
    {
        // Ties drawn along a curve use its ends; otherwise the element is taken to be
        // point-placed, and the cast throws for any other location.
        if (tie.Location is LocationCurve { Curve: { } curve }) return (curve.GetEndPoint(0), curve.GetEndPoint(1));

        var point = ((LocationPoint)tie.Location).Point;
        // Height is the level elevation plus the offset; a missing level or offset each counts as
        // zero.
        static double At(FamilyInstance tie, Document document, BuiltInParameter level, BuiltInParameter off)
            => ((document.GetElement(tie.get_Parameter(level)?.AsElementId() ?? ElementId.InvalidElementId) as Level)
                   ?.Elevation ?? 0) + (tie.get_Parameter(off)?.AsDouble() ?? 0);
        return (new(point.X, point.Y, At(tie, document, BuiltInParameter.FAMILY_BASE_LEVEL_PARAM,
                                             BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM)),
                new(point.X, point.Y, At(tie, document, BuiltInParameter.FAMILY_TOP_LEVEL_PARAM,
                                             BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM)));
    }

    /// <summary>Section width and depth, in millimetres.</summary>
    internal static (double Width, double Depth) Section(FamilySymbol symbol) => (
        Units.ToMillimetres(symbol.LookupParameter(TieSizes.Across(symbol))?.AsDouble() ?? 0),
        Units.ToMillimetres(symbol.LookupParameter(TieSizes.Other(symbol))?.AsDouble() ?? 0));
}

/// <summary>The wall-tie families' section parameter names: <c>b</c>/<c>h</c> where the type has them,
/// otherwise Width/Height.</summary>
internal static class TieSizes
{
    /// <summary>
    /// A type with a "b" parameter is read by that name; otherwise "Width" is used, and a missing
    /// parameter gives zero in Section.
    /// </summary>
    public static string Across(FamilySymbol symbol) => symbol.LookupParameter("b") is null ? "Width" : "b";
    public static string Other(FamilySymbol symbol) => symbol.LookupParameter("h") is null ? "Height" : "h";
}
