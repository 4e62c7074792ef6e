using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Obtalix.Core.WallCornice;

namespace Obtalix.Revit.Adapter;

/// <summary>
/// A ceiling's sketch loops as point chains in plan millimetres, with its
/// underside plane and the number of curved edges the chains stand in for.
/// </summary>
public sealed record CeilingOutline(
    Ceiling Ceiling,
    IReadOnlyList<IReadOnlyList<(double X, double Y)>> Loops,
    CeilingUnderside Underside,
    int CurvedEdges);

public static class RevitCeilingBorder
{
    /// <summary>
    /// Revit's internal length is the foot; one foot is 304.8 mm, so this factor converts both
    /// ways.
    /// </summary>
    private const double Mm = 304.8;

    /// <summary>The border plane and its loops, or null when nothing reads.</summary>
    public static CeilingOutline? Read(Document document, Ceiling ceiling)
    {
        if (document.GetElement(ceiling.SketchId) is not Sketch sketch
            || ceiling.get_BoundingBox(null) is not { } box)
        {
            return null;
        }

        var loops = new List<IReadOnlyList<(double X, double Y)>>();
        var curved = 0;

        foreach (CurveArray profile in sketch.Profile)
        {
            var curves = profile.Cast<Curve>().ToList();
            // Arcs and splines are reduced to their endpoints, so this count records how many
            // edges the chains straighten.
            curved += curves.Count(c => c is not Line);

            var chain = Chain(curves);

            // Below three the loop has nothing to hand the composition.
            if (chain is { Count: >= 3 })
            {
                loops.Add(chain);
            }
        }

        // Nothing oriented beneath it leaves the plane level.
        return new CeilingOutline(ceiling, loops, Underside(ceiling)
                                                   ?? new CeilingUnderside(0, 0, box.Min.Z * Mm),
            curved);
    }

    /// <summary>The plane of the largest downward-facing face, or null when there is none.</summary>
    private static CeilingUnderside? Underside(Ceiling ceiling)
    {
        PlanarFace? best = null;

        foreach (var part in ceiling.get_Geometry(new Options())
                                    ?? Enumerable.Empty<GeometryObject>())
        {
            if (part is not Solid s)
            {
                continue;
            }

            foreach (Face face in s.Faces)
            {
                if (face is not PlanarFace p)
                {
                    continue;
                }

                var faceNormal = p.FaceNormal;

                // Only faces whose normal points down by more than a small slope count, so
                // near-vertical side faces are never taken for the underside.
                if (faceNormal != null && faceNormal.Z < -0.05
                    && (best == null || p.Area > best.Area))
                {
                    best = p;
                }
            }
        }

        if (best == null)
        {
            return null;
        }

        var point = best.Origin;
        var normal = best.FaceNormal;
        // The plane is solved for z as z = ax·x + ay·y + c; for a face tilted so its normal is (0,
        // 0.6, -0.8), ay is 0.75, so z rises 0.75 for each unit of y.
        var ax = -normal.X / normal.Z;
        var ay = -normal.Y / normal.Z;

        // The offset is converted from feet to millimetres while the slopes stay unitless, since a
        // slope is a ratio.
        return new CeilingUnderside(ax, ay, (point.Z - ax * point.X - ay * point.Y) * Mm);
    }

    /// <summary>
    /// One loop in order, joining curves whose endpoints meet within a small
    /// tolerance; null when the curves do not join up.
    /// </summary>
    private static List<(double X, double Y)>? Chain(List<Curve> curves)
    {
        if (curves.Count == 0)
        {
            return null;
        }

        var rest = curves.ToList();
        var first = rest[0];
        rest.RemoveAt(0);

        var chain = new List<XYZ> { first.GetEndPoint(0) };
        var at = first.GetEndPoint(1);

        while (rest.Count > 0)
        {
            // Each curve adds only its start point, so a closed loop of n curves gives n points
            // without repeating the first.
            chain.Add(at);
            var next = rest.FindIndex(c => Near(c.GetEndPoint(0), at) || Near(c.GetEndPoint(1), at));

            if (next < 0)
            {
                return null;
            }

            var curve = rest[next];
            rest.RemoveAt(next);
            // Sketch curves may run either way, so whichever end meets the current point decides
            // the next point.
            at = Near(curve.GetEndPoint(0), at) ? curve.GetEndPoint(1) : curve.GetEndPoint(0);
        }

        return chain.Select(p => (p.X * Mm, p.Y * Mm)).ToList();
    }

    /// <summary>
    /// Only X and Y are compared, since sketch loops lie in one plane and are read in plan.
    /// </summary>
    private static bool Near(XYZ a, XYZ b)
        => System.Math.Abs(a.X - b.X) < 1e-4 && System.Math.Abs(a.Y - b.Y) < 1e-4;

    /// <summary>
    /// A ceiling edge as the host of a run. The reference is left empty; the
    /// edge stands on its own geometry.
    /// </summary>
    /// <param name="ceiling">The ceiling the edge lies in.</param>
    /// <param name="edge">The edge, in plan millimetres.</param>
    public static CorniceFace Face(Ceiling ceiling, SweepFace edge)
        => new(
            Reference: null!,
            Host: ceiling,
            Origin: new XYZ(edge.X0 / Mm, edge.Y0 / Mm, 0),
            Along: new XYZ((edge.X1 - edge.X0) / Mm, (edge.Y1 - edge.Y0) / Mm, 0).Normalize(),
            Out: new XYZ(edge.NX, edge.NY, 0),
            Openings: []);

    public static bool Offered(Element element) => element is Ceiling;
}
