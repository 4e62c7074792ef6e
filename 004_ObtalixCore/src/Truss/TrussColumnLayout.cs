/*
 * Builds column-truss geometry in millimetres. Legs gives the leg points in the section plane,
 * Faces pairs each leg with the next, and Stations spaces node heights along the clear run between
 * the leg offsets. World checks each place, rotates the section by the place angle and emits legs,
 * face webs and optional cross braces as world pieces; places that fail Check are skipped.
 * Quantities rebuilds World and totals length and weight per role in metres. TrussCross separately
 * gives chord offsets, corner points and flat roles of a flat truss.
 */
using Obtalix.Core.Framing;
using Obtalix.Core.Rebar;

namespace Obtalix.Core.Truss;

// ─────────────────────────────────────────────────────────────────────
//  The Column Truss deals in millimetres throughout. X and Y are the
//  truss's own axes.
// ─────────────────────────────────────────────────────────────────────

/// <summary>
/// The cross-section of a flat truss: its shape, width, lacing and end frames.
/// </summary>
public sealed record TrussCross(TrussShape Shape = TrussShape.Simple, double WidthMm = 400, bool TopTwo = true, TrussLacing Lacing = TrussLacing.Zigzag, bool EndFrames = true)
{
    /// <summary>
    /// Holds the same values as the constructor defaults.
    /// </summary>
    public static TrussCross Simple { get; } = new(TrussShape.Simple, 400, true, TrussLacing.Zigzag, true);

    /// <summary>
    /// Offsets of the top and bottom chords across the width.
    /// </summary>
    public (IReadOnlyList<double> TopChord, IReadOnlyList<double> BottomChord) Lines()
    {
        // With WidthMm 400, half is 200: a Triangle with TopTwo has top chords at -200 and 200 and
        // one bottom chord at 0, and without TopTwo this is reversed. A Rectangle has two chords
        // on each side, and any other shape has one of each at 0.
        double half = WidthMm / 2;
        return Shape switch
        {
            TrussShape.Triangle => TopTwo
                ? (TopChord: new List<double> { -half, half }, BottomChord: new[] { 0.0 })
                : (TopChord: new[] { 0.0 }, BottomChord: new List<double> { -half, half }),
            TrussShape.Rectangle => (TopChord: new List<double> { -half, half }, BottomChord: new List<double> { -half, half }),
            _ => (TopChord: new[] { 0.0 }, BottomChord: new[] { 0.0 }),
        };
    }

    /// <summary>
    /// The cross's own corner points.
    /// </summary>
    public IReadOnlyList<(double X, double Y)> Faces()
    {
        // A Triangle with TopTwo spreads its two points along X at Y 0, otherwise along Y at X 0.
        // A Rectangle gives only the two opposite corners.
        double half = WidthMm / 2;
        return Shape switch
        {
            TrussShape.Triangle => TopTwo
                ? new List<(double, double)> { (-half, 0), (half, 0) }
                : new List<(double, double)> { (0, -half), (0, half) },
            TrussShape.Rectangle => new List<(double, double)> { (-half, -half), (half, half) },
            _ => new List<(double, double)> { (0, 0) },
        };
    }

    /// <summary>
    /// The chord roles that lie flat for this shape.
    /// </summary>
    public IReadOnlyList<TrussRole> Flats() => Shape switch
    {
        TrussShape.Triangle => new List<TrussRole> { TopTwo ? TrussRole.TopChord : TrussRole.BottomChord },
        TrussShape.Rectangle => new List<TrussRole> { TrussRole.TopChord, TrussRole.BottomChord },
        _ => Array.Empty<TrussRole>(),
    };
}

public sealed record TrussSection(FramingSection Section, bool Flip = false);

/// <summary>
/// Legs of the column, in millimetres along the section's X and Y.
/// </summary>
public static class TrussColumnLayout
{
    public static IReadOnlyList<(double X, double Y)> Legs(TrussColumnSpec spec)
    {
        // Triangle legs sit at -d/3, -d/3 and 2d/3, so their average Y is 0. Width 400 and depth
        // 300 give (-200,-100), (200,-100) and (0,200). Rectangle corners run in order around the
        // perimeter, so i to i+1 traces its sides. Other shapes ignore depth.
        double half = spec.WidthMm / 2, d = spec.DepthMm;
        IEnumerable<(double, double)> one = spec.Shape switch
        {
            TrussShape.Triangle => new[] { (-half, -d / 3), (half, -d / 3), (0, 2 * d / 3) },
            TrussShape.Rectangle => new[] { (-half, -d / 2), (half, -d / 2), (half, d / 2), (-half, d / 2) },
            _ => new[] { (-half, 0.0), (half, 0.0) },
        };
        List<(double, double)> pipe = new(one);
        return pipe;
    }

    /// <summary>
    /// The faces between the legs — each i -> (i+1) mod count. With two legs there is a single face.
    /// </summary>
    public static IReadOnlyList<(int A, int B)> Faces(TrussColumnSpec spec)
    {
        // With two legs the wrap-around pair (1,0) would repeat (0,1), so only one face is kept.
        // Three legs give (0,1), (1,2), (2,0).
        int n = Legs(spec).Count;
        return n == 2 ? new List<(int, int)> { (0, 1) }
            : Enumerable.Range(0, n).Select(i => (A: i, B: (i + 1) % n)).ToList();
    }

    public static TrussColumnPlace Place(TrussColumnSpec spec, TrussColumnSite site, Func<string, double?> levelZ)
    {
        // A site value wins outright, and the spec offset is added only to a level lookup. An
        // unknown base level counts as 0, and an unknown top level falls back to baseZ + 3000. For
        // example, both levels unknown with offsets 100 and 0 give a base of 100 and a top of
        // 3100.
        double baseZ = site.BaseZ ?? (levelZ(spec.BaseLevel) ?? 0) + spec.BaseOffsetMm;
        double topZ = site.TopZ ?? ((levelZ(spec.TopLevel)) ?? baseZ + 3000) + spec.TopOffsetMm;
        return new TrussColumnPlace(
            Name: site.Name, X: site.X, Y: site.Y, BaseZ: baseZ, TopZ: topZ,
            AngleDeg: site.AngleDeg ?? spec.AngleDeg,
            Replace: site.Replace);
    }

    /// <summary>Heights of the web nodes: <c>panels + 1</c> points from the bottom leg offset
    /// to the top leg offset, either a fixed panel count or as many panels as
    /// <c>MaxPanelMm</c> needs when <c>ByMax</c> is set.</summary>
    public static IReadOnlyList<double> Stations(TrussColumnSpec spec, double height)
    {
        // The length is the clear run between the bottom and top leg offsets. A run of 1 mm or
        // less gives no stations.
        double z0 = spec.LegBottomMm, length = height - spec.LegTopMm - z0;
        if (length <= 1) return Array.Empty<double>();
        // MaxPanelMm is clamped to at least 1 to avoid division by zero, and 1e-9 keeps an exact
        // multiple from rounding up. A length of 2950 with a maximum of 1000 gives 3 panels and 4
        // stations, 983.3 apart.
        int count = spec.ByMax ? Math.Max(1, (int)Math.Ceiling(length / Math.Max(1, spec.MaxPanelMm) - 1e-9)) : Math.Max(1, spec.Panels);
        return Enumerable.Range(0, count + 1).Select(i => z0 + length * i / count).ToList();
    }

    public static IReadOnlyList<TrussIssue> Check(TrussColumnSpec spec, double height)
    {
        // Gathers every problem instead of stopping at the first. An empty list is what lets World
        // build a place.
        List<TrussIssue> issues = new();
        // Depth is tested only for shapes whose legs use it.
        if (spec.WidthMm <= 0 || (spec.Shape != TrussShape.Simple && spec.DepthMm <= 0))
            issues.Add(new TrussIssue("INVALID_DIMENSION", "width", "Width × depth must be over 0"));
        if (spec.LegTopMm < 0 || spec.LegBottomMm < 0)
            issues.Add(new TrussIssue("INVALID_DIMENSION", "leg", "Leg offsets can't be negative"));
        // The leg-offset rule runs only for a positive height. Its 1 mm threshold matches the
        // early return in Stations.
        if (height <= 0) issues.Add(new TrussIssue("INVALID_DIMENSION", "height", "The top level must be above the base level"));
        else if (height - spec.LegTopMm - spec.LegBottomMm <= 1)
            issues.Add(new TrussIssue("INVALID_DIMENSION", "leg", "Leg offsets top + bottom must be less than the column's height"));
        if (spec.ByMax ? spec.MaxPanelMm <= 0 : spec.Panels < 1) issues.Add(new TrussIssue("PANEL_COUNT", "panels", "Panels must be over 0"));
        return issues;
    }

    /// <summary>
    /// Every piece of the column truss at each place, with its world ends, its cut ends
    /// and its orientation. Places that fail <see cref="Check"/> are skipped.
    /// </summary>
    public static IReadOnlyList<TrussWorldPiece> World(TrussColumnSpec spec, IReadOnlyList<TrussColumnPlace> places)
    {
        List<TrussWorldPiece> pieces = new();
        IReadOnlyList<(double X, double Y)> legs = Legs(spec);
        IReadOnlyList<(int A, int B)> faces = Faces(spec);
        // Used to orient leg webs and face normals outward. With the layouts from Legs it works
        // out to (0,0).
        double cX = legs.Average(l => l.X), cY = legs.Average(l => l.Y);   // a truss' centre
        for (int t = 0; t < places.Count; t++)
        {
            TrussColumnPlace place = places[t];
            if (Check(spec, place.Height).Count > 0) continue;
            double rad = place.AngleDeg * Math.PI / 180;
            // u and v are the section's X and Y axes turned in plan by AngleDeg. At 90°, u is
            // (0,1) and v is (-1,0), so leg (200,-100) lands 100 along world X and 200 along world
            // Y from the place.
            FrPt u = new(Math.Cos(rad), Math.Sin(rad), 0), v = new(-Math.Sin(rad), Math.Cos(rad), 0);
            FrPt world(int leg, double z) => new(place.X + (u.X * legs[leg].X) + (v.X * legs[leg].Y), place.Y + (u.Y * legs[leg].X) + (v.Y * legs[leg].Y), place.BaseZ + z);
            IReadOnlyList<double> stations = Stations(spec, place.Height);
            for (int leg = 0; leg < legs.Count; leg++)
            {
                FrPt en = world(leg, 0), dest = world(leg, place.Height);
                double wx = legs[leg].X - cX, wy = legs[leg].Y - cY;
                // The leg's web direction points from the centre to the leg in plan, and a leg at
                // the centre falls back to v. Cross(up, wh) turns it +90° in plan for the second
                // axis.
                FrPt wh = Math.Sqrt(wx * wx + wy * wy) < 1e-9 ? v : Unit(new FrPt(u.X * wx + v.X * wy, u.Y * wx + v.Y * wy, 0));
                FrPt up = new FrPt(0, 0, 1);
                // Legs use the TopChord role and run from 0 to the full place height with zero
                // cuts, so their cut ends equal their world ends.
                pieces.Add(new TrussWorldPiece(t, new TrussPiece($"L{leg + 1}", TrussRole.TopChord, 0, 0, place.Height, 0, Array.Empty<string>(), null, null, null, null),
                    en, dest, en, dest, wh, Cross(up, wh), 0, 0, null, null));
            }
            // Half the leg section depth. Every web and brace is shortened by this at both ends so
            // it stops at the leg faces, not the centrelines.
            double half = spec.LegPart.Section.HMm / 2;
            for (int p = 0; p < faces.Count; p++)
            {
                (int xx, int yy) = faces[p];
                // The edge normal (e.Y, -e.X) is flipped when it faces the centre. For two Simple
                // legs (-200,0) and (200,0), the normal is (0,-400) and the midpoint offset is
                // zero, so no flip happens.
                double ox = (legs[xx].X + legs[yy].X) / 2 - cX;
                double oy = (legs[xx].Y + legs[yy].Y) / 2 - cY;
                (double X, double Y) e = (legs[yy].X - legs[xx].X, legs[yy].Y - legs[xx].Y);
                (double w, double o) = (e.Y, -e.X);
                // Face normal points away from the centre.
                if (w * ox + o * oy < 0) { w = -w; o = -o; }
                FrPt outward = Unit(new FrPt((u.X * w) + (v.X * o), (u.Y * w) + (v.Y * o), 0));
                void Web(string id, TrussRole role, int from, double z1, int to, double z2)
                {
                    // CutAtA and CutAtB record the same half trim, which Quantities subtracts.
                    FrPt a = world(from, z1), b = world(to, z2), dir = UnitOf(a, b).Item1;
                    pieces.Add(new TrussWorldPiece(t, new TrussPiece(id, role, z1, 0, z2, 0, Array.Empty<string>(), null, null, null, null), a, b,
                        Move(a, dir, half), Move(b, dir, -half), outward, Cross(dir, outward), half, half, null, null));
                }
                for (int j = 0; j < stations.Count; j++)
                {
                    bool end = j == 0 || j == stations.Count - 1;
                    // Stepped layouts keep horizontals only at the first and last station unless
                    // the lacing is Ladder. Ladder gets horizontals but no diagonals, because only
                    // Zigzag and Cross add them.
                    if ((spec.Step != TrussStep.Stepped || spec.Lacing == TrussLacing.Ladder) || end)
                        Web($"F{p + 1}R{j}", TrussRole.Vertical, from: xx, z1: stations[j], to: yy, z2: stations[j]);
                    // The last station has no panel above it.
                    if (j == stations.Count - 1) break;
                    if (spec.Lacing == TrussLacing.Zigzag)
                    {
                        // The direction alternates per panel so diagonals meet at shared nodes.
                        // With stations 0, 1000 and 2000, D0 runs from xx@0 to yy@1000 and D1 from
                        // yy@1000 to xx@2000.
                        if (j % 2 == 0)
                            Web($"F{p + 1}D{j}", TrussRole.Diagonal, from: xx, z1: stations[j], to: yy, z2: stations[j + 1]);
                        else
                            Web($"F{p + 1}D{j}", TrussRole.Diagonal, from: yy, z1: stations[j], to: xx, z2: stations[j + 1]);
                    }
                    else if (spec.Lacing == TrussLacing.Cross)
                    {
                        Web($"F{p + 1}D{j}", TrussRole.Diagonal, from: xx, z1: stations[j], to: yy, z2: stations[j + 1]);
                        Web($"F{p + 1}E{j}", TrussRole.Diagonal, from: yy, z1: stations[j], to: xx, z2: stations[j + 1]);
                    }
                }
            }
            // Pairs (0,2) and (1,3) are opposite corners of the rectangle. The braces use the
            // Vertical role, so Quantities counts them with the horizontals.
            if (spec.Step == TrussStep.SteppedCross && legs.Count == 4)
            {
                // Horizontal cross braces between opposite legs at every station.
                for (int j = 0; j < stations.Count; j++)
                    foreach ((int xx, int yy, string tag) in new[] { (0, 2, "A"), (1, 3, "B") })
                    {
                        FrPt a = world(xx, stations[j]), b = world(yy, stations[j]), dir = UnitOf(a, b).Item1, up = new FrPt(0, 0, 1);
                        pieces.Add(new TrussWorldPiece(t, new TrussPiece($"X{j}{tag}", TrussRole.Vertical, stations[j], 0, stations[j], 0, Array.Empty<string>(), null, null, null, null), a, b,
                            Move(a, dir, half), Move(b, dir, -half), up, Cross(dir, up), half, half, null, null));
                    }
            }
        }
        return pieces;
    }

    /// <summary>Count, length, cut length and weight of the pieces of each role.</summary>
    public static IReadOnlyList<TrussQuantity> Quantities(TrussColumnSpec spec, IReadOnlyList<TrussColumnPlace> places)
    {
        // World is rebuilt here, so places failing Check add nothing.
        IReadOnlyList<TrussWorldPiece> pieces = World(spec, places);
        List<TrussQuantity> ret = new();
        foreach (TrussRole role in new[] { TrussRole.TopChord, TrussRole.Vertical, TrussRole.Diagonal })
        {
            var f = spec.Part(role).Section;
            var group = pieces.Where(w => w.Piece.Role == role).ToList();
            double lenM = group.Sum(w =>
            {
                (_, double d) = UnitOf(w.A, w.B);
                return d;
            }) / 1000;
            // A 1000 mm web trimmed 50 at each end has a cut length of 0.9 m. Negative results
            // clamp to 0, and the weight uses the cut length.
            double cutM = group.Sum(w => Math.Max(0, UnitOf(w.A, w.B).Item2 - w.CutAtA - w.CutAtB)) / 1000;
            double perM = FramingProfiles.KgPerMetre(f);
            ret.Add(new TrussQuantity(role, f.Name, group.Count, lenM, cutM, perM, cutM * perM));
        }
        return ret;
    }

    private static FrPt Unit(FrPt p)
    {
        double length = Math.Sqrt(p.X * p.X + p.Y * p.Y + p.Z * p.Z);
        // A near-zero vector yields the X axis, so callers always receive a unit vector.
        return length < 1e-12 ? new FrPt(1, 0, 0) : new FrPt(p.X / length, p.Y / length, p.Z / length);
    }

    private static (FrPt Dir, double Length) UnitOf(FrPt a, FrPt b)
    {
        double dx = b.X - a.X, dy = b.Y - a.Y, dz = b.Z - a.Z;
        double length = Math.Sqrt(dx * dx + dy * dy + dz * dz);
        // Coincident points give an upward direction and length 0.
        return length < 1e-9 ? (new FrPt(0, 0, 1), 0) : (new FrPt(dx / length, dy / length, dz / length), length);
    }

    private static FrPt Move(FrPt p, FrPt d, double by) => new(p.X + d.X * by, p.Y + d.Y * by, p.Z + d.Z * by);

    /// <summary>
    /// Right-handed cross product, so up × (1,0,0) is (0,1,0).
    /// </summary>
    private static FrPt Cross(FrPt a, FrPt b) => new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
}
