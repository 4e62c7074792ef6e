using Autodesk.Revit.DB;
using Obtalix.Core.RoofCovering;

namespace Obtalix.Revit.Adapter;

/// <summary>
/// What Revit knows about roof covering — read and write — against the pure
/// geometry of the roof's lines.
///
/// A placed part is an adaptive component instance spanning one run between
/// two of the roof's points, marked by its keynote.
/// </summary>
public static class RevitRoofCovering
{
    private const double Mm = 304.8; // document units are feet

    /// <summary>Only footprint and extrusion roofs are offered.</summary>
    public static bool Offered(Element element) =>
        element is FootPrintRoof || element is ExtrusionRoof;

    /// <summary>
    /// Revit already cut this roof, so every open edge of its upper faces is a
    /// ridge, a valley or an outer eave. Only faces that look upward are read;
    /// its own side walls are ignored by direction.
    /// </summary>
    /// <param name="ignore">Instances not to count as built — the ones being
    /// designed, which only come back if they actually exist.</param>
    public static IReadOnlyList<RoofLine> Read(
        Document document, RoofBase roof, ICollection<ElementId>? ignore = null)
    {
        var shared = UpperEdges(roof);

        var caps = Caps(document, ignore);
        var lines = new List<RoofLine>();

        foreach (var (a, b, planes) in shared.Values)
        {
            var delta = b - a;
            var horizontal = Math.Abs(delta.Z) < 1e-3;

            RoofLineKind kind;
            XYZ normal;

            // An edge shared by two or more upper faces is a crease; an edge seen on only one
            // upper face is a boundary of the roof top.
            if (planes.Count >= 2)
            {
                var mid = (a + b) / 2;
                var inward = planes[0].FaceNormal.CrossProduct(delta.Normalize());
                var probe = mid + inward * 0.1;
                // Project returns null when the point falls outside the face's boundary, so the
                // probe is moved to the other side of the edge.
                if (planes[0].Project(probe) is null) probe = mid - inward * 0.1;

                // The probe lies just inside the first face; if it sits on or above the second
                // face's plane the two faces form a concave crease, so the edge is kept only when
                // the probe falls below, i.e. the faces bend down away from each other.
                if ((probe - planes[1].Origin).DotProduct(planes[1].FaceNormal) > -1e-6) continue;

                // A level crease is a ridge; a sloping one where faces meet is read as a hip.
                kind = horizontal ? RoofLineKind.Ridge : RoofLineKind.Hip;
                // The summed normals are not normalized, so the result's length grows with the
                // number of faces.
                normal = planes.Aggregate(XYZ.Zero, (sum, f) => sum + f.FaceNormal);
            }
            else
            {
                // A level edge on a single face is skipped, so level outer edges never become
                // eaves.
                if (horizontal) continue; // top of a wall
                kind = RoofLineKind.Rake;
                normal = planes[0].FaceNormal;
            }

            var line = new RoofLine(kind, P(a), P(b), false, new P3(normal.X, normal.Y, normal.Z));

            // Covered is set from any adaptive generic model run lying along the line, whatever
            // its keynote.
            lines.Add(line with { Covered = caps.Any(c => Along(line, c.A, c.B)) });
        }

        return lines;
    }

    /// <summary>
    /// The straight edges of the roof's upper faces, each once under its <see cref="Key"/>, with
    /// the faces that hold it.
    /// </summary>
    internal static Dictionary<string, (XYZ A, XYZ B, List<PlanarFace> Faces)> UpperEdges(RoofBase roof)
    {
        var faces = new List<PlanarFace>();

        foreach (var geometry in roof.get_Geometry(new Options()) ?? Enumerable.Empty<GeometryObject>())
        {
            if (geometry is not Solid solid) continue;

            foreach (var face in solid.Faces)
            {
                if (face is not PlanarFace planar) continue;

                var normal = planar.FaceNormal;
                // The 0.05 threshold keeps faces whose normal points upward by roughly 3 degrees
                // or more; vertical and downward faces are dropped.
                if (normal is not null && normal.Z > 0.05) faces.Add(planar);
            }
        }

        var shared = new Dictionary<string, (XYZ A, XYZ B, List<PlanarFace> Faces)>();

        foreach (var face in faces)
        {
            foreach (EdgeArray loop in face.EdgeLoops)
            foreach (Edge edge in loop)
            {
                if (edge.AsCurve() is not Line line) continue;

                var a = line.GetEndPoint(0);
                var b = line.GetEndPoint(1);

                // Ends are rounded to whole millimetres, so two faces whose shared edge differs by
                // float noise still land on one key; points less than about 0.5 mm apart merge.
                var key = Key(a, b);
                if (!shared.TryGetValue(key, out var entry)) shared[key] = entry = (a, b, new List<PlanarFace>());
                entry.Faces.Add(face);
            }
        }

        return shared;
    }

    /// <summary>
    /// Identity is the two ends, in either order: the faces meeting at an edge
    /// walk it in opposite directions, so the ends are ordered here.
    /// </summary>
    private static string Key(XYZ a, XYZ b)
    {
        static string K(XYZ p) =>
            $"{Math.Round(p.X * Mm)},{Math.Round(p.Y * Mm)},{Math.Round(p.Z * Mm)}";

        var pair = new[] { K(a), K(b) };

        // Ordinal ordering makes the key the same whichever way the edge is walked.
        return string.CompareOrdinal(pair[0], pair[1]) >= 0
            ? pair[1] + "|" + pair[0]
            : pair[0] + "|" + pair[1];
    }

    private static P3 P(XYZ p) => new(p.X * Mm, p.Y * Mm, p.Z * Mm);
    private static XYZ X(P3 p) => new(p.X / Mm, p.Y / Mm, p.Z / Mm);

    /// <summary>
    /// Every adaptive instance carrying the roof covering keynote that lies
    /// along one of this roof's lines.
    /// </summary>
    public static IReadOnlyList<ElementId> Ours(Document document, RoofBase roof)
    {
        var lines = Read(document, roof, null);
        var ours = new List<ElementId>();

        foreach (var instance in new FilteredElementCollector(document)
                     .OfClass(typeof(FamilyInstance))
                     .OfCategory(BuiltInCategory.OST_GenericModel)
                     .Cast<FamilyInstance>())
        {
            var keynote = instance.get_Parameter(BuiltInParameter.KEYNOTE_PARAM)?.AsString();
            if (keynote != "Roof Covering") continue;
            if (!AdaptiveComponentInstanceUtils.IsAdaptiveComponentInstance(instance)) continue;

            var points = AdaptiveComponentInstanceUtils
                .GetInstancePlacementPointElementRefIds(instance)
                .Select(id => document.GetElement(id))
                .OfType<ReferencePoint>().Select(r => P(r.Position)).ToList();

            // Only the first and last placement points are compared, matching how Make places a
            // piece.
            if (points.Count >= 2 && lines.Any(l => Along(l, points[0], points[^1])))
                ours.Add(instance.Id);
        }

        return ours;
    }

    /// <summary>
    /// The runs of every adaptive generic model instance in the document, end
    /// to end; a roof line one of them lies along counts as covered.
    /// </summary>
    private static List<(P3 A, P3 B)> Caps(Document document, ICollection<ElementId>? ignore)
    {
        var caps = new List<(P3 A, P3 B)>();

        foreach (var instance in new FilteredElementCollector(document)
                     .OfClass(typeof(FamilyInstance))
                     .OfCategory(BuiltInCategory.OST_GenericModel)
                     .Cast<FamilyInstance>())
        {
            if (!AdaptiveComponentInstanceUtils.IsAdaptiveComponentInstance(instance)) continue;
            if (ignore is not null && ignore.Contains(instance.Id)) continue;

            var points = AdaptiveComponentInstanceUtils
                .GetInstancePlacementPointElementRefIds(instance)
                .Select(id => document.GetElement(id))
                .OfType<ReferencePoint>().Select(r => P(r.Position)).ToList();

            if (points.Count >= 2) caps.Add((points[0], points[^1]));
        }

        return caps;
    }

    private static bool Along(RoofLine line, P3 a, P3 b)
    {
        var d = line.B - line.A;
        var length = d.Length;

        bool On(P3 p)
        {
            var w = p - line.A;
            // t is the projection of w on the line in millimetres, measured from A; dividing by
            // length again below turns it into a fraction of d.
            var t = (w.X * d.X + w.Y * d.Y + w.Z * d.Z) / length;
            // Tolerance is 150 mm both off the line and past either end, so a run slightly longer
            // or offset from the roof line still counts as lying along it.
            return (w - d * (t / length)).Length < 150 && t > -150 && t < length + 150;
        }

        // Both ends must lie along the line and the run must be longer than 1 mm, so a zero-length
        // run never covers anything.
        return On(a) && On(b) && (b - a).Length > 1;
    }

    // --- writing ------------------------------------------------------------

    public static IReadOnlyList<FamilySymbol> CapTypes(Document document) =>
        new FilteredElementCollector(document)
            .OfClass(typeof(FamilySymbol))
            .OfCategory(BuiltInCategory.OST_GenericModel)
            .Cast<FamilySymbol>()
            .Where(s => s.Family.FamilyPlacementType == FamilyPlacementType.Adaptive)
            .OrderBy(s => s.Family.Name + " : " + s.Name, StringComparer.CurrentCulture)
            .ToList();

    public static string Name(FamilySymbol symbol) => symbol.Family.Name + " : " + symbol.Name;

    /// <summary>Guess which type of a part is meant, from what its names say.</summary>
    public static string? Guess(CoverPart part, IEnumerable<string> names)
    {
        // Names holding these words are excluded before any part is matched.
        var all = names.Where(n => !Has(n, "Point Adaptive", "Tile", "Curtain")).ToList();

        return part switch
        {
            CoverPart.Ridge => all.FirstOrDefault(n => Has(n, "Ridge", "ครอบสัน")
                                                       && !Has(n, "End", "หางมน", "ปิดจั่ว", "3 ทาง", "4 ทาง", "Way", "Tee", "Cross")),
            CoverPart.HipEnd => all.FirstOrDefault(n => Has(n, "Hip End", "หางมน")),
            CoverPart.RidgeEnd => all.FirstOrDefault(n => Has(n, "Ridge End", "ปิดจั่ว")),
            CoverPart.Junction3 => all.FirstOrDefault(n => Has(n, "3 ทาง", "3-Way", "3 Way", "Tee")),
            _ => all.FirstOrDefault(n => Has(n, "4 ทาง", "4-Way", "4 Way", "Cross"))
        };

        static bool Has(string n, params string[] words) =>
            words.Any(w => n.Contains(w, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Places one adaptive instance per piece. Nothing is committed here; the tally
    /// says how many were skipped because their part had no type chosen or its
    /// family has fewer than two placement points.
    /// </summary>
    public static (IReadOnlyList<ElementId> Placed, int Skipped) Make(
        Document document, IEnumerable<CoverPiece> pieces,
        IReadOnlyDictionary<CoverPart, FamilySymbol> types)
    {
        var placed = new List<ElementId>();
        int skipped = 0;

        foreach (var piece in pieces)
        {
            if (!types.TryGetValue(piece.Part, out var symbol)) { skipped++; continue; }
            // A type must be active before an instance of it can be created.
            if (!symbol.IsActive) symbol.Activate();

            var instance = AdaptiveComponentInstanceUtils.CreateAdaptiveComponentInstance(document, symbol);
            var points = AdaptiveComponentInstanceUtils
                .GetInstancePlacementPointElementRefIds(instance)
                .Select(document.GetElement).OfType<ReferencePoint>().ToList();

            if (points.Count < 2)
            {
                // The instance was already created, so it is deleted to leave no stray element
                // behind.
                document.Delete(instance.Id);
                skipped++;
                continue;
            }

            // Inner placement points, if any, are left where the family put them.
            points[0].Position = X(piece.A);
            points[^1].Position = X(piece.B);
            // The keynote is what Ours later uses to recognise these instances.
            instance.get_Parameter(BuiltInParameter.KEYNOTE_PARAM)?.Set("Roof Covering");
            placed.Add(instance.Id);
        }

        return (placed, skipped);
    }

    /// <summary>
    /// The eight corners of a box 200 mm wide and 100 mm high standing on the
    /// piece's run.
    /// </summary>
    public static XYZ[] Box(CoverPiece piece)
    {
        var a = X(piece.A);
        var b = X(piece.B);
        var along = (b - a).Normalize();
        var across = XYZ.BasisZ.CrossProduct(along);
        // A vertical run has no horizontal cross direction, so the X axis is used instead.
        across = across.GetLength() < 1e-6 ? XYZ.BasisX : across.Normalize();

        XYZ Q(XYZ at, double s, double u) => at + across * s + XYZ.BasisZ * u;

        // Half the 200 mm width, in feet.
        const double half = 100 / Mm;
        const double thick = 100 / Mm;

        return new[]
        {
            Q(a, -half, 0), Q(b, -half, 0), Q(b, half, 0), Q(a, half, 0),
            Q(a, -half, thick), Q(b, -half, thick), Q(b, half, thick), Q(a, half, thick)
        };
    }
}
