namespace Obtalix.Core.Rebar;

/// <summary>One triangle of a triangle mesh — three corners, and a normal for each.</summary>
public readonly record struct FrTri(FrPt A, FrPt B, FrPt C, FrPt Na, FrPt Nb, FrPt Nc);

/// <summary>Geometry the footing and its rebar break down to before a host can draw it — rounded
/// polylines and triangle meshes. Host-free, so it runs and is measured without a host.</summary>
public static class FrSolid
{
    private static FrPt Sub(FrPt a, FrPt b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    private static FrPt Add(FrPt a, FrPt b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    private static FrPt Mul(FrPt a, double k) => new(a.X * k, a.Y * k, a.Z * k);
    private static double Dot(FrPt a, FrPt b) => (a.X * b.X) + (a.Y * b.Y) + (a.Z * b.Z);
    private static FrPt Cross(FrPt a, FrPt b) => new((a.Y * b.Z) - (a.Z * b.Y), (a.Z * b.X) - (a.X * b.Z), (a.X * b.Y) - (a.Y * b.X));
    private static double Len(FrPt a) => Math.Sqrt(Dot(a, a));
    private static FrPt Unit(FrPt a) { double l = Len(a); return l < 1e-12 ? new FrPt(0, 0, 0) : Mul(a, 1 / l); }

    /// <summary>Fillets a run of points on the plane they sit in — every corner is replaced by a
    /// `steps + 1`-point arc of `radius` between its two edges, its ends no further in than half its
    /// shorter edge, so a sharp hook is drawn as a smooth bend rather than a 90-degree knuckle.
    /// `closed` treats the last point as wrapping back to the first; an open run keeps its ends.
    /// Straight runs (no turn, or a full reversal) keep their point as it is.</summary>
    public static IReadOnlyList<FrPt> Rounded(IReadOnlyList<FrPt> pts, double radius, bool closed, int steps = 6)
    {
        int n = pts.Count;
        // An open run of fewer than three points has no inner corner and is returned as it was
        // given.
        if (n < 3 && !closed) return pts;
        var o = new List<FrPt>();
        for (int i = 0; i < n; i++)
        {
            if (!closed && (i == 0 || i == n - 1)) { o.Add(pts[i]); continue; }
            // The wrap on i - 1 and i + 1 is only used when the run is closed; an open run's ends
            // are handled before this.
            FrPt p = pts[((i - 1) + n) % n], c = pts[i], nx = pts[(i + 1) % n];
            FrPt us = Unit(Sub(p, c)), ue = Unit(Sub(nx, c));
            double th = Math.Acos(Math.Clamp(Dot(us, ue), -1, 1));
            // A zero angle is a full reversal and an angle of π is a straight line; neither has a
            // usable bisector, so the point is kept.
            if (th < 1e-6 || Math.PI - th < 1e-6) { o.Add(c); continue; }

            // Half the shorter edge is the most a fillet may take, so the two fillets at the ends
            // of one edge never overlap.
            double rEdge = 0.5 * Math.Min(Len(Sub(p, c)), Len(Sub(nx, c)));
            double r2 = radius;
            double d = r2 / Math.Tan(th / 2);
            // With the setback capped, the radius shrinks to match. At 90° tan(45°) = 1, so a
            // radius of 50 on a 60 mm edge gives d = 30 and r2 = 30.
            if (d > rEdge) { d = rEdge; r2 = d * Math.Tan(th / 2); }

            // The arc centre lies along the corner's bisector at r2 / sin(θ/2) from the corner.
            // For a 90° corner with r2 = 30 that is about 42.4.
            FrPt ctr = Add(c, Mul(Unit(Add(us, ue)), r2 / Math.Sin(th / 2)));
            FrPt va = Sub(Add(c, Mul(us, d)), ctr), vb = Sub(Add(c, Mul(ue, d)), ctr);
            double avv = Math.Acos(Math.Clamp(Dot(Unit(va), Unit(vb)), -1, 1));
            for (int s = 0; s <= steps; s++)
            {
                double f = (double)s / steps;
                double so = Math.Sin(avv);
                // Slerp between the two tangent points keeps every arc point at r2 from the
                // centre. avv is well away from 0 because straight runs were skipped, so so is
                // never zero.
                double t0 = Math.Sin((1 - f) * avv) / so, t1 = Math.Sin(f * avv) / so;
                o.Add(Add(ctr, Add(Mul(va, t0), Mul(vb, t1))));
            }
        }
        return o;
    }

    /// <summary>Sweeps a circle along a polyline into a triangle mesh — the same operation as a round
    /// profile swept along a curve, minus the host types, so a host whose only surface is a mesh
    /// gets a cage bar either way. Frames are transported rather than recomputed at each point, so
    /// there is no discontinuity where the path turns. `caps` fans a disk over each end when `closed`
    /// is false, so the result is a solid rather than an open shell.</summary>
    public static IEnumerable<FrTri> Tube(IReadOnlyList<FrPt> path, double diameter, bool closed, int sides = 10, bool caps = false)
    {
        int n = path.Count;
        if (n < 2) yield break;
        double rad = diameter / 2;

        // Tangents by the average of the two neighbouring segments' directions, so a bend has no cusp;
        // at a kink the tangent is the bisector of the two segments.
        FrPt[] tang = new FrPt[n];
        for (int i = 0; i < n; i++)
        {
            FrPt p = i > 0 ? path[i - 1] : (closed ? path[n - 1] : path[i]);
            FrPt q = i < n - 1 ? path[i + 1] : (closed ? path[0] : path[i]);
            FrPt t = Unit(Add(Unit(Sub(path[i], p)), Unit(Sub(q, path[i]))));
            // A full reversal cancels the average to zero, so the chord from the previous point to
            // the next is used.
            tang[i] = Len(t) < 1e-9 ? Unit(Sub(q, p)) : t;
        }
        FrPt a0 = tang[0];
        // The seed axis is chosen so it is not nearly parallel to the first tangent, which would
        // make the cross product degenerate.
        FrPt b = Math.Abs(a0.Z) < 0.9 ? new FrPt(0, 0, 1) : new FrPt(1, 0, 0);
        FrPt n0 = Unit(Cross(Cross(a0, b), a0));

        var rings = new List<(FrPt P, FrPt N)[]>();
        for (int i = 0; i < n; i++)
        {
            FrPt t = tang[i];
            if (i > 0)
            {
                FrPt tp = tang[i - 1], ax = Cross(tp, t);
                double s = Len(ax);
                if (s > 1e-9)
                {
                    ax = Mul(ax, 1 / s);
                    double f = Math.Clamp(Dot(tp, t), -1, 1);
                    // Rodrigues rotation of the normal by the turn between tangents, with f as the
                    // cosine and s as the sine. This keeps the rings from twisting.
                    n0 = Add(Add(Mul(n0, f), Mul(Cross(ax, n0), s)), Mul(ax, Dot(ax, n0) * (1 - f)));
                }
            }
            // Re-orthogonalising against the tangent stops rounding error building up along long
            // paths.
            n0 = Unit(Sub(n0, Mul(t, Dot(n0, t))));
            FrPt b0 = Cross(t, n0);
            var ring = new (FrPt P, FrPt N)[sides];
            for (int k = 0; k < sides; k++)
            {
                double ang = 2 * Math.PI * k / sides;
                FrPt rad1 = Add(Mul(n0, Math.Cos(ang)), Mul(b0, Math.Sin(ang)));
                ring[k] = (Add(path[i], Mul(rad1, rad)), rad1);
            }
            rings.Add(ring);
        }

        int segs = closed ? n : n - 1;
        for (int i = 0; i < segs; i++)
        {
            var r0 = rings[i];
            // The modulo closes the last segment back to ring 0 only when closed; for an open path
            // i + 1 never reaches n.
            var r1 = rings[(i + 1) % n];
            for (int k = 0; k < sides; k++)
            {
                int k1 = (k + 1) % sides;
                yield return new FrTri(r0[k].P, r1[k1].P, r1[k].P, r0[k].N, r1[k1].N, r1[k].N);
                yield return new FrTri(r0[k].P, r0[k1].P, r1[k1].P, r0[k].N, r0[k1].N, r1[k1].N);
            }
        }

        if (!caps || closed) yield break;
        // Each end gets a fan, a triangle per edge of its ring, all in one flat plane facing out of
        // the tube — the start against the path's direction, the end along it.
        ((FrPt P, FrPt N)[] Ring, FrPt Way)[] ends = [(rings[0], Mul(tang[0], -1)), (rings[n - 1], tang[n - 1])];
        foreach (var (ring, way) in ends)
            for (int k = 1; k + 1 < sides; k++)
                yield return ring == rings[n - 1]
                    ? new FrTri(ring[0].P, ring[k].P, ring[k + 1].P, way, way, way)
                    : new FrTri(ring[0].P, ring[k + 1].P, ring[k].P, way, way, way);
    }
}
