namespace Obtalix.Core.Pond;

/// <summary>A pond in plan: its outline and its shape.
///
/// The outline is the outer edge of the working toe — the berm at the rim that
/// carries movement and construction, and the line the earthworks run to. The
/// pond is its shape measured from that edge, so it varies in direction but
/// never in distance.</summary>
public sealed class PondDesign
{
    /// <summary>
    /// Slope of the last tier, taken as the run per unit of rise beyond the profile's end; Level
    /// and Reach both divide or multiply by it.
    /// </summary>
    private readonly double _outerSlope;

    /// <summary>The outer edge of the working toe. May be drawn rough; it is
    /// taken as the convex hull of the points given.</summary>
    public IReadOnlyList<PondPoint> Outline { get; }

    /// <summary>The shape from the outer edge to the floor.</summary>
    public IReadOnlyList<PondTier> Tiers { get; }

    /// <summary>The shape as a single radial profile measured from the outer edge.</summary>
    public PondProfile Profile { get; }

    public PondDesign(IReadOnlyList<PondPoint> outline, IReadOnlyList<PondTier> tiers)
    {
        // Checked on the hull, so points that collapse to fewer than three after dedup or hull
        // are refused here.
        Outline = Hull(outline);
        if (Outline.Count < 3) throw new ArgumentException("The bottom outline needs three points or more.", nameof(outline));
        Tiers = tiers;
        Profile = PondProfile.From(tiers);
        // An empty tier list throws here, after the outline is already built.
        _outerSlope = tiers[^1].Slope;
    }

    /// <summary>Where a point lies against the outline: zero on it, negative
    /// inside, growing outward. Measured perpendicular to the nearest edge, so
    /// offsetting it gives a line a constant distance from the outer edge.</summary>
    public double Offset(double x, double y)
    {
        // Starts at the lowest double so the first edge always wins the first comparison.
        var offset = double.MinValue;
        for (var i = 0; i < Outline.Count; i++)
        {
            var (prev, edge) = (Outline[i], Outline[(i + 1) % Outline.Count]);
            var (ex, ey) = (edge.X - prev.X, edge.Y - prev.Y);
            var length = Math.Sqrt(ex * ex + ey * ey);

            // Cross product of the edge with the point, over its length: the
            // distance to the edge's line, signed so that inside is negative for
            // the anticlockwise outline the hull gives.
            var d = ((x - prev.X) * ey - (y - prev.Y) * ex) / length;

            // For a convex polygon the largest signed edge distance is the offset: inside, every
            // edge is negative and the nearest is the largest; outside, it is the distance to the
            // farthest-out edge's line, which at a corner runs past the true distance to the
            // vertex.
            offset = Math.Max(offset, d);
        }
        return offset;
    }

    /// <summary>The designed level at a plan position on the ground.
    ///
    /// Beyond the profile this is the outer slope, continued from the top of
    /// the profile until it is back at ground level. A position past the point
    /// where the slope meets the ground comes back empty.</summary>
    public double? Level(double x, double y, double ground)
    {
        var inFrom = Offset(x, y);
        if (inFrom <= Profile.End) return Profile.LevelAt(inFrom);

        // Run past the profile's end divided by the slope gives rise: 6 m out on a slope of 3 is 2
        // m of height.
        var fromRow = (inFrom - Profile.End) / _outerSlope;
        var row = Profile.Top;

        // Outside the profile the surface either climbs back to the ground (a
        // cut slope) or falls away to it (a fill slope), and stops there.
        if (ground >= row)
        {
            var level = row + fromRow;
            // A cut slope ends on reaching the ground; at or above it the position is outside the
            // design.
            return level < ground ? level : null;
        }

        var fall = row - fromRow;
        // A fill slope ends where it falls to the ground, so a level equal to the ground also
        // returns empty.
        return fall > ground ? fall : null;
    }

    /// <summary>How far out from the outer edge the pond's influence extends
    /// for a given ground level: the end of the profile, then the outer slope
    /// until the surface is back at that level.</summary>
    public double Reach(double ground)
        => Profile.End + Math.Abs(Profile.Top - ground) * _outerSlope;

    /// <summary>The outer edge pushed outward, parallel to itself — a polygon, so
    /// a ring with no level of its own.</summary>
    public IReadOnlyList<PondPoint> Ring(double offset)
    {
        var n = Outline.Count;
        var result = new PondPoint[n];
        for (var i = 0; i < n; i++)
        {
            var (before, point, after) = (Outline[(i + n - 1) % n], Outline[i], Outline[(i + 1) % n]);

            // The outward direction of each of the two edges meeting here.
            var (ax, ay) = Normal(before, point);
            var (bx, by) = Normal(point, after);

            // The sum of the two normals is the bisector. Scaled by its
            // projection on either normal, every vertex sits exactly `offset`
            // from both edges however sharp the corner.
            var nsum = ax + bx;
            var nsum2 = ay + by;
            // Worked case: a square corner has normals (1,0) and (0,1); the sum (1,1) projects to
            // 1 on either, so the vertex moves (offset, offset), offset from both edges. A
            // negative offset moves inward.
            result[i] = new PondPoint(point.X + nsum * offset / (ax * nsum + ay * nsum2), point.Y + nsum2 * offset / (ax * nsum + ay * nsum2));
        }
        return result;
    }

    private static (double X, double Y) Normal(PondPoint a, PondPoint b)
    {
        var (ex, ey) = (b.X - a.X, b.Y - a.Y);
        var length = Math.Sqrt(ex * ex + ey * ey);
        // Rotating the edge a quarter turn clockwise points outward for an anticlockwise outline.
        return (ey / length, -ex / length);
    }

    /// <summary>The outer edge must be a polygon whatever the order the points
    /// were drawn in — clicked clockwise, anticlockwise, scrambled — so it is
    /// taken as the convex hull of the points, wound anticlockwise, which both
    /// Offset and Ring rely on.</summary>
    private static IReadOnlyList<PondPoint> Hull(IReadOnlyList<PondPoint> points)
    {
        // Andrew's monotone chain, for a pond's outline.

        var sorted = points
            .Distinct()
            .OrderBy(p => p.X).ThenBy(p => p.Y)
            .ToList();

        // Too few distinct points for a polygon; callers then get an outline that Offset and Ring
        // cannot treat as an area.
        if (sorted.Count < 3) return sorted;

        static double Cross(PondPoint o, PondPoint a, PondPoint b)
            => (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);

        var hull = new List<PondPoint>();

        foreach (var p in sorted)
        {
            while (hull.Count >= 2 && Cross(hull[^2], hull[^1], p) <= 1e-12) hull.RemoveAt(hull.Count - 1);

            hull.Add(p);
        }

        // The upper chain may pop back only to the lower chain's last point, never into it.
        var floor = hull.Count + 1;

        for (var i = sorted.Count - 2; i >= 0; i--)
        {
            while (hull.Count >= floor && Cross(hull[^2], hull[^1], sorted[i]) <= 1e-12) hull.RemoveAt(hull.Count - 1);

            hull.Add(sorted[i]);
        }

        // The last point added is the first sorted point, already at the start.
        hull.RemoveAt(hull.Count - 1);
        return hull;
    }
}

/// <summary>The drawn outline was too small for the shape given to it.</summary>
public sealed class PondTooSmallException(double inset) : Exception
{
    public double Inset { get; } = inset;
}
