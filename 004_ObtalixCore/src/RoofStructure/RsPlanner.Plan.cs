namespace Obtalix.Core.RoofStructure;

using System.Globalization;
using System.Security.Cryptography;
using System.Text;

/// <summary>The plan itself: from the roof's faces and the top storey of columns to every member, in mm.</summary>
public static partial class RsPlanner
{
    /// <summary>
    /// The text written into the Comments of every element of a role: the role's name and its section,
    /// e.g. "Purlin(แป) C-100x50x20x2.3", "2×" before a pair; null for a choice without a type.
    /// </summary>
    public static string? Comment(RsChoice choice) =>
        choice.Type is null ? null : Name(choice.Role) + " " + (choice.Paired ? "2×" : "") + choice.Type.Name;

    /// <summary>
    /// One roof face taken as a slope: its plane, the up-slope direction in plan (Ux, Uy) and, per side of
    /// its outline, the kind of roof edge that side is (null for a side too short to count).
    /// </summary>
    private sealed record Slope(RsFace Face, RsPlane Plane, double Ux, double Uy, RsEdgeKind?[] Sides)
    {
        public double Cos => Math.Cos(Plane.SlopeRad);
        /// <summary>Plan distance up the slope.</summary>
        public double U(RsPt p) => p.X * Ux + p.Y * Uy;
        /// <summary>Plan distance along the eave.</summary>
        public double T(RsPt p) => -p.X * Uy + p.Y * Ux;
    }

    /// <summary>
    /// The roof structure for the faces of one roof (their underside), resting on the top storey of the
    /// columns and on the support lines: ring beams from column to column along the eaves and verges,
    /// plates under them, rafters and purlins on each face at the chosen spacing, the ridge beam on king
    /// posts, hip and valley rafters, the valley gutter and the rafter supports. The roof is lifted so
    /// its underside rests on the purlins; members the roof already has are kept, not made again.
    /// </summary>
    public static RsPlan Plan(IReadOnlyList<RsFace> faces, IReadOnlyList<RsColumn> columns, RsSettings settings,
        IReadOnlyList<RsExisting> existing, IReadOnlyList<RsSupportLine> lines)
    {
        var edges = RoofAnalyzer.Edges(faces, out var notes);
        if (faces.Count == 0) notes.Add(new(true, "ยังไม่ได้เลือก Roof — คลิก Roof ในวิว"));
        foreach (var c in settings.Choices.Where(c => c.On && c.Type is { IsOwnPlate: false, DepthMm: <= 0 }))
            notes.Add(new(true, $"อ่านความลึก {Name(c.Role)} {c.Type!.Name} ไม่ได้ — เลือก Type อื่น"));

        // The faces the analyzer kept are those with edges; each side of their outline gets its edge's kind.
        var slopes = new List<Slope>();
        foreach (var f in faces)
        {
            if (!edges.Any(e => e.Faces.Contains(f.Id)) || RoofAnalyzer.PlaneOf(f) is not { } plane) continue;
            var g = Math.Sqrt(plane.Gx * plane.Gx + plane.Gy * plane.Gy);
            var sides = new RsEdgeKind?[f.Outline.Count];
            for (var i = 0; i < sides.Length; i++)
            {
                var (a, b) = (f.Outline[i], f.Outline[(i + 1) % sides.Length]);
                sides[i] = edges.FirstOrDefault(e => e.Faces.Contains(f.Id) &&
                    ((e.A - a).Length <= RoofAnalyzer.TolMm && (e.B - b).Length <= RoofAnalyzer.TolMm ||
                     (e.A - b).Length <= RoofAnalyzer.TolMm && (e.B - a).Length <= RoofAnalyzer.TolMm))?.Kind;
            }
            slopes.Add(new Slope(f, plane, plane.Gx / g, plane.Gy / g, sides));
        }

        RsChoice? ring = settings.SteelRing ? settings.Of(RsRole.RingBeam) : null;
        RsChoice? plate = ring is null ? null : settings.Of(RsRole.Plate);
        RsChoice? purlin = settings.Of(RsRole.Purlin), rafter = settings.Of(RsRole.Rafter);
        double pd = purlin?.Type.DepthMm ?? 0, rd = rafter?.Type.DepthMm ?? 0;
        var members = new List<RsMember>();
        RsMember Member(RsChoice c, string key, RsPt a, RsPt b, double roll = 0, bool tie = false) =>
            new(c.Role, key, a, b, c.Type, c.Paired, roll, tie) { PairGapMm = c.Paired ? GapMm : 0 };
        double Width(RsChoice? c) => c is null ? 0 : c.Paired ? c.Type.WidthMm * 2 + GapMm : c.Type.WidthMm;
        double Most(RsRole role, double fallback) => settings.Of(role) is { Value: > 0 } c ? c.Value : fallback;

        // THE RING: the eave and verge lines in plan, collinear pieces joined into one line each.
        var outline = new List<(RsPt O, double Dx, double Dy, double From, double To)>();
        foreach (var e in edges.Where(e => e.Kind is RsEdgeKind.Eave or RsEdgeKind.Verge))
        {
            var len = e.A.PlanDistance(e.B);
            if (len < ShortestMm) continue;
            double dx = (e.B.X - e.A.X) / len, dy = (e.B.Y - e.A.Y) / len;
            var i = outline.FindIndex(s => Math.Abs(s.Dx * dy - s.Dy * dx) < 1e-3 && Off(s.O, s.Dx, s.Dy, e.A) <= SameMm);
            if (i < 0) { outline.Add((e.A, dx, dy, 0, len)); continue; }
            var s = outline[i];
            double p = Along(s.O, s.Dx, s.Dy, e.A), q = Along(s.O, s.Dx, s.Dy, e.B);
            outline[i] = s with { From = Math.Min(s.From, Math.Min(p, q)), To = Math.Max(s.To, Math.Max(p, q)) };
        }

        // A column of the top storey stands on a line when it is within RingNearMm of it (and not much
        // farther than from its nearest line); the columns on a line are joined one to the next.
        var top = TopStorey(columns);
        bool Reach((RsPt O, double Dx, double Dy, double From, double To) s, RsPt p) =>
            Along(s.O, s.Dx, s.Dy, p) is var t && t >= s.From - RingNearMm && t <= s.To + RingNearMm;
        double Nearest(RsPt p) => outline.Where(s => Reach(s, p)).Select(s => Off(s.O, s.Dx, s.Dy, p)).DefaultIfEmpty(double.MaxValue).Min();
        var pairs = new List<(RsColumn A, RsColumn B)>();
        foreach (var s in outline)
        {
            var on = top.Select(c => (c, p: new RsPt(c.X, c.Y, 0)))
                .Where(x => Reach(s, x.p) && Off(s.O, s.Dx, s.Dy, x.p) is var d && d <= RingNearMm && d <= Nearest(x.p) + RingNearMm / 2)
                .OrderBy(x => Along(s.O, s.Dx, s.Dy, x.p)).Select(x => x.c).ToList();
            for (var i = 0; i + 1 < on.Count; i++)
                if (!pairs.Any(p => p.A == on[i] && p.B == on[i + 1] || p.A == on[i + 1] && p.B == on[i])) pairs.Add((on[i], on[i + 1]));
        }
        if (top.Count > 0 && pairs.Count == 0)
            notes.Add(new(false, $"เสา {top.Count} ต้นไม่อยู่ในระยะ {RingNearMm:#,0} มม. จากชายคาที่ต่อกันได้ — ไม่วางอะเส"));

        // The ring's top: the column top, the plate and the steel ring beam on it; a concrete ring
        // (no steel) is the column top itself.
        double RingTop(RsColumn c) => c.TopZ + (plate?.Type.DepthMm ?? 0) + (ring?.Type.DepthMm ?? 0);
        RsPt Head(RsColumn c) => new(c.X, c.Y, RingTop(c));
        var bearings = pairs.Select(p => (A: Head(p.A), B: Head(p.B), Tie: false)).ToList();
        foreach (var (a, b) in pairs)
            if (ring is not null && a.Id != b.Id && Head(a).PlanDistance(Head(b)) >= ShortestMm)
                members.Add(Member(ring, $"RingBeam:{a.Id}~{b.Id}", Head(a), Head(b)));
        if (plate is not null)
            foreach (var c in pairs.SelectMany(p => new[] { p.A, p.B }).Distinct())
            {
                var at = new RsPt(c.X, c.Y, c.TopZ);
                // An own-fab plate is the size of the post it caps.
                var type = plate.Type.IsOwnPlate ? plate.Type with { WidthMm = c.WidthMm, LengthMm = c.DepthMm } : plate.Type;
                members.Add(Member(plate, $"Plate:{c.Id}", at, at, c.AngleRad) with { Type = type });
            }
        // Beams and walls chosen as supports bear at their top; those along the outline carry the eaves.
        var eaveLines = lines.Where(l => outline.Any(s => Off(s.O, s.Dx, s.Dy, l.A) <= RingNearMm && Off(s.O, s.Dx, s.Dy, l.B) <= RingNearMm
            && Math.Abs(s.Dx * (l.B.Y - l.A.Y) - s.Dy * (l.B.X - l.A.X)) < 1e-3 * Math.Max(1, l.A.PlanDistance(l.B)))).ToList();
        bearings.AddRange(lines.Select(l => (A: l.A with { Z = l.TopZ }, B: l.B with { Z = l.TopZ }, Tie: false)));

        // THE LIFT: the rafters' underside rests on the ring (and on the eave supports), so the roof
        // moves by what the highest bearing asks for; with nothing to bear on, the roof stays.
        double? need = null;
        foreach (var (a, b) in bearings.Take(pairs.Count).Select(x => (x.A, x.B))
                     .Concat(eaveLines.Select(l => (A: l.A with { Z = l.TopZ }, B: l.B with { Z = l.TopZ }))))
            foreach (var p in new[] { a, b, a + (b - a) * 0.5 })
                foreach (var s in slopes.Where(s => Inside(s.Face.Outline, p)))
                    need = Math.Max(need ?? double.MinValue, p.Z - s.Plane.Lowered(pd + rd).ZAt(p.X, p.Y));
        double lift = need ?? 0;
        RsPlane Sheet(Slope s) => s.Plane with { Z0 = s.Plane.Z0 + lift };
        RsPlane RafterTop(Slope s) => Sheet(s).Lowered(pd);
        RsPlane RafterBottom(Slope s) => Sheet(s).Lowered(pd + rd);
        RsPt On(RsPlane plane, double x, double y) => new(x, y, plane.ZAt(x, y));

        // A member's end on a hip or valley is cut along that edge, the cut's normal turned into the member.
        RsCut? Cut(Slope s, int side, RsPt at, double dx, double dy)
        {
            if (s.Sides[side] is not (RsEdgeKind.Hip or RsEdgeKind.Valley)) return null;
            var (a, b) = (s.Face.Outline[side], s.Face.Outline[(side + 1) % s.Face.Outline.Count]);
            var len = a.PlanDistance(b);
            double nx = -(b.Y - a.Y) / len, ny = (b.X - a.X) / len;
            return nx * dx + ny * dy < 0 ? new RsCut(at, -nx, -ny) : new RsCut(at, nx, ny);
        }

        // RAFTERS along the fall line, spaced along the eave; the end ones flush with the face's sides.
        if (rafter is not null)
            foreach (var s in slopes)
            {
                var ts = s.Face.Outline.Select(s.T).ToList();
                double w = Width(rafter), lo = ts.Min(), hi = ts.Max();
                var at = Stations(lo + w / 2, hi - w / 2, Most(RsRole.Rafter, 1000), settings.Spacing);
                for (var j = 0; j < at.Count; j++)
                {
                    var runs = Clip(s.Face.Outline, -at[j] * s.Uy, at[j] * s.Ux, s.Ux, s.Uy);
                    for (var k = 0; k < runs.Count; k++)
                    {
                        var (s0, e0, s1, e1) = runs[k];
                        if (s1 - s0 < ShortestMm) continue;
                        double ox = -at[j] * s.Uy, oy = at[j] * s.Ux;
                        var a = On(RafterTop(s), ox + s0 * s.Ux, oy + s0 * s.Uy);
                        var b = On(RafterTop(s), ox + s1 * s.Ux, oy + s1 * s.Uy);
                        // The C opens towards the nearer side of the face (its hip), away from it when flipped.
                        var side = (at[j] - lo < hi - at[j] ? -1 : 1) * (rafter.Flipped ? -1 : 1);
                        members.Add(Member(rafter, $"Rafter:{s.Face.Id}:{j}" + (k > 0 ? $".{k}" : ""), a, b) with
                        {
                            Facing = new RsPt(-s.Uy * side, s.Ux * side, 0),
                            CutA = Cut(s, e0, a, s.Ux, s.Uy), CutB = Cut(s, e1, b, -s.Ux, -s.Uy),
                        });
                    }
                }
            }

        // PURLINS along the contour, spaced up the slope from the eave to TopRowGapMm under the top;
        // at a valley each stops half the groove short of the valley's line.
        double groove = Groove(settings);
        if (purlin is not null)
            foreach (var s in slopes)
            {
                var us = s.Face.Outline.Select(s.U).ToList();
                double w = Width(purlin), lo = us.Min();
                var rows = Stations(w / 2 + settings.PurlinOffsetMm, (us.Max() - lo) / s.Cos - TopRowGapMm - w / 2,
                    Most(RsRole.Purlin, 1200), settings.Spacing);
                for (var j = 0; j < rows.Count; j++)
                {
                    double u = lo + rows[j] * s.Cos, ox = u * s.Ux, oy = u * s.Uy, dx = -s.Uy, dy = s.Ux;
                    var runs = Clip(s.Face.Outline, ox, oy, dx, dy);
                    for (var k = 0; k < runs.Count; k++)
                    {
                        var (s0, e0, s1, e1) = runs[k];
                        s0 += Back(s, e0, dx, dy, groove);
                        s1 -= Back(s, e1, dx, dy, groove);
                        if (s1 - s0 < ShortestMm) continue;
                        var a = On(Sheet(s), ox + s0 * dx, oy + s0 * dy);
                        var b = On(Sheet(s), ox + s1 * dx, oy + s1 * dy);
                        // The C opens up the slope, towards the ridge; down to the eave when flipped.
                        var up = purlin.Flipped ? -1 : 1;
                        members.Add(Member(purlin, $"Purlin:{s.Face.Id}:{j}" + (k > 0 ? $".{k}" : ""), a, b, Roll(a, b, s.Plane.Normal)) with
                        {
                            Facing = new RsPt(s.Ux * up, s.Uy * up, 0),
                            CutA = Cut(s, e0, a, dx, dy), CutB = Cut(s, e1, b, -dx, -dy),
                        });
                    }
                }
            }

        // RIDGE BEAMS under the rafters, HIP and VALLEY RAFTERS under the purlins, the VALLEY GUTTER on the
        // valley rafter; each at the lower of its two faces' heights.
        RsChoice? ridgeBeam = settings.Of(RsRole.RidgeBeam), gutter = settings.Of(RsRole.ValleyGutter);
        var ridges = new List<(int I, RsPt A, RsPt B)>();
        for (var i = 0; i < edges.Count; i++)
        {
            var e = edges[i];
            var two = slopes.Where(s => e.Faces.Contains(s.Face.Id)).ToList();
            if (two.Count < 2 || e.A.PlanDistance(e.B) < ShortestMm) continue;
            RsPt Low(RsPt p, Func<Slope, RsPlane> plane) => p with { Z = two.Min(s => plane(s).ZAt(p.X, p.Y)) };
            if (e.Kind == RsEdgeKind.Ridge)
            {
                var (a, b) = (Low(e.A, RafterBottom), Low(e.B, RafterBottom));
                ridges.Add((i, a, b));
                if (ridgeBeam is not null) members.Add(Member(ridgeBeam, $"RidgeBeam:{i}", a, b));
                continue;
            }
            var (p, q) = e.A.Z <= e.B.Z ? (Low(e.A, RafterTop), Low(e.B, RafterTop)) : (Low(e.B, RafterTop), Low(e.A, RafterTop));
            if (e.Kind == RsEdgeKind.Hip && settings.Of(RsRole.HipRafter) is { } hip)
                members.Add(Member(hip, $"HipRafter:{i}", p, q));
            if (e.Kind != RsEdgeKind.Valley) continue;
            if (settings.Of(RsRole.ValleyRafter) is { } valley)
                members.Add(Member(valley, $"ValleyRafter:{i}", p, q));
            if (gutter is null) continue;
            // Each wing follows its face across the valley: the face's slope in the plane square to the
            // valley, between GutterWingMinRad and GutterWingMaxRad.
            var v = (q - p) * (1 / (q - p).Length);
            var level = V3Cross(v, new RsPt(0, 0, 1));
            level *= 1 / level.Length;
            double Wing(Slope s)
            {
                var trace = V3Cross(s.Plane.Normal, v);
                return Math.Clamp(Math.Acos(Math.Min(1, Math.Abs(V3Dot(trace, level)) / trace.Length)), GutterWingMinRad, GutterWingMaxRad);
            }
            bool Left(Slope s) => s.Face.Outline.Average(o => (q.X - p.X) * (o.Y - p.Y) - (q.Y - p.Y) * (o.X - p.X)) > 0;
            double left = Wing(two.FirstOrDefault(Left) ?? two[0]), right = Wing(two.FirstOrDefault(s => !Left(s)) ?? two[1]);
            var seat = new RsPt(0, 0, GutterSeatAboveBottomMm(gutter.Type, groove / 2, Math.Max(left, right)));
            members.Add(Member(gutter, $"ValleyGutter:{i}", p + seat, q + seat) with { WingLeftRad = left, WingRightRad = right });
        }

        // KING POSTS under each ridge beam: at its ends, where it passes over the ring, and between at no
        // more than the chosen spacing. A post stands on the ring under it, or on a tie ring beam laid
        // across between the ring's two sides.
        if (settings.Of(RsRole.KingPost) is { } king && bearings.Count > 0)
            foreach (var (i, a, b) in ridges)
            {
                var len = a.PlanDistance(b);
                double dx = (b.X - a.X) / len, dy = (b.Y - a.Y) / len;
                var fixes = new List<double> { 0, len };
                foreach (var r in bearings)
                    if (Hit(a, dx, dy, r.A, r.B) is { } h && h.S > SameMm && h.S < len - SameMm) fixes.Add(h.S);
                fixes.Sort();
                var at = new List<double>();
                for (var j = 0; j + 1 < fixes.Count; j++)
                    if (fixes[j + 1] - fixes[j] > SameMm) at.AddRange(Stations(fixes[j], fixes[j + 1], Most(RsRole.KingPost, 4000), settings.Spacing).SkipLast(1));
                at.Add(len);
                for (var j = 0; j < at.Count; j++)
                {
                    var p = a + (b - a) * (at[j] / len);
                    double? foot = bearings.Where(r => SegDistance(p, r.A, r.B) <= SameMm).Select(r => (double?)ZOn(p, r.A, r.B)).Max();
                    if (foot is null && ring is not null)
                    {
                        // The nearest ring on either side, square to the ridge.
                        var hits = bearings.Where(r => !r.Tie).Select(r => Hit(p, -dy, dx, r.A, r.B)).OfType<(double S, RsPt At)>().ToList();
                        var (near, far) = (hits.Where(h => h.S < 0).OrderByDescending(h => h.S).FirstOrDefault(),
                                           hits.Where(h => h.S > 0).OrderBy(h => h.S).FirstOrDefault());
                        if (near.S < 0 && far.S > 0)
                        {
                            bearings.Add((near.At, far.At, true));
                            members.Add(Member(ring, $"RingBeam:tie{i}:{j}", near.At, far.At, tie: true));
                            foot = ZOn(p, near.At, far.At);
                        }
                    }
                    var head = p.Z - (ridgeBeam?.Type.DepthMm ?? 0);
                    if (foot is { } z && head - z >= ShortestMm)
                        members.Add(Member(king, $"KingPost:{i}:{j}", p with { Z = z }, p with { Z = head }));
                }
            }

        // RAFTER SUPPORTS under the rafters where a rafter's span on the slope, from the ring (or the
        // eave) to the top, is longer than the chosen span: equal spans no longer than it.
        if (rafter is not null && settings.Of(RsRole.RafterSupport) is { } support)
            foreach (var s in slopes)
            {
                var us = s.Face.Outline.Select(s.U).ToList();
                double hi = us.Max(), from = bearings.Where(r => !r.Tie).Select(r => r.A + (r.B - r.A) * 0.5)
                    .Where(m => Inside(s.Face.Outline, m)).Select(s.U).DefaultIfEmpty(us.Min()).Min();
                var n = (int)Math.Ceiling((hi - from) / s.Cos / Most(RsRole.RafterSupport, 4000) - 1e-9) - 1;
                for (var k = 1; k <= n; k++)
                {
                    double u = from + (hi - from) * k / (n + 1), ox = u * s.Ux, oy = u * s.Uy, dx = -s.Uy, dy = s.Ux;
                    var runs = Clip(s.Face.Outline, ox, oy, dx, dy);
                    for (var r = 0; r < runs.Count; r++)
                        if (runs[r].S1 - runs[r].S0 >= ShortestMm)
                            members.Add(Member(support, $"RafterSupport:{s.Face.Id}:{k}" + (r > 0 ? $".{r}" : ""),
                                On(RafterBottom(s), ox + runs[r].S0 * dx, oy + runs[r].S0 * dy),
                                On(RafterBottom(s), ox + runs[r].S1 * dx, oy + runs[r].S1 * dy)));
                }
            }

        // What the roof already has: the same role (or framing of no role) end to end within SameMm. A plate
        // is no framing: it is there when a ring beam made on it is.
        for (var i = 0; i < members.Count; i++)
        {
            var m = members[i];
            var match = existing.FirstOrDefault(e => m.Role == RsRole.Plate
                ? e.Role == RsRole.RingBeam && (e.A.PlanDistance(m.A) <= SameMm || e.B.PlanDistance(m.A) <= SameMm)
                : (e.Role is null || e.Role == m.Role) &&
                  ((e.A - m.A).Length <= SameMm && (e.B - m.B).Length <= SameMm || (e.A - m.B).Length <= SameMm && (e.B - m.A).Length <= SameMm));
            if (match is not null) members[i] = m with { Existing = match.Id };
        }

        // Shared nodes: member ends that meet within SameMm, for the analytical model.
        var nodes = new List<RsNode>();
        if (settings.Analytical)
        {
            var ends = members.Where(m => !m.Skipped && m.Role != RsRole.Plate).SelectMany(m => new[] { m.A, m.B }).ToList();
            foreach (var p in ends)
                if (!nodes.Any(n => (n.At - p).Length <= SameMm) && ends.Count(o => (o - p).Length <= SameMm) > 1)
                    nodes.Add(new RsNode($"N{nodes.Count + 1}", p));
            string? NodeOf(RsPt p) => nodes.FirstOrDefault(n => (n.At - p).Length <= SameMm)?.Key;
            for (var i = 0; i < members.Count; i++)
                if (!members[i].Skipped && members[i].Role != RsRole.Plate)
                    members[i] = members[i] with { NodeA = NodeOf(members[i].A), NodeB = NodeOf(members[i].B) };
        }

        return new RsPlan(edges, members, nodes, notes, Fingerprint(faces, columns, settings, existing, lines)) { RoofLiftMm = lift };
    }

    /// <summary>How far along the line a purlin end on a valley side draws back: half the groove, square to the valley.</summary>
    private static double Back(Slope s, int side, double dx, double dy, double groove)
    {
        if (s.Sides[side] != RsEdgeKind.Valley) return 0;
        var (a, b) = (s.Face.Outline[side], s.Face.Outline[(side + 1) % s.Face.Outline.Count]);
        var sin = Math.Abs(dx * (b.Y - a.Y) - dy * (b.X - a.X)) / a.PlanDistance(b);
        return sin < 1e-6 ? 0 : groove / 2 / sin;
    }

    /// <summary>
    /// Stations from <paramref name="from"/> to <paramref name="to"/>, both ends included: equal gaps no
    /// larger than <paramref name="most"/>, or gaps of <paramref name="most"/> with the rest at the far end.
    /// None when the stretch is inverted.
    /// </summary>
    private static List<double> Stations(double from, double to, double most, RsSpacing rule)
    {
        if (to < from) return [];
        if (rule == RsSpacing.EqualAtMost)
        {
            var n = Math.Max(1, (int)Math.Ceiling((to - from) / most - 1e-9));
            return Enumerable.Range(0, n + 1).Select(i => from + (to - from) * i / n).ToList();
        }
        var list = new List<double>();
        for (var s = from; s < to - 1e-6; s += most) list.Add(s);
        list.Add(to);
        return list;
    }

    /// <summary>
    /// The stretches of the plan line o + s·d (d a unit vector) inside the outline, each with the sides it
    /// enters (E0) and leaves (E1) by.
    /// </summary>
    private static List<(double S0, int E0, double S1, int E1)> Clip(IReadOnlyList<RsPt> outline, double ox, double oy, double dx, double dy)
    {
        var hits = new List<(double S, int Side)>();
        for (var i = 0; i < outline.Count; i++)
        {
            var (a, b) = (outline[i], outline[(i + 1) % outline.Count]);
            double da = (a.X - ox) * -dy + (a.Y - oy) * dx, db = (b.X - ox) * -dy + (b.Y - oy) * dx;
            // Half-open: a corner on the line counts for one of its two sides only.
            if (da > 0 == db > 0) continue;
            var k = da / (da - db);
            hits.Add(((a.X + (b.X - a.X) * k - ox) * dx + (a.Y + (b.Y - a.Y) * k - oy) * dy, i));
        }
        hits.Sort((p, q) => p.S.CompareTo(q.S));
        var runs = new List<(double, int, double, int)>();
        for (var i = 0; i + 1 < hits.Count; i += 2) runs.Add((hits[i].S, hits[i].Side, hits[i + 1].S, hits[i + 1].Side));
        return runs;
    }

    /// <summary>Whether p lies in the outline in plan, or within SameMm of its sides.</summary>
    private static bool Inside(IReadOnlyList<RsPt> outline, RsPt p)
    {
        var inside = false;
        for (var i = 0; i < outline.Count; i++)
        {
            var (a, b) = (outline[i], outline[(i + 1) % outline.Count]);
            if (SegDistance(p, a, b) <= SameMm) return true;
            if (a.Y > p.Y != b.Y > p.Y && p.X < a.X + (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y)) inside = !inside;
        }
        return inside;
    }

    /// <summary>Where the plan line p + s·(dx, dy) crosses the segment a–b: s and the point, at the segment's height there.</summary>
    private static (double S, RsPt At)? Hit(RsPt p, double dx, double dy, RsPt a, RsPt b)
    {
        double ex = b.X - a.X, ey = b.Y - a.Y, den = dx * ey - dy * ex;
        if (Math.Abs(den) < 1e-9) return null;
        double s = ((a.X - p.X) * ey - (a.Y - p.Y) * ex) / den, t = ((a.X - p.X) * dy - (a.Y - p.Y) * dx) / den;
        return t < -1e-9 || t > 1 + 1e-9 ? null : (s, a + (b - a) * t);
    }

    /// <summary>Plan distance from p to the segment a–b.</summary>
    private static double SegDistance(RsPt p, RsPt a, RsPt b)
    {
        double dx = b.X - a.X, dy = b.Y - a.Y, l2 = dx * dx + dy * dy;
        var t = l2 < 1e-9 ? 0 : Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / l2, 0, 1);
        return Math.Sqrt(Math.Pow(a.X + dx * t - p.X, 2) + Math.Pow(a.Y + dy * t - p.Y, 2));
    }

    /// <summary>The height of the segment a–b at the plan point nearest p.</summary>
    private static double ZOn(RsPt p, RsPt a, RsPt b)
    {
        double dx = b.X - a.X, dy = b.Y - a.Y, l2 = dx * dx + dy * dy;
        var t = l2 < 1e-9 ? 0 : Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / l2, 0, 1);
        return a.Z + (b.Z - a.Z) * t;
    }

    private static double Along(RsPt o, double dx, double dy, RsPt p) => (p.X - o.X) * dx + (p.Y - o.Y) * dy;
    private static double Off(RsPt o, double dx, double dy, RsPt p) => Math.Abs((p.X - o.X) * -dy + (p.Y - o.Y) * dx);

    /// <summary>The roll that turns the member's web normal (see <see cref="RsMember.Up"/>) onto n, n square to the member.</summary>
    private static double Roll(RsPt a, RsPt b, RsPt n)
    {
        var x = (b - a) * (1 / (b - a).Length);
        var seed = new RsPt(x.Y, -x.X, 0);
        seed *= 1 / seed.Length;
        return Math.Atan2(V3Dot(n, seed), V3Dot(n, V3Cross(seed, x)));
    }

    /// <summary>Everything the plan depends on, so a plan shown can be told stale.</summary>
    private static string Fingerprint(IReadOnlyList<RsFace> faces, IReadOnlyList<RsColumn> columns, RsSettings s,
        IReadOnlyList<RsExisting> existing, IReadOnlyList<RsSupportLine> lines)
    {
        static string R(double v) => Math.Round(v, 1).ToString(CultureInfo.InvariantCulture);
        static string P(RsPt p) => $"{R(p.X)},{R(p.Y)},{R(p.Z)}";
        var text = new StringBuilder();
        foreach (var f in faces) text.Append($"F{f.Id}|{string.Join("|", f.Outline.Select(P))};");
        foreach (var c in columns) text.Append($"C{c.Id}|{R(c.X)}|{R(c.Y)}|{R(c.TopZ)}|{R(c.WidthMm)}|{R(c.DepthMm)}|{R(c.AngleRad * 1000)};");
        foreach (var c in s.Choices) text.Append($"R{c.Role}|{c.On}|{c.Type?.Id}|{c.Type?.Name}|{c.Paired}|{R(c.Value)}|{c.Flipped};");
        text.Append($"S{s.SteelRing}|{R(s.PurlinOffsetMm)}|{s.Spacing}|{s.Analytical};");
        foreach (var e in existing) text.Append($"E{e.Id}|{e.Role}|{P(e.A)}|{P(e.B)};");
        foreach (var l in lines) text.Append($"L{l.Id}|{l.Kind}|{P(l.A)}|{P(l.B)}|{R(l.TopZ)}|{R(l.WidthMm)};");
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text.ToString()))).Substring(0, 16);
    }
}
