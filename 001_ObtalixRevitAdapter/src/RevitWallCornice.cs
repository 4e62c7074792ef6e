/*
 * Turns a picked vertical wall face into cornice beams in Revit. Read builds a horizontal frame
 * for the face: an origin with Z set to zero, an along direction and the outward normal. It also
 * measures the face's span and top and collects the wall openings that fall on it. Measure places
 * a profile as a temporary beam inside a rolled-back transaction to get its projection and height.
 * Make places pieces through Place, joins neighbours with JoinAll and passes miters to
 * RevitCorniceFamily. Make, Place, JoinAll and Roll change the document without starting a
 * transaction, so the caller must have one open.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.IFC;
using Autodesk.Revit.DB.Structure;
using Obtalix.Core.WallCornice;
using Obtalix.Core.WallJoins;

namespace Obtalix.Revit.Adapter;

/// <summary>
/// บัวผนัง — อ่านหน้าผนังและช่องทะลุ, วัดหน้าตัด, วางชิ้นบนผนัง
/// แล้วต่อชิ้นเข้าหากันและตั้งมุมตัดเฉียง (<see cref="RevitCorniceFamily"/>)
/// </summary>
public static class RevitWallCornice
{
    /// <summary>
    /// Millimetres per foot. Revit stores lengths in feet, so mm = feet * Mm and feet = mm / Mm;
    /// for example, 0.5 ft gives 152.4 mm.
    /// </summary>
    private const double Mm = 304.8;

    /// <summary>บัว (Structural Framing)</summary>
    public static IReadOnlyList<FamilySymbol> FramingTypes(Document document) =>
        new FilteredElementCollector(document).OfClass(typeof(FamilySymbol))
            .OfCategory(BuiltInCategory.OST_StructuralFraming).Cast<FamilySymbol>()
            .OrderBy(s => s.Family.Name + " : " + s.Name, StringComparer.CurrentCulture).ToList();

    /// <summary>
    /// Same "Family : Type" text used as the sort key in FramingTypes.
    /// </summary>
    public static string Name(FamilySymbol symbol) => symbol.Family.Name + " : " + symbol.Name;

    /// <summary>
    /// วัดหน้าตัดจากเรขาคณิตจริง — วางชิ้นชั่วคราวแล้วย้อนคืน;
    /// ได้ความลึก (ระยะยื่น) และความสูงของหน้าตัด
    /// </summary>
    public static CorniceType Measure(Document document, FamilySymbol symbol)
    {
        // The finally block rolls back everything created here, so measuring leaves the model
        // unchanged whether it returns or throws.
        using var tx = new Transaction(document, "วัดหน้าตัด (ย้อนคืน)");
        tx.Start();
        try
        {
            // An inactive symbol must be activated before it can be placed; the rollback undoes
            // the activation as well.
            if (!symbol.IsActive) symbol.Activate();
            // Uses the lowest level; First throws if the document has no levels.
            var level = new FilteredElementCollector(document).OfClass(typeof(Level)).Cast<Level>()
                .OrderBy(l => l.Elevation).First();
            // A 10 ft beam running along world X, 10 ft above the level, so world Y crosses the
            // profile and world Z is its height.
            var instance = document.Create.NewFamilyInstance(
                Line.CreateBound(new XYZ(0, 0, level.Elevation + 10), new XYZ(10, 0, level.Elevation + 10)),
                symbol, level, StructuralType.Beam);
            // Regenerate so the new instance has geometry to read.
            document.Regenerate();
            // Depth is the extent along Y and height along Z, both in feet; both are 0 when the
            // instance has no solid.
            var (depth, height) = Extents(instance, XYZ.BasisY, XYZ.BasisZ);
            return new CorniceType(symbol.Id, Name(symbol), height * Mm, depth * Mm);
        }
        finally { tx.RollBack(); }
    }

    /// <summary>อ่านหน้า reference: พื้น, ช่วง–ความสูง, และ <b>ช่องทะลุทั้งหมด</b> (หน้าต่าง/ประตู/ทะลุผนัง)</summary>
    public static CorniceFace? Read(Document document, Reference reference, double toleranceMm)
    {
        // Accepts only planar faces of walls whose normal is horizontal within 1e-3; floors, tops
        // and sloped faces give null.
        if (document.GetElement(reference) is not Wall host
            || host.GetGeometryObjectFromReference(reference) is not PlanarFace face
            || Math.Abs(face.FaceNormal.Z) > 1e-3) return null;

        var normal = face.FaceNormal.Normalize();
        // Z cross normal lies horizontal in the face; for a normal of (1,0,0) it gives along =
        // (0,1,0).
        var along = XYZ.BasisZ.CrossProduct(normal).Normalize();
        // Origin is dropped to Z = 0, so v in At and the z values from Outline are absolute
        // elevations.
        var origin = new XYZ(face.Origin.X, face.Origin.Y, 0);

        // หน้านี้ควรถือบัว "ต่อเนื่อง" — ช่องทะลุของผนังที่ชนกัน (เช่นผนังเล็กเข้าผนังใหญ่) รวมมาด้วย
        var spanHosts = new List<Wall>();
        // A host with its own inserts uses only them; otherwise openings are taken from walls
        // joined into this one.
        if (Inserts(host).Count > 0) spanHosts.Add(host);
        else
        {
            // Plans joins with this wall as the only root and no excluded pairs, then keeps pairs
            // whose OtherId is this wall and adds each pair's host wall.
            var joins = RevitWallJoin.Read(document);
            var hostId = RevitWallJoin.Id(host.Id);
            var root = new HashSet<string> { hostId };
            foreach (var pair in WallJoinPlanner.Plan(joins, root, toleranceMm, Array.Empty<(string, string)>()))
                if (pair.OtherId == hostId && document.GetElement(RevitWallJoin.Id(pair.HostId)) is Wall other)
                    spanHosts.Add(other);
        }

        // Span is in feet, measured along the along direction from origin.
        var (left, right) = Span(face, origin, along);
        var openings = new List<CorniceOpening>();
        foreach (var h in spanHosts)
            foreach (var insertId in Inserts(h))
            {
                var element = document.GetElement(insertId);
                var o = Outline(document, h, element, origin, along);
                if (o == null) continue;
                // Drops openings lying wholly outside the face's span, with 1 mm of slack on each
                // side.
                if (o.RightMm < left * Mm - 1 || o.LeftMm > right * Mm + 1) continue; // นอกช่วงหน้า
                openings.Add(o);
            }

        return new CorniceFace(reference, host, origin, along, normal, openings, left * Mm, right * Mm, Top(face) * Mm);
    }

    /// <summary>
    /// Highest Z of any tessellated edge point, in feet; Max throws if the face has no points.
    /// </summary>
    private static double Top(PlanarFace face) =>
        face.EdgeLoops.Cast<EdgeArray>().SelectMany(l => l.Cast<Edge>()).SelectMany(e => e.Tessellate()).Max(p => p.Z);

    /// <summary>ช่องทะลุบนผนังทั้งหมด — หน้าต่าง/ประตู, ช่องเปิดสี่เหลี่ยม และผนังฝัง</summary>
    private static IList<ElementId> Inserts(Wall wall) => wall.FindInserts(true, false, true, false);

    /// <summary>
    /// Projects every tessellated edge point onto along; a face with no points returns (MaxValue,
    /// MinValue).
    /// </summary>
    private static (double Left, double Right) Span(PlanarFace face, XYZ origin, XYZ along)
    {
        double left = double.MaxValue, right = double.MinValue;
        foreach (EdgeArray loop in face.EdgeLoops)
            foreach (Edge edge in loop)
                foreach (var p in edge.Tessellate())
                {
                    var u = (p - origin).DotProduct(along);
                    left = Math.Min(left, u);
                    right = Math.Max(right, u);
                }
        return (left, right);
    }

    /// <summary>กรอบช่องทะลุเป็น (u, z) มม. ตามช่วง — หน้าต่าง/ประตูใช้ช่องตัดจากผนัง (หรือกล่องขอบเขต), ช่องเปิดสี่เหลี่ยมใช้กรอบของมัน</summary>
    private static CorniceOpening? Outline(Document document, Wall host, Element? insert, XYZ origin, XYZ along)
    {
        var pts = new List<XYZ>();
        // Any insert that is not in the door category keeps the Window kind.
        var kind = CorniceOpeningKind.Window;     // ช่องเปิดทั่วไป
        switch (insert)
        {
            case FamilyInstance fi:             // หน้าต่าง/ประตู/โครง
            {
                // The first point of each cutout curve gives the corners; if the cutout call
                // throws, the instance's bounding box corners are used instead.
                try
                {
                    var cut = ExporterIFCUtils.GetInstanceCutoutFromWall(document, host, fi, out _);
                    pts.AddRange(cut.Select(c => c.GetEndPoint(0)));
                }
                catch (Autodesk.Revit.Exceptions.ApplicationException) { var bb = fi.get_BoundingBox(null); if (bb != null) pts.AddRange([bb.Min, bb.Max]); }

                if (fi.Category?.BuiltInCategory == BuiltInCategory.OST_Doors) kind = CorniceOpeningKind.Door;
                break;
            }
            // Only rectangular openings are outlined; every other insert type returns null.
            case Opening o when o.IsRectBoundary:
                pts.AddRange(o.BoundaryRect);
                break;
            default:
                return null;
        }

        // Reached when the cutout failed and the bounding box was null.
        if (pts.Count == 0) return null;
        // u is measured from the face origin, so a point 3 ft along gives 914.4 mm; z stays
        // absolute.
        var u = pts.Select(p => (p - origin).DotProduct(along) * Mm).ToList();
        var z = pts.Select(p => p.Z * Mm).ToList();
        return new CorniceOpening(Id(insert!.Id), u.Min(), u.Max(), z.Min(), z.Max(), kind);
    }

    /// <summary>
    /// Invariant culture keeps the digits free of locale formatting, so an id value of 12345
    /// becomes "12345".
    /// </summary>
    public static string Id(ElementId id) => id.Value.ToString(CultureInfo.InvariantCulture);

    // ---------------------------------------------------------------- accessors

    /// <summary>จุดบนหน้าผนัง — u,v มม., out = ระยะออกจากหน้า (ฟุต)</summary>
    public static XYZ At(CorniceFace face, double u, double v, double outFeet = 0) =>
        face.Origin + face.Along * (u / Mm) + XYZ.BasisZ * (v / Mm) + face.Out * outFeet;

    /// <summary>สร้างบัวตามแผน — วางชิ้น, ต่อชิ้นที่ติดกัน แล้วตั้งมุมตัดเฉียง</summary>
    /// <returns>id ของชิ้น, จำนวนคู่ที่ต่อได้, จำนวนมุมตัดเฉียง</returns>
    public static (IReadOnlyList<ElementId> Ids, int Joins, int Miters) Make(Document document, CorniceFace face,
        CornicePlan plan, FamilySymbol symbol, CorniceType section)
    {
        // Every piece goes on the same face and gets the comment "Wall Cornice".
        var pieces = Place(document, plan.Pieces.Select(p => (face, p)), symbol, section, "Wall Cornice");
        // Join and miter entries are indices into pieces, which keeps the order of plan.Pieces.
        return (pieces.Select(p => p.Id).ToList(), JoinAll(document, pieces, plan.Joins), RevitCorniceFamily.SetMiters(document, pieces, plan.Miters));
    }

    /// <summary>วางชิ้นเป็นคานตามคู่ (หน้าผนัง, ชิ้น) — ดันออกจากหน้าผนังครึ่งหนึ่งของระยะยื่น</summary>
    public static IReadOnlyList<FamilyInstance> Place(Document document, IEnumerable<(CorniceFace, CornicePiece)> pieces,
        FamilySymbol symbol, CorniceType section, string comment)
    {
        if (!symbol.IsActive) symbol.Activate();
        // Half the projection in feet, used as the distance out from the face; a 120 mm projection
        // gives 60 mm, about 0.197 ft.
        var pull = section.ProjectionMm / 2 / Mm;              // ระยะอัดออกจากหน้า (ฟุต)
        var made = new List<(FamilyInstance Instance, CorniceFace Face)>();
        foreach (var (face, piece) in pieces)
        {
            // Uses the host wall's level, falling back to the lowest level in the document.
            var level = document.GetElement(face.Host.LevelId) as Level
                        ?? new FilteredElementCollector(document).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation).First();
            var start = At(face, piece.StartU, piece.StartV, pull);
            var end = At(face, piece.EndU, piece.EndV, pull);

            var instance = document.Create.NewFamilyInstance(Line.CreateBound(start, end), symbol, level, StructuralType.Beam);
            instance.get_Parameter(BuiltInParameter.Z_JUSTIFICATION)?.Set(1);             // กึ่งกลางแนว
            instance.get_Parameter(BuiltInParameter.Y_JUSTIFICATION)?.Set(1);             // กึ่งกลางแนว
            instance.get_Parameter(BuiltInParameter.Z_OFFSET_VALUE)?.Set(0.0);            // ไม่เยื้อง
            instance.get_Parameter(BuiltInParameter.Y_OFFSET_VALUE)?.Set(0.0);            // ไม่เยื้อง
            instance.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.Set(comment);
            // Automatic end joins are turned off at both ends, so pieces are only joined through
            // JoinAll.
            StructuralFramingUtils.DisallowJoinAtEnd(instance, 0);
            StructuralFramingUtils.DisallowJoinAtEnd(instance, 1);
            made.Add((instance, face));
        }

        // Regenerate first, so the transforms read below reflect the placement.
        document.Regenerate();

        // ถ้าแกนตั้งของชิ้นชี้ออกจากผนัง หมุนหน้าตัด 90° รอบแกนแนว
        foreach (var (instance, face) in made)
        {
            // An absolute dot above 0.7 means the local Z is within about 45.6° of the outward
            // direction.
            var up = instance.GetTransform().BasisZ;
            if (Math.Abs(up.DotProduct(face.Out)) <= 0.7) continue;        // ตั้งถูกทางอยู่แล้ว
            instance.get_Parameter(BuiltInParameter.STRUCTURAL_BEND_DIR_ANGLE)?.Set(Math.PI / 2);
        }
        // Regenerate again, so callers see the rolled profiles.
        document.Regenerate();

        return made.Select(m => m.Instance).ToList();
    }

    /// <summary>ต่อเรขาคณิตชิ้นที่ติดกัน ให้ชิ้นแรกเป็นตัวตัด — คืนจำนวนคู่ที่ต่อได้</summary>
    public static int JoinAll(Document document, IReadOnlyList<FamilyInstance> pieces, IEnumerable<CorniceJoin> joins)
    {
        var count = 0;
        foreach (var join in joins)
        {
            // Indices outside pieces throw an exception that is not caught here.
            var a = pieces[join.A]; var b = pieces[join.B];
            try
            {
                // Joins the pair only if it is not already joined, then switches the order if
                // needed so that a cuts b.
                if (!JoinGeometryUtils.AreElementsJoined(document, a, b))
                    JoinGeometryUtils.JoinGeometry(document, a, b);
                if (!JoinGeometryUtils.IsCuttingElementInJoin(document, a, b))
                    JoinGeometryUtils.SwitchJoinOrder(document, a, b);
                // Only pairs that finished without a Revit exception are counted; failed pairs are
                // skipped silently.
                count++;
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException) { }
        }
        return count;
    }

    /// <summary>ขนาดของชิ้นตามแกน across และ up (ฟุต) จากขอบของ solid ทั้งหมด รวมเรขาคณิตซ้อน</summary>
    private static (double Across, double Up) Extents(FamilyInstance piece, XYZ across, XYZ up)
        => Bounds(piece, across, up) is { } b ? (b.A1 - b.A0, b.U1 - b.U0) : (0, 0);

    /// <summary>Where the piece's solids reach along across and up (feet), nested geometry included; null with no solid.</summary>
    internal static (double A0, double A1, double U0, double U1)? Bounds(FamilyInstance piece, XYZ across, XYZ up)
    {
        // The sentinels stay unchanged when no solid is found, and the MaxValue check below then
        // returns null.
        double a0 = double.MaxValue, a1 = double.MinValue, u0 = double.MaxValue, u1 = double.MinValue;
        visit(piece.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine }));
        return a0 == double.MaxValue ? null : (a0, a1, u0, u1);

        void visit(GeometryElement? g)
        {
            if (g == null) return;
            foreach (GeometryObject go in g)
                switch (go)
                {
                    // Skips empty solids, whose volume is 1e-9 or less.
                    case Solid s when s.Volume > 1e-9:
                        foreach (Edge e in s.Edges)
                            foreach (var p in e.Tessellate())
                            {
                                a0 = Math.Min(a0, p.DotProduct(across)); a1 = Math.Max(a1, p.DotProduct(across));
                                u0 = Math.Min(u0, p.DotProduct(up)); u1 = Math.Max(u1, p.DotProduct(up));
                            }
                        break;
                    // Recurses into nested instances through their instance geometry, so the
                    // points are in model coordinates.
                    case GeometryInstance gi: visit(gi.GetInstanceGeometry()); break;
                }
        }
    }

    /// <summary>หมุนชิ้นรอบแกนแนวให้แกนตั้งหันไปทาง normal</summary>
    public static void Roll(Document document, FamilyInstance piece, XYZ normal)
    {
        // Parsing the name yields the STRUCTURAL_BEND_DIR_ANGLE enum value.
        const string dir = nameof(BuiltInParameter.STRUCTURAL_BEND_DIR_ANGLE);
        var angle = piece.get_Parameter((BuiltInParameter)Enum.Parse(typeof(BuiltInParameter), dir));
        // Stops if the parameter is missing or read-only, or if the piece is not placed on a
        // straight line.
        if (angle == null || angle.IsReadOnly || piece.Location is not LocationCurve location
            || location.Curve is not Line axis) return;

        var alongDir = axis.Direction.Normalize();
        // Removes the axis component from normal, so the target is perpendicular to the beam.
        var want = (normal - alongDir * normal.DotProduct(alongDir)).Normalize();
        var cur = piece.GetTransform().BasisZ.Normalize();
        // Signed angle from the current up to the target about the axis: atan2 of the sine over
        // the cosine. For example, cur = Z and want = Y about axis X gives −π/2.
        var delta = Math.Atan2(alongDir.DotProduct(cur.CrossProduct(want)), cur.DotProduct(want));
        if (Math.Abs(delta) < 1e-4) return;

        // The original angle is kept, so a retry starts from it and not from the changed value.
        var before = angle.AsDouble();
        angle.Set(before + delta);
        document.Regenerate();

        // ถ้ายังไม่ตรง ลองหมุนทิศตรงข้าม
        if (piece.GetTransform().BasisZ.DotProduct(want) < 0.9999) { angle.Set(before - delta); document.Regenerate(); }
    }
}
