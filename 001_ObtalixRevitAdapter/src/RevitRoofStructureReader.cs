/*
 * Converts Revit elements into the millimetre-based roof-structure model and lists the sections
 * that can be placed. The selection filters limit picks to roofs, structural columns, or straight
 * beams and walls; SupportLine, Column and Faces then turn picked elements into RsSupportLine,
 * RsColumn and RsFace records, with every length passed through Mm. FramingTypes and PlateTypes
 * merge project family types with built-in entries, and a catalogue entry is named by a "cat:" id
 * that FromCatalogId splits back apart. Existing gathers structural framing around an area and
 * recovers the role of members tagged with Purpose. SizedFromGeometry is static state that Framing
 * adds to whenever it falls back to geometry; nothing in this class clears it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;
using Obtalix.Core.Dimensions;
using Obtalix.Core.Naming;
using Obtalix.Core.RoofStructure;

namespace Obtalix.Revit.Adapter;

public static class RevitRoofStructureReader
{
    /// <summary>
    /// Compared with the stored purpose in Existing; only framing whose managed data carries this
    /// exact value gets a role.
    /// </summary>
    public const string Purpose = "roof-structure";
    public const string PlateFamily = "ColumnPlate(เพลทหัวเสา)";
    public const string GutterFamily = "ValleyGutter(แผ่นรางน้ำ)";

    public sealed class RoofsOnly : ISelectionFilter
    {
        /// <summary>
        /// Accepts any RoofBase element; AllowReference returns false, so faces and edges cannot be
        /// picked.
        /// </summary>
        public bool AllowElement(Element e) => e is RoofBase;
        public bool AllowReference(Reference r, XYZ p) => false;
    }

    public sealed class ColumnsOnly : ISelectionFilter
    {
        /// <summary>
        /// Only family instances in the structural columns category pass; a null category fails the
        /// comparison.
        /// </summary>
        public bool AllowElement(Element e) => e is FamilyInstance && e.Category?.BuiltInCategory == BuiltInCategory.OST_StructuralColumns;
        public bool AllowReference(Reference r, XYZ p) => false;
    }

    /// <summary>รับเสา คาน หรือผนังแนวตรง — สิ่งที่เสาแป แผ่นราง หรือแผ่น Roof เกาะได้.</summary>
    public sealed class SupportsOnly : ISelectionFilter
    {
        /// <summary>
        /// A wall passes only when its location curve is a straight Line, so curved walls are
        /// rejected, as they are in SupportLine.
        /// </summary>
        public bool AllowElement(Element e) => new ColumnsOnly().AllowElement(e) || IsBeam(e)
            || e is Wall w && w.Location is LocationCurve c && c.Curve is Line;
        public bool AllowReference(Reference r, XYZ p) => false;
    }

    /// <summary>
    /// Revit reports lengths in internal feet; every Rs record stores millimetres, so each length
    /// read from the model goes through this.
    /// </summary>
    private static double Mm(double feet) => Units.ToMillimetres(feet);

    static RsPt P(XYZ p) => new(Mm(p.X), Mm(p.Y), Mm(p.Z));

    /// <summary>
    /// Curved framing, other structural types such as braces, and framing without a curve location
    /// all fail this test.
    /// </summary>
    public static bool IsBeam(Element e)
        => e is FamilyInstance fi && fi.Location is LocationCurve lc && lc.Curve is Line
        && fi.Category?.BuiltInCategory == BuiltInCategory.OST_StructuralFraming
        && fi.StructuralType == Autodesk.Revit.DB.Structure.StructuralType.Beam;

    /// <summary>เส้นกลางของคานหรือผนัง พร้อมความกว้างในหน้าตัด.</summary>
    public static RsSupportLine? SupportLine(Document document, Element e)
    {
        // Without a bounding box there is no top elevation to report, so the element is dropped.
        var box = e.get_BoundingBox(null);
        if (box == null) return null;
        if (IsBeam(e) && e is FamilyInstance beam && beam.Location is LocationCurve location
            && location.Curve is Line line)
        {
            var width = 0.0;
            // Names are tried in order, and for each name the type parameters come before the
            // instance ones; the width <= 0 guard keeps the first positive double value found.
            foreach (var name in new[] { "b", "Width", "bf", "B", "กว้าง" })
                foreach (var parameter in beam.Symbol.GetParameters(name).Concat(beam.GetParameters(name)))
                    if (width <= 0 && parameter is not null && parameter.StorageType == StorageType.Double
                        && parameter.HasValue && parameter.AsDouble() > 0)
                        width = Mm(parameter.AsDouble());
            // With no usable width parameter, the beam is given a 200 mm width.
            if (width <= 0) width = 200;
            var id = GlobalIds.Of(document, beam);
            // Both ends are flattened to Z = 0; the height travels separately as the bounding-box
            // top.
            return new RsSupportLine(id, RsSupportKind.Beam,
                P(line.GetEndPoint(0)) with { Z = 0 }, P(line.GetEndPoint(1)) with { Z = 0 },
                Mm(box.Max.Z), width);
        }
        if (e is Wall wall && wall.Location is LocationCurve wallLocation && wallLocation.Curve is Line wallLine)
        {
            var start = wallLine.GetEndPoint(0);
            var end = wallLine.GetEndPoint(1);
            // Orientation points to the wall's exterior side, so a positive offset moves the line
            // outwards.
            var normal = wall.Orientation.Normalize();

            // Revit wall location lines are usually exterior or centerline depending on the wall.
            // A gutter is centred on the wall, so use the actual thickness and project the face offset onto the normal.
            var offset = 0.0;
            // The exterior face's distance from the location line, minus half the thickness, is
            // the shift to the centre. For a 200 mm wall located on its interior face the distance
            // is 200, so the offset is +100; on its centreline the offset is 0; on its exterior
            // face it is −100.
            try
            {
                var face = HostObjectUtils.GetSideFaces(wall, ShellLayerType.Exterior).FirstOrDefault();
                if (face is not null && wall.GetGeometryObjectFromReference(face) is PlanarFace planar)
                    offset = (planar.Origin - start).DotProduct(normal) - wall.Width / 2;
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException) { }
            var center = start + normal * offset;
            var centerEnd = end + normal * offset;
            var wallWidth = wall.Width;
            var wallId = GlobalIds.Of(document, wall);
            var rs = P(center) with { Z = 0 };
            var re = P(centerEnd) with { Z = 0 };
            return new RsSupportLine(wallId, RsSupportKind.Wall, rs, re, Mm(box.Max.Z), Mm(wallWidth));
        }
        return null;
    }

    /// <summary>
    /// top selects faces whose normal Z exceeds 0.05, and otherwise those below −0.05 (soffits).
    /// The skipped count covers non-planar, flat, small and narrow faces only; faces that point the
    /// other way, have no loop or are duplicates are left out without being counted.
    /// </summary>
    public static IReadOnlyList<RsFace> Faces(RoofBase roof, bool top, out int skipped)
    {
        skipped = 0;
        var list = new List<RsFace>();
        var options = new Options { DetailLevel = ViewDetailLevel.Fine };
        var n = 0;
        foreach (var solid in Solids(roof.get_Geometry(options)))
            foreach (Face face in solid.Faces)
            {
                if (face is not PlanarFace planar) { skipped++; continue; }
                var nz = planar.FaceNormal.Z;
                if (top ? nz <= 0.05 : nz >= -0.05) continue;   // ล่าง = หน้าใต้ชายคา
                // Nearly horizontal faces (|normal Z| above 0.9995) are left out even when they
                // point the right way.
                if (Math.Abs(nz) > 0.9995) { skipped++; continue; }
                // 0.092903 converts square feet to square metres, so faces under 0.1 m² are
                // dropped.
                if (face.Area * 0.092903 < 0.1) { skipped++; continue; }
                // The largest loop is taken as the outer boundary, so openings in the face are
                // ignored.
                var outer = face.GetEdgesAsCurveLoops().OrderByDescending(l => Area(l)).FirstOrDefault();
                if (outer is null) continue;
                var pts = new List<RsPt>();
                foreach (var curve in outer)
                {
                    // A line contributes only its start point. A curve's tessellation drops its
                    // last point because that point is the next curve's start.
                    if (curve is Line) pts.Add(P(curve.GetEndPoint(0)));
                    else pts.AddRange(curve.Tessellate().Take(curve.Tessellate().Count - 1).Select(P));
                }
                // Strips with an effective width under 250 mm are treated as slivers and skipped.
                if (Width(pts) < 250) { skipped++; continue; }
                var c = new RsPt(pts.Average(p => p.X), pts.Average(p => p.Y), pts.Average(p => p.Z));
                // Two faces are treated as the same when their vertex counts match and their
                // centroids lie within 5 mm on every axis; the first one found is kept.
                if (list.Any(f => f.Outline.Count == pts.Count
                    && Math.Abs(f.Outline.Average(p => p.X) - c.X) < 5
                    && Math.Abs(f.Outline.Average(p => p.Y) - c.Y) < 5
                    && Math.Abs(f.Outline.Average(p => p.Z) - c.Z) < 5)) continue;   // หน้าซ้ำ
                // n rises only for accepted faces, so ids run F1, F2, … without gaps.
                list.Add(new RsFace($"F{++n}", pts));
            }
        return list;
    }

    /// <summary>
    /// Newell's sum gives twice the polygon area as the length of (nx, ny, nz); the result is
    /// 4·area/perimeter. A 1000 × 100 mm rectangle gives 4·100000/2200 ≈ 182 mm, and a square of
    /// side s gives exactly s. A zero perimeter returns 0.
    /// </summary>
    static double Width(IReadOnlyList<RsPt> pts)
    {
        double nx = 0, ny = 0, nz = 0, perimeter = 0;
        for (var i = 0; i < pts.Count; i++)
        {
            var a = pts[i];
            var b = pts[(i + 1) % pts.Count];
            nx += (a.Y - b.Y) * (a.Z + b.Z);
            ny += (a.Z - b.Z) * (a.X + b.X);
            nz += (a.X - b.X) * (a.Y + b.Y);
            perimeter += (b - a).Length;
        }
        var area = Math.Sqrt(nx * nx + ny * ny + nz * nz) / 2;
        return perimeter < 1e-9 ? 0 : 4 * area / perimeter;
    }

    static IEnumerable<Solid> Solids(GeometryElement? geometry)
    {
        // Null geometry produces an empty sequence rather than an exception.
        if (geometry is null) yield break;
        foreach (var go in geometry)
        {
            // Zero-volume solids are skipped; geometry instances are expanded recursively, so
            // nested family geometry is included.
            if (go is Solid s && s.Volume > 0) yield return s;
            else if (go is GeometryInstance gi)
                foreach (var inner in Solids(gi.GetInstanceGeometry()))
                    yield return inner;
        }
    }

    static double Area(CurveLoop loop)
    {
        // Only the start point of each curve is used, so an arc counts as its chord polygon when
        // loops are ranked.
        var v = loop.Select(c => c.GetEndPoint(0)).ToList();
        double x = 0, y = 0, z = 0;
        for (var i = 0; i < v.Count; i++)
        {
            var a = v[i];
            var b = v[(i + 1) % v.Count];
            // The summed cross products give a vector whose length is twice the loop area in any
            // plane; it is only used to rank loops of one face.
            x += a.Y * b.Z - b.Y * a.Z;
            y += a.Z * b.X - b.Z * a.X;
            z += a.X * b.Y - b.X * a.Y;
        }
        return Math.Sqrt(x * x + y * y + z * z);   // เทียบสัดส่วน ไม่ต้องแปลงหน่วย
    }

    public static RsColumn? Column(Document document, FamilyInstance column)
    {
        // Columns without a point location or bounding box cannot be placed and return null.
        if (column.Location is not LocationPoint p || column.get_BoundingBox(null) is not { } box) return null;
        var symbol = column.Symbol;
        // Use BOTH the family type and the instance. Families differ on whether the square size
        // is on the type (ขนาดเสาแนวนอน/ยาว) or on each instance (ก / ย).
        double ParamAny(params string[] names)
        {
            foreach (var name in names)
            {
                foreach (Parameter candidate in symbol.GetParameters(name).Concat(column.GetParameters(name)))
                    if (candidate is not null && candidate.StorageType == StorageType.Double
                        && candidate.HasValue && candidate.AsDouble() > 0)
                        return Mm(candidate.AsDouble());
            }
            return 0;
        }
        // When no parameter is found, the bounding box's model X and Y extents stand in for width
        // and depth.
        var width = ParamAny("b", "Width", "Column Width", "B", "กว้าง");
        var depth = ParamAny("h", "Depth", "Column Depth", "H", "ลึก");
        if (width <= 0) width = Mm(box.Max.X - box.Min.X);
        if (depth <= 0) depth = Mm(box.Max.Y - box.Min.Y);
        var id = GlobalIds.Of(document, column);
        // An empty or missing Mark falls back to "#" followed by the element id.
        var name = column.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString();
        // Position comes from the location point, the top from the bounding box, and the rotation
        // is the location point's value, unchanged.
        return new RsColumn(id, string.IsNullOrEmpty(name) ? $"#{column.Id.Value}" : name!,
            Mm(p.Point.X), Mm(p.Point.Y), Mm(box.Max.Z), width, depth, p.Rotation);
    }

    /// <summary>
    /// Catalogue families are sorted into groups: C Lip, Square, Rectangular, Channel, then all
    /// others. OrderBy is stable, so the catalogue's own order is kept within each group.
    /// </summary>
    public static readonly string[] SteelFamilies =
        Obtalix.Core.Families.LorrivanSteelSections.Families.OrderBy(f =>
            f.StartsWith("C Lip", StringComparison.Ordinal) ? 0 : f.StartsWith("Square", StringComparison.Ordinal) ? 1
            : f.StartsWith("Rectangular", StringComparison.Ordinal) ? 2
            : f.StartsWith("Channel", StringComparison.Ordinal) ? 3 : 4).ToArray();

    /// <summary>
    /// Steel framing types in the project, <see cref="SteelFamilies"/> first, followed by the
    /// catalogue sections that are not in the project yet.
    /// </summary>
    public static IReadOnlyList<RsSection> FramingTypes(Document document)
    {
        // Only curve-driven structural framing types are collected, which leaves out framing
        // families that are not placed along a curve.
        var list = new List<RsSection>(from FamilySymbol s in new FilteredElementCollector(document)
            .OfClass(typeof(FamilySymbol)).OfCategory(BuiltInCategory.OST_StructuralFraming)
                                       where s.Family.FamilyPlacementType == FamilyPlacementType.CurveDrivenStructural
                                       select Framing(document, s));
        // รหัสของแบบที่มีในแบบ — นับตามชื่อสามัญ เพราะชื่อรหัสผ่านการกลบนำหน้า
        var existing = list.Select(t => (LorrivanNames.Bare(t.Family), t.Name)).ToHashSet();
        // A catalogue section is added only when no project type has the same bare family name and
        // type name; its depth field is 0.
        var catalog = new List<RsSection>();
        foreach (var family in SteelFamilies)
            foreach (var section in Obtalix.Core.Families.LorrivanSteelSections.All)
                if (section.Family == family && !existing.Contains((family, section.Type)))
                    catalog.Add(new RsSection(CatalogId(family, section.Type), family, section.Type,
                        section.Width, section.Height, 0));
        // Project types from catalogue families come first, then other project types, each sorted
        // by family and then type name under current-culture ordering; the missing catalogue
        // entries follow in SteelFamilies order.
        return list.OrderBy(t => SteelFamilies.Contains(LorrivanNames.Bare(t.Family)) ? 0 : 1)
            .ThenBy(t => t.Family, StringComparer.CurrentCulture)
            .ThenBy(t => t.Name, StringComparer.CurrentCulture)
            .Concat(catalog).ToList();
    }

    /// <summary>
    /// Section of a framing type: its size from the type parameters, or from its geometry
    /// where those are missing.
    /// </summary>
    private static RsSection Framing(Document document, FamilySymbol s)
    {
        // Only type parameters are read here, not instance ones; names are tried in the listed
        // order.
        var width = Size(s, "Width", "b", "bf", "B", "w", "กว้าง");
        var height = Size(s, "Height", "h", "d", "Depth", "H", "ลึก", "สูง");
        if (width <= 0 || height <= 0)
        {
            // No usable section parameters; read the size from the geometry.
            try
            {
                if (s.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine }) is GeometryElement ge
                    && ge.GetBoundingBox() is { } bb)
                {
                    // Width is taken from the geometry box's Y extent and height from its Z
                    // extent, and only the missing one of the two is replaced.
                    if (width <= 0) width = Mm(bb.Max.Y - bb.Min.Y);
                    if (height <= 0) height = Mm(bb.Max.Z - bb.Min.Z);
                    SizedFromGeometry.Add($"{s.FamilyName} : {s.Name} {width:0}×{height:0} (parameters: {RevitQuickStructureReader.Describe(s)})");
                }
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException) { }
        }
        return new RsSection(GlobalIds.Of(document, s), s.FamilyName, s.Name, width, height, 0);
    }

    /// <summary>หน้าตัดที่อ่านขนาดจาก geometry — เอาไว้บอกผู้ใช้ว่า parameter ไม่มีขนาด.</summary>
    public static List<string> SizedFromGeometry { get; } = new();

    /// <summary>
    /// The standard plate thicknesses come first, then the project's own plate families.
    /// </summary>
    public static IReadOnlyList<RsSection> PlateTypes(Document document)
        => RsSection.PlateThicknesses.Select(RsSection.Plate).Concat(PlateFamilies(document)).ToList();

    /// <summary>เพลทของแบบเอง: ใช้ type ตรง ๆ — PlateFamily ก่อน แล้วเรียงตามชื่อ.</summary>
    private static IEnumerable<RsSection> PlateFamilies(Document document)
        => (from FamilySymbol s in new FilteredElementCollector(document)
            .OfClass(typeof(FamilySymbol)).OfCategory(BuiltInCategory.OST_GenericModel)
            where s.FamilyName.Contains("Plate", System.StringComparison.OrdinalIgnoreCase)
                || s.FamilyName.Contains("เพลท")
            select new RsSection(GlobalIds.Of(document, s), s.FamilyName, s.Name,
                Size(s, "Width", "b"), Size(s, "Thickness", "t", "หนา"), 0))
           .OrderBy(t => LorrivanNames.Is(t.Family, PlateFamily) ? 0 : 1)
           .ThenBy(t => t.Name, StringComparer.CurrentCulture)
           .ToList();

    /// <summary>
    /// For example, family "C Lip" with type "100x50" gives "cat:C Lip|100x50".
    /// </summary>
    public static string CatalogId(string family, string type) => "cat:" + family + "|" + type;

    /// <summary>
    /// Exactly two parts must remain after the prefix; a '|' inside the family or type name yields
    /// null.
    /// </summary>
    public static (string Family, string Type)? FromCatalogId(string id)
        => id.StartsWith("cat:", System.StringComparison.Ordinal)
            && id.Substring(4).Split('|') is [var f, var t] ? (f, t) : null;

    /// <summary>
    /// Returns the first positive double value among the names in order, converted to millimetres,
    /// or 0 when none is found.
    /// </summary>
    private static double Size(FamilySymbol symbol, params string[] names)
    {
        foreach (var name in names)
            foreach (var p in symbol.GetParameters(name))
                if (p != null && p.StorageType == StorageType.Double && p.HasValue && p.AsDouble() > 0)
                    return Mm(p.AsDouble());
        return 0;
    }

    /// <summary>Structural framing within <paramref name="area"/>, with the role of the members this tool placed.</summary>
    public static IReadOnlyList<RsExisting> Existing(Document document, BoundingBoxXYZ area)
    {
        // The search box is widened by 1000 mm on every side, and by ten times that (10 m)
        // downwards.
        const double Margin = 1000;
        var outline = new Outline(area.Min - new XYZ(Units.ToFeet(Margin), Units.ToFeet(Margin), Units.ToFeet(Margin) * 10),
                                  area.Max + new XYZ(Units.ToFeet(Margin), Units.ToFeet(Margin), Units.ToFeet(Margin)));
        var list = new List<RsExisting>();
        var collector = new FilteredElementCollector(document)
            .OfClass(typeof(FamilyInstance))
            .OfCategory(BuiltInCategory.OST_StructuralFraming)
            .WherePasses(new BoundingBoxIntersectsFilter(outline));
        foreach (var e in collector.Cast<FamilyInstance>())
        {
            if (e.Location is not LocationCurve lc || lc.Curve is not Line line || e.get_BoundingBox(null) is not { } box) continue;
            var a = line.GetEndPoint(0);
            var b = line.GetEndPoint(1);
            RsRole? role = null;
            var managed = ManagedElementStorage.Read(e);
            // A role is set only when the stored purpose equals Purpose and the stored source
            // parses as an RsRole; other framing keeps a null role.
            if (managed is not null && managed.Purpose == Purpose && Enum.TryParse<RsRole>(managed.Source, out var parsed))
                role = parsed;
            // For tagged members that are not vertical and whose Z justification parameter reads
            // 1, both ends are moved by half the section depth along the instance's local Z axis.
            if (role is not null && Math.Abs(line.Direction.Z) < 0.999)
            {
                var inset = e.get_Parameter(BuiltInParameter.Z_JUSTIFICATION)?.AsInteger() == 1
                    ? Units.ToFeet(Framing(document, e.Symbol).DepthMm / 2)
                    : 0.0;
                var along = e.GetTransform().BasisZ.Normalize() * inset;
                (a, b) = (a + along, b + along);
            }
            var top = Mm(box.Max.Z);
            // Untagged members report both ends at their bounding-box top; tagged ones keep their
            // real end heights after the shift.
            var (lowZ, highZ) = role is null ? (top, top) : (Mm(a.Z), Mm(b.Z));
            list.Add(new RsExisting(role, GlobalIds.Of(document, e),
                new RsPt(Mm(a.X), Mm(a.Y), lowZ), new RsPt(Mm(b.X), Mm(b.Y), highZ)));
        }
        return list;
    }
}
