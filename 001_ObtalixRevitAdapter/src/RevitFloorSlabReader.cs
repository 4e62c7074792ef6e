using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Obtalix.Core.FloorSlab;
using Obtalix.Core.Naming;

namespace Obtalix.Revit.Adapter;

/// <summary>
/// A tag symbol a slab may be tagged with.
/// </summary>
/// <param name="Id"> Element id of the symbol. </param>
/// <param name="Family"> Family name. </param>
/// <param name="Type"> Type name. </param>
/// <param name="SpanDirection"> Whether the symbol is a span direction symbol. </param>
public sealed record SlabTagType(ElementId Id, string Family, string Type, bool SpanDirection = false);

/// <summary>
/// Reader for the structural beams and floor slabs of one level.
///
/// Beams are the Structural Framing elements whose path is horizontal, floors the
/// Floor elements; both are kept when their top lies between BelowMm below and
/// AboveMm above the level. Coordinates are in millimetres.
/// </summary>
public static class RevitFloorSlabReader
{
    public const string LorrivanType = "FloorSlab(พื้นหล่อในที่)_100mm";

    /// <summary>How far below the level an element's top may lie.</summary>
    public const double BelowMm = 1500;

    /// <summary>How far above the level an element's top may lie.</summary>
    public const double AboveMm = 500;

    public static IReadOnlyList<SlabBeam> Beams(Document document, Level level, out Dictionary<string, ElementId> ids)
    {
        ids = new Dictionary<string, ElementId>();
        double elevation = Mm(level.ProjectElevation);
        var beams = new List<SlabBeam>();
        var options = new Options { DetailLevel = ViewDetailLevel.Fine };
        foreach (var beam in new FilteredElementCollector(document)
                     .OfCategory(BuiltInCategory.OST_StructuralFraming)
                     .OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>())
        {
            if (beam.StructuralType != StructuralType.Beam)
                continue;
            if (beam.Location is not LocationCurve { Curve: Line axis } || RevitPrecastSlabReader.IsPlank(beam))
                continue;
            var start = axis.GetEndPoint(0);
            var end = axis.GetEndPoint(1);
            // Ends more than 20 mm apart in height count as sloped, and the beam is skipped.
            if (Math.Abs(start.Z - end.Z) > Units.ToFeet(20))
                continue;

            var direction = new XYZ(end.X - start.X, end.Y - start.Y, 0);
            // A vertical or zero-length axis has no plan direction to normalize, so it is skipped.
            if (direction.GetLength() < 1e-6)
                continue;
            direction = direction.Normalize();
            var normal = new XYZ(-direction.Y, direction.X, 0);
            // These seeds mean the first point always replaces them. Any point at all lifts top
            // above MinValue.
            double min = double.MaxValue, max = double.MinValue, top = double.MinValue;
            foreach (var point in Points(beam.get_Geometry(options)))
            {
                // This is the signed offset across the beam, measured along the normal rather than
                // along the axis. Only the spread of these offsets is kept, which yields the
                // beam's width on each side of its axis line.
                double along = (point - start).DotProduct(normal);
                min = Math.Min(min, along);
                max = Math.Max(max, along);
                top = Math.Max(top, point.Z);
            }
            // top keeps its MinValue seed only when Points yielded nothing, i.e. the beam has no
            // solid with positive volume, directly or through nested instances.
            if (top == double.MinValue)
            {
                // A framing member with no solid geometry — reported off its bounding box.
                var box = beam.get_BoundingBox(null);
                if (box is null)
                    continue;
                // 100 m either way reaches whichever bound the caller wants.
                double range = Units.ToFeet(100);
                min = -range;
                max = range;
                top = box.Max.Z;
            }

            double topMm = Mm(top);
            // The window is inclusive at both ends. With a level at 3000 mm, tops from 1500 to
            // 3500 mm are kept.
            if (topMm < elevation - BelowMm || topMm > elevation + AboveMm)
                continue;
            string id = beam.UniqueId;
            // Keyed by UniqueId, so a later element with the same key would overwrite its entry.
            // The caller maps SlabBeam ids back to Revit elements through this dictionary.
            ids[id] = beam.Id;
            // Mm(max) is the beam's width on the normal side of the axis and Mm(-min) its width on
            // the other side. Both come from the geometry's offsets from the axis, so an
            // off-centre beam gives two different numbers, e.g. 150 and 250.
            beams.Add(new SlabBeam(id, Mm(start.X), Mm(start.Y), Mm(end.X), Mm(end.Y), Mm(max), Mm(-min), topMm));
        }
        return beams;
    }

    public static IReadOnlyList<(IReadOnlyList<SlabPoint> outline, double soffit)> Floors(Document document, Level level)
    {
        double elevation = Mm(level.ProjectElevation);
        var slabs = new List<(IReadOnlyList<SlabPoint> outline, double soffit)>();
        foreach (var floor in new FilteredElementCollector(document).OfClass(typeof(Autodesk.Revit.DB.Floor)).Cast<Autodesk.Revit.DB.Floor>())
        {
            var box = floor.get_BoundingBox(null);
            if (box is null)
                continue;
            // A floor's band test uses its bounding-box top, and that same value is reported as
            // soffit for every loop of that floor.
            double top = Mm(box.Max.Z);
            if (top < elevation - BelowMm || top > elevation + AboveMm)
                continue;
            foreach (var reference in HostObjectUtils.GetTopFaces(floor))
            {
                if (floor.GetGeometryObjectFromReference(reference) is not Face face)
                    continue;
                foreach (var loop in face.GetEdgesAsCurveLoops())
                {
                    // The loop's first point appears once — it closes on itself.
                    var points = loop.SelectMany(c => c.Tessellate().Skip(1)).Select(p => new SlabPoint(Mm(p.X), Mm(p.Y))).ToList();
                    // Loops with fewer than three distinct points enclose no area and are dropped.
                    if (points.Count >= 3)
                        slabs.Add((points, top));
                }
            }
        }
        return slabs;
    }

    /// <summary>
    /// The project's non-foundation floor types with the total width of their layered
    /// structure. Add-in types first, A–Z within each group.
    /// </summary>
    public static IReadOnlyList<SlabFloorType> FloorTypes(Document document) =>
        new FilteredElementCollector(document).OfClass(typeof(FloorType)).Cast<FloorType>()
            .Where(type => !type.IsFoundationSlab)
            .Select(type =>
            {
                var id = type.Id;
                var name = ((Element)type).Name;
                var structure = ((HostObjAttributes)type).GetCompoundStructure();
                // A type with no compound structure reports a thickness of 0.
                return new SlabFloorType(id, name, structure is not null ? Mm(structure.GetWidth()) : 0);
            })
            .OrderBy(type => !LorrivanNames.IsAddins(type.Name) ? 1 : 0)
            .ThenBy(type => type.Name, StringComparer.CurrentCulture)
            .ToList();

    /// <summary>
    /// The project's floor tag and span direction symbols, each in its own band;
    /// add-in families first, A–Z within a band.
    /// </summary>
    public static IReadOnlyList<SlabTagType> TagTypes(Document document)
    {
        IEnumerable<SlabTagType> Of(BuiltInCategory category, bool span) =>
            new FilteredElementCollector(document).OfClass(typeof(FamilySymbol)).OfCategory(category).Cast<FamilySymbol>()
                .Select(s => new SlabTagType(s.Id, ((ElementType)s).FamilyName, ((Element)s).Name, span))
                .OrderBy(t => !LorrivanNames.IsAddins(t.Family) ? 1 : 0)
                .ThenBy(t => t.Family, StringComparer.CurrentCulture)
                .ThenBy(t => t.Type, StringComparer.CurrentCulture);

        // Floor tags come first and span symbols after. Each band is sorted on its own rather than
        // merged.
        return Of(BuiltInCategory.OST_FloorTags, false)
            .Concat(Of(BuiltInCategory.OST_SpanDirectionSymbol, true)).ToList();
    }

    private static IEnumerable<XYZ> Points(GeometryElement? geometry)
    {
        if (geometry is null)
            yield break;
        foreach (var obj in geometry)
        {
            // Zero-volume solids are skipped, since they carry no real body edges. Geometry
            // instances are recursed so that family geometry is reached in model coordinates.
            if (obj is Solid { Volume: > 0 } solid)
                foreach (var edge in solid.Edges.Cast<Edge>())
                    foreach (var point in edge.Tessellate())
                        yield return point;
            else if (obj is GeometryInstance instance)
                foreach (var point in Points(instance.GetInstanceGeometry()))
                    yield return point;
        }
    }

    private static double Mm(double feet) => Units.ToMillimetres(feet);
}
