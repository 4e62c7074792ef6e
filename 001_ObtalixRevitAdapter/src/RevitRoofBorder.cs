using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Obtalix.Core.WallCornice;

namespace Obtalix.Revit.Adapter;

/// <summary>
/// What Revit knows about roof borders (ครอบขอบหลังคา) — read and write —
/// against the pure plan of <see cref="RoofBorderPlanner"/>.
///
/// A placed piece is a structural framing instance (the flashing family) run
/// along one outer edge of the roof's top, at the height of that edge.
/// </summary>
public static class RevitRoofBorder
{
    private const double Mm = 304.8; // document units are feet

    /// <summary>Only footprint roofs are offered.</summary>
    public static bool Offered(Element element) => element is FootPrintRoof;

    /// <summary>
    /// The outer edge of the roof's top, counter-clockwise in plan, so the roof
    /// lies left of every edge and the planner keeps the order; each edge with
    /// the plane of the upper face it bounds. An edge is an eave when it is level
    /// and its face falls away outward. Null when the top's edges don't close.
    /// </summary>
    public static RoofOutline? Read(FootPrintRoof roof)
    {
        var shared = RevitRoofCovering.UpperEdges(roof);

        // An edge of only one upper face bounds the top; one shared by two is a ridge, hip or
        // valley.
        var rest = shared.Values.Where(e => e.Faces.Count == 1).Select(e => (e.A, e.B, Face: e.Faces[0])).ToList();
        List<(XYZ A, XYZ B, PlanarFace Face)>? outer = null;

        while (rest.Count > 0)
        {
            var loop = new List<(XYZ A, XYZ B, PlanarFace Face)> { rest[0] };
            rest.RemoveAt(0);
            var closed = true;

            // Walk on from the end of the last edge until the loop is back at its start.
            while (!Near(loop[^1].B, loop[0].A))
            {
                var at = loop[^1].B;
                var next = rest.FindIndex(e => Near(e.A, at) || Near(e.B, at));
                if (next < 0) { closed = false; break; }
                var e = rest[next];
                rest.RemoveAt(next);
                loop.Add(Near(e.A, at) ? e : (e.B, e.A, e.Face));
            }

            // The largest closed loop in plan is the roof's outer edge; the others are openings.
            if (closed && (outer is null || Math.Abs(Area(loop)) > Math.Abs(Area(outer)))) outer = loop;
        }

        if (outer is null || outer.Count < 3) return null;

        // Counter-clockwise: a clockwise loop is walked backwards.
        if (Area(outer) < 0)
        {
            outer.Reverse();
            outer = outer.Select(e => (e.B, e.A, e.Face)).ToList();
        }

        var edges = new List<RoofEdge>();
        var tops = new List<CeilingUnderside>();

        foreach (var (a, b, face) in outer)
        {
            var normal = face.FaceNormal;
            // Level within a millimetre.
            var level = Math.Abs(a.Z - b.Z) * Mm < 1;
            // Outward is right of the edge, the roof lying left of it.
            var d = new XYZ(b.X - a.X, b.Y - a.Y, 0).Normalize();
            var falls = normal.X * d.Y - normal.Y * d.X > 0.05;

            edges.Add(new RoofEdge(a.X * Mm, a.Y * Mm, b.X * Mm, b.Y * Mm, level && falls, level));

            // The face's plane solved for z = A·x + B·y + C, C in millimetres.
            var ax = -normal.X / normal.Z;
            var ay = -normal.Y / normal.Z;
            tops.Add(new CeilingUnderside(ax, ay, (face.Origin.Z - ax * face.Origin.X - ay * face.Origin.Y) * Mm));
        }

        return new RoofOutline(roof, edges, tops);
    }

    private static bool Near(XYZ a, XYZ b) => a.DistanceTo(b) * Mm < 1;

    /// <summary>Twice the signed plan area; positive when counter-clockwise.</summary>
    private static double Area(IReadOnlyList<(XYZ A, XYZ B, PlanarFace Face)> loop) =>
        loop.Sum(e => e.A.X * e.B.Y - e.B.X * e.A.Y);

    /// <summary>
    /// One end of a piece on the roof, in feet: its plan point at the height
    /// of the upper face along its edge.
    /// </summary>
    public static XYZ At(RoofOutline roof, RoofPiece piece, bool end)
    {
        var (x, y) = end ? (piece.X1, piece.Y1) : (piece.X0, piece.Y0);
        return new XYZ(x / Mm, y / Mm, roof.Tops[piece.Edge].At(x, y) / Mm);
    }

    /// <summary>
    /// The flashing's section from its real geometry — a piece placed for the
    /// moment and rolled back: how far it reaches left of its line (inner, over
    /// the roof), right of it (outer), below and above, in millimetres.
    /// </summary>
    public static FlashingProfile Measure(Document document, FamilySymbol symbol)
    {
        // Everything made here is rolled back in finally; the values outlive the piece.
        using var tx = new Transaction(document, "วัดหน้าตัดครอบ (ย้อนคืน)");
        tx.Start();
        try
        {
            if (!symbol.IsActive) symbol.Activate();
            // Placed as a piece is placed: a beam along X, so left is +Y and up is +Z.
            var level = new FilteredElementCollector(document).OfClass(typeof(Level)).Cast<Level>()
                .OrderBy(l => l.Elevation).First();
            var z = level.Elevation + 10;
            var instance = document.Create.NewFamilyInstance(
                Line.CreateBound(new XYZ(0, 0, z), new XYZ(10, 0, z)), symbol, level, StructuralType.Beam);
            document.Regenerate();

            // With no solid the section is empty.
            return RevitWallCornice.Bounds(instance, XYZ.BasisY, XYZ.BasisZ) is (var y0, var y1, var z0, var z1)
                ? new FlashingProfile(symbol.Id, Math.Max(0, y1) * Mm, Math.Max(0, -y0) * Mm, Math.Max(0, z - z0) * Mm, Math.Max(0, z1 - z) * Mm)
                : new FlashingProfile(symbol.Id, 0, 0, 0, 0);
        }
        finally { tx.RollBack(); }
    }

    /// <summary>
    /// The type that cuts its corners at 45°: the picked one when its family
    /// carries the mitre cuts (<see cref="RevitCorniceFamily.AxisOf"/>); null when
    /// it doesn't, and the pieces are built square.
    /// </summary>
    public static FamilySymbol? Mitred(Document document, FamilySymbol symbol) =>
        RevitCorniceFamily.AxisOf(symbol) is not null ? symbol : null;

    /// <summary>
    /// Places one framing piece per planned piece, joins the pieces the plan
    /// pairs (the running one cutting) and sets the mitres at square corners.
    /// Nothing is committed here.
    /// </summary>
    /// <returns>The pieces' ids and how many pairs were joined.</returns>
    public static (IReadOnlyList<ElementId> Placed, int Joined) Make(
        Document document, RoofOutline outline, RoofBorderPlan plan, FamilySymbol symbol)
    {
        if (!symbol.IsActive) symbol.Activate();
        var level = document.GetElement(outline.Roof.LevelId) as Level
                    ?? new FilteredElementCollector(document).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation).First();

        var pieces = new List<FamilyInstance>();
        foreach (var piece in plan.Pieces)
        {
            var instance = document.Create.NewFamilyInstance(
                Line.CreateBound(At(outline, piece, false), At(outline, piece, true)), symbol, level, StructuralType.Beam);
            instance.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.Set("Roof Border");
            // Revit's own end joins would stretch or trim the pieces; the plan's joins and mitres
            // are set below instead.
            StructuralFramingUtils.DisallowJoinAtEnd(instance, 0);
            StructuralFramingUtils.DisallowJoinAtEnd(instance, 1);
            pieces.Add(instance);
        }

        document.Regenerate();
        var joined = RevitWallCornice.JoinAll(document, pieces, plan.Joins);

        // A piece mitred at its end meets, at that corner, the next edge's piece mitred at its
        // start.
        var miters = new List<CorniceMiter>();
        for (var i = 0; i < plan.Pieces.Count; i++)
        {
            if (!plan.Pieces[i].MiterEnd) continue;
            var next = (plan.Pieces[i].Edge + 1) % outline.Edges.Count;
            var j = plan.Pieces.ToList().FindIndex(p => p.Edge == next && p.MiterStart);
            if (j >= 0) miters.Add(new CorniceMiter(i, true, j, false));
        }
        RevitCorniceFamily.SetMiters(document, pieces, miters);

        return (pieces.Select(p => p.Id).ToList(), joined);
    }
}
