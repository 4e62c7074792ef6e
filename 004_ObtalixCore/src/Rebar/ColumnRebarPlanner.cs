using System;
using System.Collections.Generic;
using System.Linq;

namespace Obtalix.Core.Rebar;

public static class ColumnRebarPlanner
{
    /// <summary>Ties off the footing/pad face where the bundles start.</summary>
    public const double FootingTieOffset = 100d;

    /// <summary>
    /// The tie set's path(s) in the column's local frame, as closed loops.
    /// </summary>
    public static IReadOnlyList<(IReadOnlyList<CrPt> Loop, bool Closed, CrSet Set)> Loops(
        CrColumn c, ColumnRebarSettings s, CrTieZone zone)
    {
        static IReadOnlyList<CrPt> Box(double x0, double y0, double x1, double y1) =>
        [
            new(x0, y0, 0),
            new(x1, y0, 0),
            new(x1, y1, 0),
            new(x0, y1, 0),
        ];

        var dt = zone.Bar.D;
        var dl = s.Ties.Outer.D;
        var dm = s.Main.Bar.D;
        // Tie centreline sits one cover plus half a tie bar in from each face.
        var inset = c.CoverSide + (dt / 2);
        if (c.Shape == CrShape.Round)
        {
            // A round column gets one closed 24-point ring.
            var r = (c.B / 2) - inset;
            return
            [
                (Enumerable.Range(0, 24)
                    .Select(i => new CrPt(
                        r * Math.Cos(2 * Math.PI * i / 24d),
                        r * Math.Sin(2 * Math.PI * i / 24d), 0))
                    .ToList(), true, CrSet.Ties),
            ];
        }

        var halfX = (c.B / 2) - inset;
        var halfY = (c.H / 2) - inset;
        // Half a main bar plus half a tie: the offset that wraps a tie leg around a bar centre.
        var hinset = (dm + dt) / 2;
        // Bar centres sit inside the outer tie, one cover plus a full outer-tie diameter plus half
        // a main bar from the face.
        var auxX = (c.B / 2) - (c.CoverSide + dl + (dm / 2));
        var auxY = (c.H / 2) - (c.CoverSide + dl + (dm / 2));
        var outer = Box(-halfX, -halfY, halfX, halfY);
        return zone.Pattern switch
        {
            CrTiePattern.TwoTies =>
                s.Main.Nb >= s.Main.Nh
                    ?
                    [
                        // The two ties overlap around the bar nearest the centre line.
                        (Box(-halfX, -halfY, Middle(c.B, c.CoverSide + dl + (dm / 2), s.Main.Nb) + hinset, halfY), true, CrSet.Ties),
                        (Box(-Middle(c.B, c.CoverSide + dl + (dm / 2), s.Main.Nb) - hinset, -halfY, halfX, halfY), true, CrSet.Ties),
                    ]
                    :
                    [
                        (Box(-halfX, -halfY, halfX, Middle(c.H, c.CoverSide + dl + (dm / 2), s.Main.Nh) + hinset), true, CrSet.Ties),
                        (Box(-halfX, -Middle(c.H, c.CoverSide + dl + (dm / 2), s.Main.Nh) - hinset, halfX, halfY), true, CrSet.Ties),
                    ],
            CrTiePattern.Diamond =>
            [
                (outer, true, CrSet.Ties),
                // A diamond around the mid-face bars.
                (
                [
                    new(0, -auxY - hinset, 0),
                    new(auxX + hinset, 0, 0),
                    new(0, auxY + hinset, 0),
                    new(-auxX - hinset, 0, 0),
                ], true, CrSet.Cross),
            ],
            _ => [(outer, true, CrSet.Ties)],
        };
    }

    /// <summary>
    /// Smallest non-negative bar coordinate, the bar nearest the centre line on the positive side;
    /// for 3 bars this is 0, so the two ties meet at the centre.
    /// </summary>
    private static double Middle(double size, double inset, int n) =>
        Spread(size, inset, Math.Max(2, n)).Where(v => v >= -1e-6).Min();

    /// <summary>
    /// The way a dowel's standing leg heads — LOCAL; rotated at the call
    /// site. <see cref="CrDowelLeg.Diagonal"/> points a rect's corner leg
    /// into the corner; <see cref="CrDowelLeg.Tangent"/> runs a rect's leg
    /// along the face; anything else keeps <see cref="Outward"/>.
    /// </summary>
    private static CrPt DowelLeg(CrColumn c, CrPt p, CrDowelLeg leg, double cornerX, double cornerY)
    {
        if (leg == CrDowelLeg.Diagonal && c.Shape == CrShape.Rect &&
            Math.Abs(Math.Abs(p.X) - cornerX) < 1d &&
            Math.Abs(Math.Abs(p.Y) - cornerY) < 1d)
        {
            // Unit vector at 45° into the corner, one component per axis.
            return new CrPt(Math.Sign(p.X) / Math.Sqrt(2), Math.Sign(p.Y) / Math.Sqrt(2), 0);
        }

        // Bars within 1 of the Y axis fall through to the outward direction.
        if (leg == CrDowelLeg.Tangent && c.Shape == CrShape.Rect && Math.Abs(p.X) > 1)
        {
            return new CrPt(Math.Sign(p.X), 0, 0);
        }

        return Outward(c, p);
    }

    public static IReadOnlyList<CrPt> Places(CrColumn c, CrMain m, double inset)
    {
        var places = new List<CrPt>();
        if (c.Shape == CrShape.Round)
        {
            var r = (c.B / 2) - inset;
            // At least four bars on a ring, whatever the count says.
            var n = Math.Max(4, m.Count);
            // Start at local +Y and go clockwise.
            for (var i = 0; i < n; i++)
            {
                var a = (Math.PI / 2) - (2 * Math.PI * i / n);
                places.Add(new CrPt(r * Math.Cos(a), r * Math.Sin(a), 0));
            }

            return places;
        }

        // Each face gets at least two bars, the two corners.
        var xs = Spread(c.B, inset, Math.Max(2, m.Nb));
        var ys = Spread(c.H, inset, Math.Max(2, m.Nh));
        foreach (var x in xs)
        {
            places.Add(new CrPt(x, ys[^1], 0));
        }

        // Skip(1) drops the top-right corner already placed, so no bar is added twice.
        foreach (var y in ys.AsEnumerable().Reverse().Skip(1))
        {
            places.Add(new CrPt(xs[^1], y, 0));
        }

        foreach (var x in xs.AsEnumerable().Reverse().Skip(1))
        {
            places.Add(new CrPt(x, ys[0], 0));
        }

        // Up the left face, skipping the corners.
        foreach (var y in ys.Skip(1).Take(ys.Count - 2))
        {
            places.Add(new CrPt(xs[0], y, 0));
        }

        return places;
    }

    /// <summary>The number of main bars in the cross-section.</summary>
    public static int Count(CrShape shape, CrMain m) =>
        shape != CrShape.Round ? (2 * Math.Max(2, m.Nb)) + (2 * Math.Max(2, m.Nh)) - 4 : Math.Max(4, m.Count);

    /// <summary>The spec line a bar mark carries — "12-DB20", "8-DB25".</summary>
    public static string Label(CrShape shape, CrMain m) => $"{Count(shape, m)}-{m.Bar}";

    /// <summary>Evenly spaced bar centres from -size/2+inset to +size/2-inset.</summary>
    private static List<double> Spread(double size, double inset, int n)
    {
        var from = (-size / 2) + inset;
        var to = (size / 2) - inset;
        // Needs n of at least 2, else the divide is by zero; callers pass Math.Max(2, ...).
        return [.. Enumerable.Range(0, n).Select(i => from + ((to - from) * i / (n - 1)))];
    }

    /// <summary>Local-frame outward unit for a bar (+X right face, +Y top face).</summary>
    public static CrPt Outward(CrColumn c, CrPt p)
    {
        if (c.Shape == CrShape.Round)
        {
            var dist = Math.Sqrt((p.X * p.X) + (p.Y * p.Y));
            // A bar at the centre has no direction, so +X stands in.
            return dist < 1e-9 ? new CrPt(1, 0, 0) : new CrPt(p.X / dist, p.Y / dist, 0);
        }

        // Distance as a fraction of the half-width picks the nearer face, so a bar hits the right
        // face of a wide column; ties go to the top or bottom face.
        var nx = Math.Abs(p.X) / (c.B / 2);
        var ny = Math.Abs(p.Y) / (c.H / 2);
        return ny >= nx ? new CrPt(0, Math.Sign(p.Y), 0) : new CrPt(Math.Sign(p.X), 0, 0);
    }

    /// <summary>Spaces a run's ties evenly over the length, at most the given spacing apart.</summary>
    private static CrTieRun Run(CrSet set, string zone, double d, IReadOnlyList<CrPt> loop,
        bool closed, double z0, double length, double spacing)
    {
        // Intervals round up so no gap exceeds the spacing: 1000 at 150 gives 7 gaps, 8 ties,
        // 142.9 apart. Spacing under 1 is taken as 1; zero or negative length gives a single tie.
        var count = length <= 0 ? 1 : (int)Math.Ceiling((length / Math.Max(1, spacing)) - 1e-9) + 1;
        return new CrTieRun(set, zone, d, loop, closed, z0, count,
            count <= 1 ? 0 : length / (count - 1));
    }
}
