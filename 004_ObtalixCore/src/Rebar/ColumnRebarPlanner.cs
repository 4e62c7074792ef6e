using System;
using System.Collections.Generic;
using System.Linq;

namespace Obtalix.Core.Rebar;

public static class ColumnRebarPlanner
{
    /// <summary>Ties off the footing/pad face where the bundles start.</summary>
    public const double FootingTieOffset = 100d;

    /// <summary>
    /// The column's bars in its local frame (mm, z up from its base): the mains with their ends or
    /// splices, the tie runs zone by zone, and the dowels into the footing. The stack's own ends
    /// take the main-bar ends; between stacked columns the bars are spliced.
    /// </summary>
    public static CrPlan Plan(CrColumn c, ColumnRebarSettings s, CrPlace? place)
    {
        place ??= CrPlace.Alone(c);
        var notes = new List<string>();
        var m = s.Main;
        var lap = s.Lap;
        var d = m.Bar.D;
        // Bar centres sit inside the outer tie, as in Loops.
        var inset = c.CoverSide + s.Ties.Outer.D + (d / 2);
        var places = Places(c, m, inset);
        static CrPt Along(CrPt p, CrPt u, double by, double z) => new(p.X + (u.X * by), p.Y + (u.Y * by), z);

        // Continuous bars stand in the bottom column only and run up to the stack's top.
        var continuous = lap.Mode == CrSpliceMode.Continuous;
        var spliceUp = !continuous && place.Above is not null;
        var spliceDown = !continuous && place.Below;
        // A mid-span splice sits halfway up the column above; its bars start halfway up this one.
        var mid = lap.Mode == CrSpliceMode.MidSpan;
        var spliceAt = mid ? c.Height + ((place.Above ?? 0) / 2) : c.Height;
        var top = continuous ? place.StackTop : c.Height;

        var mains = new List<CrBar>();
        if (continuous && place.Below)
        {
            notes.Add("เหล็กยืนยาวตลอดอยู่ในเสาต้นล่างสุด");
        }
        else
        {
            foreach (var p in places)
            {
                var o = Outward(c, p);
                var pts = new List<CrPt>();
                if (spliceDown)
                {
                    pts.Add(p with { Z = mid ? c.Height / 2 : 0 });
                }
                else if (m.Bottom == CrEnd.Bend)
                {
                    // Down to the footing's mat (or the set depth), then bent out along it.
                    var depth = place.Footing ?? m.BottomDepth;
                    pts.Add(Along(p, o, m.BottomD * d, -depth));
                    pts.Add(p with { Z = -depth });
                }
                else
                {
                    // CoverBottom is measured to the bar's end.
                    pts.Add(p with { Z = m.Bottom == CrEnd.Lap ? -(m.BottomD * d) : c.CoverBottom });
                }

                if (spliceUp && lap.Kind == CrLapKind.Cranked)
                {
                    // Cranked in one bar diameter over Crank·d, ending where the bar above starts,
                    // then on up by the lap.
                    var moved = Along(p, o, -d, spliceAt);
                    pts.Add(p with { Z = spliceAt - (Math.Max(1, lap.Crank) * d) });
                    pts.Add(moved);
                    pts.Add(moved with { Z = spliceAt + (lap.LapD * d) });
                }
                else if (spliceUp)
                {
                    // A coupler joins the bars end to end; a straight lap runs past the splice.
                    pts.Add(p with { Z = spliceAt + (lap.Kind == CrLapKind.Coupler ? 0 : lap.LapD * d) });
                }
                else if (m.Top == CrEnd.Bend)
                {
                    var z = top - c.CoverTop - (d / 2);
                    pts.Add(p with { Z = z });
                    pts.Add(Along(p, o, -(m.TopD * d), z));
                }
                else
                {
                    pts.Add(p with { Z = m.Top == CrEnd.Lap ? top + (m.TopD * d) : top - c.CoverTop });
                }

                mains.Add(new CrBar(CrSet.Main, d, pts));
            }
        }

        // Dowels only under the bottom column: leg on the footing's mat, then up to lap the mains.
        var dowels = new List<CrBar>();
        if (s.Dowels.On && !place.Below)
        {
            var dd = s.DowelBar.D;
            var depth = place.Footing ?? s.Dowels.IntoFooting;
            foreach (var p in places)
            {
                var leg = DowelLeg(c, p, s.Dowels.Leg, (c.B / 2) - inset, (c.H / 2) - inset);
                dowels.Add(new CrBar(CrSet.Dowels, dd,
                [
                    Along(p, leg, s.Dowels.LegD * dd, -depth),
                    p with { Z = -depth },
                    p with { Z = c.CoverBottom + (s.Dowels.LapD * dd) },
                ], s.Dowels.Hook));
            }
        }

        // First and last ties one cover from the concrete faces.
        var ties = new List<CrTieRun>();
        void Add(string name, CrTieZone zone, double z0, double length)
        {
            foreach (var (loop, closed, set) in Loops(c, s, zone))
            {
                ties.Add(Run(set, name, zone.Bar.D, loop, closed, z0, length, zone.Spacing));
            }
        }

        var t = s.Ties;
        var lo = c.CoverBottom;
        var hi = c.Height - c.CoverTop;
        if (t.Mode == CrTieMode.Uniform)
        {
            Add(CrZones.All, t.All, lo, hi - lo);
        }
        else if (t.Bottom.Length + t.Top.Length >= c.Height)
        {
            // The two end zones would overlap: the denser one runs the whole column.
            notes.Add("เสาสั้นกว่าช่วงปลอกบนและล่างรวมกัน — ใช้ระยะถี่ทั้งต้น");
            var (name, zone) = t.Bottom.Spacing <= t.Top.Spacing ? (CrZones.Bottom, t.Bottom) : (CrZones.Top, t.Top);
            Add(name, zone, lo, hi - lo);
        }
        else
        {
            var a = Math.Max(lo, t.Bottom.Length);
            var b = Math.Min(hi, c.Height - t.Top.Length);
            Add(CrZones.Bottom, t.Bottom, lo, a - lo);
            // The middle takes only the ties between the end zones' last ties, evenly, in steps no
            // longer than its spacing.
            var steps = (int)Math.Ceiling(((b - a) / Math.Max(1, t.Middle.Spacing)) - 1e-9);
            if (steps >= 2)
            {
                Add(CrZones.Middle, t.Middle, a + ((b - a) / steps), (b - a) * (steps - 2) / steps);
            }

            Add(CrZones.Top, t.Top, b, hi - b);
        }

        // Bars going down into the footing get its ties, clear of the mat and of the footing's top.
        double? into = place.Below ? null
            : s.Dowels.On ? place.Footing ?? s.Dowels.IntoFooting
            : m.Bottom == CrEnd.Bend ? place.Footing ?? m.BottomDepth : null;
        if (into is { } down && down >= 2 * FootingTieOffset)
        {
            Add(CrZones.Footing, t.Of(CrZones.Footing), -down + FootingTieOffset, down - (2 * FootingTieOffset));
        }

        return new CrPlan(c, mains, ties, dowels, notes,
            StartOnCover: mains.Count > 0 && !spliceDown && m.Bottom == CrEnd.Cover,
            EndOnCover: mains.Count > 0 && !spliceUp && m.Top == CrEnd.Cover,
            Couplers: spliceUp && lap.Kind == CrLapKind.Coupler);
    }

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
