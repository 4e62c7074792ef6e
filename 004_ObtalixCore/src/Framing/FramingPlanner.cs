/*
 * Lays out framing members for one panel in U/V millimetre coordinates. The outline and openings
 * are cleaned, then offset to give the frame band, the opening-frame bands and the grown holes.
 * Frame and opening members come from Butted; studs and rails come from evenly spaced lines that
 * Runs clips to the frame's inner edge minus the holes. Verticals are planned before horizontals
 * because rails may treat strips around the planned studs as extra holes. Joins and Tally then
 * work on a finished member list.
 */
namespace Obtalix.Core.Framing;

/// <summary>
/// パネルの輪郭と開口から、枠・開口枠・縦骨・横骨の骨材を配置する。
/// </summary>
public static class FramingPlanner
{
    /// <summary>
    /// Shared tolerance in mm: closer points merge, shorter members are dropped, and it pads the
    /// margins in Positions, Inside checks and Joins.
    /// </summary>
    private const double Tiny = 0.5;

    /// <summary>パネルの骨材を配置して返す。</summary>
    public static IReadOnlyList<FramingMember> Plan(FramingPanel panel, FramingSettings settings)
    {
        var plan = new List<FramingMember>();

        // Clean removes near-duplicate and nearly collinear vertices; an outline left with fewer
        // than 3 points gives an empty plan, and degenerate openings are left out.
        var outline = Clean(panel.Outline);
        if (outline.Count < 3) return plan;

        var fw = settings.Frame.WidthMm;
        var ow = settings.Opening.WidthMm;
        var openings = panel.Openings
            .Select(o => Clean(o))
            .Where(o => o.Count >= 3)
            .ToList();
        // A positive Offset moves edges toward the interior, so this is the inner edge of the
        // frame band; studs, rails and opening frames are all clipped to it. Without a frame it is
        // the outline itself.
        var frameOuts = settings.Frame.On ? Offset(outline, +fw) : (IReadOnlyList<PanelPt>)outline;
        // Openings grown by the opening-frame width, so studs and rails stop at the outer face of
        // each opening frame.
        var mainHolesIn = openings
            .Select(o => settings.Opening.On ? Offset(o, -ow) : o)
            .ToList();

        var cut = settings.Join.FlatThrough;

        if (settings.Frame.On)
        {
            // The frame centreline lies half a frame width inside the outline, and ends that pass
            // through a corner are extended to the outline's corners.
            foreach (var (a, b, q) in Butted(Offset(outline, +fw / 2), outline, fw / 2, true, cut))
            {
                plan.Add(new FramingMember(FramingRole.Frame, a, b, q));
            }
        }

        if (settings.Opening.On)
        {
            foreach (var ring in openings)
            {
                // The opening-frame centreline lies half a width outside the opening, and its
                // outer face lies a full width out.
                foreach (var (a, b, q) in Butted(Offset(ring, -ow / 2), Offset(ring, -ow), ow / 2, false, cut))
                {
                    var m = new PanelPt((a.U + b.U) / 2, (a.V + b.V) / 2);
                    // A member whose midpoint is not more than Tiny inside the outline is
                    // discarded; the rest are clipped to frameOuts, so an opening frame that
                    // reaches the panel frame stops at its inner face.
                    if (Inside(outline, m, -Tiny))
                    {
                        foreach (var (s, t) in Clip(frameOuts, a, b))
                        {
                            plan.Add(new FramingMember(FramingRole.Opening, s, t, q));
                        }
                    }
                }
            }
        }

        var left = outline.Min(p => p.U);
        var right = outline.Max(p => p.U);
        var bottom = outline.Min(p => p.V);
        var top = outline.Max(p => p.V);
        var minU = left;
        var maxU = right;
        var yMin = bottom;
        var yMax = top;
        // Clearance kept between stud or rail positions and the panel edge: the frame width, or
        // zero without a frame.
        var clear = settings.Frame.On ? fw : 0;

        // --- 縦骨 ---
        var vw = settings.Vertical.WidthMm;
        if (settings.Vertical.On)
        {
            var kings = new List<double>();
            if (settings.Join.KingStuds)
            {
                foreach (var o in openings)
                {
                    var w = settings.Opening.On ? ow : 0;
                    // King studs sit with their faces touching each opening frame; an opening
                    // spanning U 1000–1900 with ow 45 and vw 45 gives 932.5 and 1967.5.
                    kings.Add(o.Min(p => p.U) - w - vw / 2);
                    kings.Add(o.Max(p => p.U) + w + vw / 2);
                }
            }
            kings.Sort();
            // Walking backwards, two kings closer than 1.5 stud widths merge into their midpoint,
            // so 932.5 and 960 become 946.25; the merged value is then compared with the next
            // lower one.
            for (var i = kings.Count - 1; i > 0; i--)
            {
                if (kings[i] - kings[i - 1] < vw * 1.5)
                {
                    kings[i - 1] = (kings[i] + kings[i - 1]) / 2;
                    kings.RemoveAt(i);
                }
            }

            // Regular positions within one stud width of a king are dropped in favour of the king,
            // then any stud whose body would enter the clearance strip is removed, with Tiny as
            // slack.
            foreach (var u in Positions(minU, maxU, settings.Vertical.SpacingMm, settings.Vertical.Start, clear)
                .Where(u => kings.All(k => Math.Abs(u - k) >= vw))
                .Concat(kings)
                .Where(u => u - minU > clear + vw / 2 - Tiny && maxU - u > clear + vw / 2 - Tiny)
                .OrderBy(u => u))
            {
                // The line overshoots by 1 mm at each end so Clip finds both boundary crossings; a
                // stud through an opening yields separate pieces below and above it.
                foreach (var (a, b) in Runs(frameOuts, mainHolesIn, new PanelPt(u, yMin - 1), new PanelPt(u, yMax + 1)))
                {
                    // Frame members get their edge normal in this slot; here it is (1,0),
                    // perpendicular to a vertical member.
                    plan.Add(new FramingMember(FramingRole.Vertical, a, b, new PanelPt(1, 0)));
                }
            }
        }

        // --- 横骨 ---
        if (settings.Horizontal.On)
        {
            // True when intervals of those depths, centred at the two shifts, would overlap; for
            // example, shifts 0 and 30 with depths 45 and 45 give 30 < 45.
            var shiftsDiffer = Math.Abs(settings.Vertical.Shift - settings.Horizontal.Shift)
                < (settings.Vertical.DepthMm + settings.Horizontal.DepthMm) / 2;
            // When true, rails are cut at every stud. Auto does so only under the overlap test
            // above, and without vertical members rails are never cut.
            var passThrough = settings.Vertical.On && settings.Join.Rails switch
            {
                FramingRails.Between => true,
                FramingRails.Through => false,
                _ => shiftsDiffer,  // Auto
            };
            // Stud-width rectangles around the vertical members already in plan become extra
            // holes.
            var rails = passThrough
                ? mainHolesIn.Concat(plan.Where(m => m.Role == FramingRole.Vertical).Select(m => Strip(m, settings.Vertical.WidthMm))).ToList()
                : mainHolesIn;

            foreach (var v in Positions(bottom, top, settings.Horizontal.SpacingMm, settings.Horizontal.Start, clear))
            {
                foreach (var (a, b) in Runs(frameOuts, rails, new PanelPt(minU - 1, v), new PanelPt(maxU + 1, v)))
                {
                    plan.Add(new FramingMember(FramingRole.Horizontal, a, b, new PanelPt(0, 1)));
                }
            }
        }

        // Drops members no longer than half the width set for their role, so with width 45
        // anything up to 22.5 mm goes; Tiny is the floor.
        return plan.Where(m => m.Length > Math.Max(Tiny, settings.Part(m.Role).WidthMm / 2)).ToList();
    }

    /// <summary>骨材の中心線から、幅 width の長方形を作る。</summary>
    private static IReadOnlyList<PanelPt> Strip(FramingMember m, double width)
    {
        // The unit normal of A→B is scaled by half the width, and the corners are A and B shifted
        // to either side.
        var len = m.Length;
        var nu = -(m.B.V - m.A.V) / len * width / 2;
        var nv = (m.B.U - m.A.U) / len * width / 2;
        return
        [
            new PanelPt(m.A.U + nu, m.A.V + nv), new PanelPt(m.B.U + nu, m.B.V + nv),
            new PanelPt(m.B.U - nu, m.B.V - nv), new PanelPt(m.A.U - nu, m.A.V - nv),
        ];
    }

    /// <summary>中心線の各辺に沿う骨材を、角ごとに突き通すか隣の材に突き当てるかを決めて返す。</summary>
    private static IEnumerable<(PanelPt, PanelPt, PanelPt)> Butted(IReadOnlyList<PanelPt> centre, IReadOnlyList<PanelPt> outer, double half, bool inward, bool flatThrough = true)
    {
        // For each edge this yields a start, an end and a unit normal that points into the polygon
        // when inward is true and out of it otherwise. Vertex k of outer must match vertex k of
        // centre, as Offset's output does.
        int n = centre.Count;
        int sign = (Area(centre) > 0 ? 1 : -1) * (inward ? 1 : -1);
        var dirs = Enumerable.Range(0, n).Select(i =>
        {
            var d = centre[i];
            var e = centre[(i + 1) % n];
            var q = Math.Max(Len(d, e), 1e-9);
            return ((e.U - d.U) / q, (e.V - d.V) / q, q);
        }).ToList();

        // Edge i runs through its corner with j when it is flatter (smaller |V|), or at equal
        // slope within 1e-6 longer, or at equal length lower-indexed. For i ≠ j exactly one of
        // PassThrough(i, j) and PassThrough(j, i) holds, so at every corner one member runs
        // through and the other butts.
        bool PassThrough(int i, int j) =>
            Math.Abs(dirs[i].Item2) < Math.Abs(dirs[j].Item2) - 1e-6 ||
            (Math.Abs(Math.Abs(dirs[i].Item2) - Math.Abs(dirs[j].Item2)) <= 1e-6 &&
             (dirs[i].q > dirs[j].q || (dirs[i].q == dirs[j].q && i < j)));
        // With flatThrough false the rule is reversed: at a rectangle corner the vertical member
        // runs through and the horizontal one butts.
        bool PassThroughAt(int i, int j) => flatThrough ? PassThrough(i, j) : PassThrough(j, i);

        // Gives the point where edge i's line through from meets member j's face toward the
        // polygon interior, half a width off j's centreline; for parallel edges it returns from.
        PanelPt Crossing(int i, PanelPt from, int j)
        {
            var dir = dirs[j];
            var o = new PanelPt(centre[j].U - dir.Item2 * (inward ? sign : -sign) * half, centre[j].V + dir.Item1 * (inward ? sign : -sign) * half);
            var det = dirs[i].Item1 * dir.Item2 - dirs[i].Item2 * dir.Item1;
            if (Math.Abs(det) < 1e-9) return from;
            var t = ((o.U - from.U) * dir.Item2 - (o.V - from.V) * dir.Item1) / det;
            return new PanelPt(from.U + dirs[i].Item1 * t, from.V + dirs[i].Item2 * t);
        }

        for (var i = 0; i < n; i++)
        {
            if (dirs[i].q < Tiny) continue;
            var d = centre[i];
            PanelPt a;
            PanelPt b;
            var prev = (i + n - 1) % n;
            var next = (i + 1) % n;
            if (PassThroughAt(i, prev))
            {
                // Extends backwards to the projection of the matching outer corner onto this edge,
                // never forwards.
                var t = Math.Max(0, -((outer[i].U - d.U) * dirs[i].Item1 + (outer[i].V - d.V) * dirs[i].Item2));
                a = new PanelPt(d.U - dirs[i].Item1 * t, d.V - dirs[i].Item2 * t);
            }
            else a = Crossing(i, d, prev);

            if (PassThroughAt(i, next))
            {
                var t = Math.Max(0, (outer[next].U - centre[next].U) * dirs[i].Item1 + (outer[next].V - centre[next].V) * dirs[i].Item2);
                b = new PanelPt(centre[next].U + dirs[i].Item1 * t, centre[next].V + dirs[i].Item2 * t);
            }
            else b = Crossing(i, d, next);

            // A member butted at both ends of a short edge can come out reversed or nearly zero
            // long, so only lengths over Tiny are kept.
            if ((b.U - a.U) * dirs[i].Item1 + (b.V - a.V) * dirs[i].Item2 > Tiny)
            {
                yield return (a, b, new PanelPt(-dirs[i].Item2 * sign, dirs[i].Item1 * sign));
            }
        }
    }

    /// <summary>骨材の取り合い: 2材の幅の和の半分より近い組を返す。</summary>
    public static IReadOnlyList<(int, int)> Joins(IReadOnlyList<FramingMember> members, FramingSettings settings)
    {
        // Each pair is tested once with i < j, and the indices refer to the list as passed.
        var pairs = new List<(int, int)>();
        for (var i = 0; i < members.Count; i++)
        {
            for (var j = i + 1; j < members.Count; j++)
            {
                // The threshold is half the sum of both widths plus 1 mm; two 45 mm members pair
                // when closer than 46 mm.
                var near = (settings.Part(members[i].Role).WidthMm + settings.Part(members[j].Role).WidthMm) / 2 + Tiny * 2;
                if (Apart(members[i], members[j]) < near) pairs.Add((i, j));
            }
        }
        return pairs;
    }

    /// <summary>2材の距離。交わるなら 0、そうでなければ端点と相手の線分との最短距離。</summary>
    private static double Apart(FramingMember m, FramingMember n)
    {
        // Crossing segments are 0 apart. Otherwise, parallel ones included, the least
        // endpoint-to-segment distance is the gap between the two segments.
        if (Cross(m.A, m.B, n.A, n.B) is { } t && t >= 0 && t <= 1) return 0;
        return new[]
        {
            Distance(m.A, n.A, n.B), Distance(m.B, n.A, n.B),
            Distance(n.A, m.A, m.B), Distance(n.B, m.A, m.B),
        }.Min();
    }

    /// <summary>役割ごとの骨の本数と延べ長さ (m)。</summary>
    public static IReadOnlyDictionary<FramingRole, (int Count, double Metres)> Tally(IEnumerable<FramingMember> members)
        => members.GroupBy(m => m.Role).ToDictionary(
            g => g.Key, g => (g.Count(), g.Sum(m => m.Length) / 1000.0));

    /// <summary>min から max の間に spacing ごとの位置を並べ、両端から clear 以内のものを除く。</summary>
    public static IReadOnlyList<double> Positions(double min, double max, double spacing, FramingStart start, double clear)
    {
        var list = new List<double>();
        var step = spacing;
        // A spacing under 10 or a span under Tiny gives no positions.
        if (step < 10 || max - min < Tiny) return list;

        // For 0 to 2000 with step 455: Start gives 455, 910, 1365, 1820; End gives 180, 635, 1090,
        // 1545; Centre gives 90, 545, 1000, 1455, 1910. Each result comes out ascending.
        if (start == FramingStart.End)
        {
            for (var u = max - step; u > min; u -= step) list.Add(u);
            list.Reverse();
        }
        else if (start == FramingStart.Centre)
        {
            var lo = (min + max) / 2;
            for (var u = lo; u < max; u += step) list.Add(u);
            for (var u = lo - step; u > min; u -= step) list.Add(u);
            list.Sort();
        }
        else
        {
            for (var u = min + step; u < max; u += step) list.Add(u);
        }

        // Strict comparisons exclude min and max; with clear 45, a position must be more than 45.5
        // from both ends.
        return list.Where(u => u - min > clear + Tiny && max - u > clear + Tiny).ToList();
    }

    /// <summary>線分 a→b を輪郭で切り、穴の部分を除いた区間を返す。</summary>
    private static List<(PanelPt, PanelPt)> Runs(IReadOnlyList<PanelPt> outline, IReadOnlyList<IReadOnlyList<PanelPt>> holes, PanelPt a, PanelPt b)
    {
        var pieces = Clip(outline, a, b).Select(p => (T(a, b, p.Item1), T(a, b, p.Item2))).ToList();
        foreach (var hole in holes)
        {
            var cut = Clip(hole, a, b).Select(p => (T(a, b, p.Item1), T(a, b, p.Item2))).ToList();
            pieces = pieces.SelectMany(p => Subtract(p, cut)).ToList();
        }
        // Tiny divided by the segment length expresses Tiny mm as a step in t.
        return pieces
            .Where(p => p.Item2 - p.Item1 > Tiny / Len(a, b))
            .Select(p => (At(a, b, p.Item1), At(a, b, p.Item2)))
            .ToList();
    }

    /// <summary>
    /// Each cut splits every piece it overlaps into its left and right parts. A cut that only
    /// touches a piece leaves it whole, and empty parts are dropped.
    /// </summary>
    private static IEnumerable<(double, double)> Subtract((double, double) piece, List<(double, double)> cuts)
    {
        var pieces = new List<(double, double)> { piece };
        foreach (var (c0, c1) in cuts)
        {
            pieces = pieces.SelectMany(p => c1 <= p.Item1 || c0 >= p.Item2
                ? new (double, double)[] { p }
                : new (double, double)[] { (p.Item1, c0), (c1, p.Item2) }.Where(x => x.Item2 > x.Item1)).ToList();
        }
        return pieces;
    }

    /// <summary>直線分を多角形で切り、内側の長さだけを残す。</summary>
    private static List<(PanelPt, PanelPt)> Clip(IReadOnlyList<PanelPt> polygon, PanelPt a, PanelPt b)
    {
        // Each edge crossing, plus 0 and 1, becomes a breakpoint, and each interval whose midpoint
        // lies inside is kept.
        var ts = new List<double>();
        foreach (var (p, q) in Edges(polygon))
        {
            if (Cross(a, b, p, q) is { } t) ts.Add(t);
        }
        ts.Add(0);
        ts.Add(1);
        ts = ts.Where(t => t >= 0 && t <= 1).Distinct().OrderBy(t => t).ToList();
        var result = new List<(PanelPt, PanelPt)>();
        for (var i = 0; i + 1 < ts.Count; i++)
        {
            if (ts[i + 1] - ts[i] < 1e-9) continue;
            if (!Inside(polygon, At(a, b, (ts[i] + ts[i + 1]) / 2), 0)) continue;
            // An interval starting where the last kept one ended is merged into it, so a crossing
            // at a vertex does not split one inside run.
            if (result.Count > 0 && Math.Abs(T(a, b, result[^1].Item2) - ts[i]) < 1e-9)
            {
                result[^1] = (result[^1].Item1, At(a, b, ts[i + 1]));
            }
            else
            {
                result.Add((At(a, b, ts[i]), At(a, b, ts[i + 1])));
            }
        }
        return result;
    }

    /// <summary>直線 a→b と線分 p→q の交点を、a→b 上の t で返す。p→q の端を含む。</summary>
    private static double? Cross(PanelPt a, PanelPt b, PanelPt p, PanelPt q)
    {
        var dab0 = b.U - a.U;
        var dab1 = b.V - a.V;
        var dpq0 = q.U - p.U;
        var dpq1 = q.V - p.V;
        var det = dab0 * dpq1 - dab1 * dpq0;
        if (Math.Abs(det) < 1e-12) return null;
        // t lies on the unbounded line a→b and can fall outside [0,1]; only s on p→q is bounded,
        // with 1e-9 slack so that vertices count. Parallel lines give null.
        var t = ((p.U - a.U) * dpq1 - (p.V - a.V) * dpq0) / det;
        var s = ((p.U - a.U) * dab1 - (p.V - a.V) * dab0) / det;
        return s >= -1e-9 && s <= 1 + 1e-9 ? t : null;
    }

    /// <summary>点が多角形の中にあるか。margin が正なら境界から margin 未満の点も中とし、
    /// 負なら境界から -margin より離れた内側の点だけを中とする (mm)。</summary>
    public static bool Inside(IReadOnlyList<PanelPt> polygon, PanelPt x, double margin)
    {
        var inside = false;
        foreach (var (a, f) in Edges(polygon))
        {
            // Even-odd ray cast toward +U; the first test guarantees a.V ≠ f.V, so the division
            // never divides by zero.
            if ((a.V > x.V) != (f.V > x.V) && x.U < (f.U - a.U) * (x.V - a.V) / (f.V - a.V) + a.U) inside = !inside;
        }
        if (margin == 0) return inside;
        var d = Edges(polygon).Min(e => Distance(x, e.P, e.Q));
        return margin > 0 ? inside || d < margin : inside && d > -margin;
    }

    /// <summary>輪郭の各辺を d だけ外へずらした多角形 (負なら内へ)。角は隣り合う辺の交点。</summary>
    public static IReadOnlyList<PanelPt> Offset(IReadOnlyList<PanelPt> polygon, double d)
    {
        var n = polygon.Count;
        // The winding sign makes positive d move edges inward for either orientation; for the
        // square (0,0),(10,0),(10,10),(0,10), edge 0 moves to V = d.
        var sign = Area(polygon) > 0 ? 1 : -1;
        var lines = new List<(PanelPt P, double Du, double Dv)>();
        for (var i = 0; i < n; i++)
        {
            var p = polygon[i];
            var q = polygon[(i + 1) % n];
            var du = q.U - p.U;
            var dv = q.V - p.V;
            var l = Math.Sqrt(du * du + dv * dv);
            var nu = -dv / l * sign * d;
            var nv = du / l * sign * d;
            lines.Add((new PanelPt(p.U + nu, p.V + nv), du, dv));
        }

        var result = new List<PanelPt>();
        // Vertex i is the crossing of shifted edges i−1 and i, so the count and order of vertices
        // are preserved; a vertex between parallel edges takes the shifted start of edge i.
        for (var i = 0; i < n; i++)
        {
            var prev = lines[(i + n - 1) % n];
            var cur = lines[i];
            var det = prev.Du * cur.Dv - prev.Dv * cur.Du;
            if (Math.Abs(det) < 1e-9)
            {
                result.Add(cur.P);
                continue;
            }
            var ts = ((cur.P.U - prev.P.U) * cur.Dv - (cur.P.V - prev.P.V) * cur.Du) / det;
            result.Add(new PanelPt(prev.P.U + prev.Du * ts, prev.P.V + prev.Dv * ts));
        }
        return result;
    }

    /// <summary>
    /// Shoelace area, positive for counterclockwise winding with U to the right and V up.
    /// </summary>
    private static double Area(IReadOnlyList<PanelPt> polygon)
        => Edges(polygon).Sum(e => e.P.U * e.Q.V - e.Q.U * e.P.V) / 2;

    private static List<PanelPt> Clean(IReadOnlyList<PanelPt> points)
    {
        var list = new List<PanelPt>();
        foreach (var p in points)
        {
            if (list.Count == 0 || Math.Abs(list[^1].U - p.U) + Math.Abs(list[^1].V - p.V) > Tiny)
            {
                list.Add(p);
            }
        }
        if (list.Count > 1 && Math.Abs(list[0].U - list[^1].U) + Math.Abs(list[0].V - list[^1].V) <= Tiny)
        {
            list.RemoveAt(list.Count - 1);
        }
        var changed = true;
        while (changed && list.Count > 3)
        {
            changed = false;
            for (var i = 0; i < list.Count; i++)
            {
                var a = list[(i + list.Count - 1) % list.Count];
                var b = list[i];
                var c = list[(i + 1) % list.Count];
                // The cross product equals |ac| times b's distance from line ac, so for |ac| ≥ 1 a
                // vertex within Tiny of the line through its neighbours is removed. The scan
                // restarts after each removal and stops at 3 points.
                if (Math.Abs((b.U - a.U) * (c.V - a.V) - (b.V - a.V) * (c.U - a.U)) < Tiny * Math.Max(1, Len(a, c)))
                {
                    list.RemoveAt(i);
                    changed = true;
                    break;
                }
            }
        }
        return list;
    }

    private static IEnumerable<(PanelPt P, PanelPt Q)> Edges(IReadOnlyList<PanelPt> polygon)
    {
        for (var i = 0; i < polygon.Count; i++) yield return (polygon[i], polygon[(i + 1) % polygon.Count]);
    }

    /// <summary>点 x から線分 p→q への距離。</summary>
    private static double Distance(PanelPt x, PanelPt p, PanelPt q)
    {
        var u = q.U - p.U;
        var v = q.V - p.V;
        var d = u * u + v * v;
        // The projection is clamped to the segment, and a degenerate segment measures the distance
        // to p.
        var t = d < 1e-12 ? 0 : Math.Clamp(((x.U - p.U) * u + (x.V - p.V) * v) / d, 0, 1);
        var dx = p.U + t * u - x.U;
        var dy = p.V + t * v - x.V;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// At and T are inverse along a→b: At(a, b, T(a, b, x)) is the projection of x onto that line.
    /// </summary>
    private static PanelPt At(PanelPt a, PanelPt b, double t) => new(a.U + (b.U - a.U) * t, a.V + (b.V - a.V) * t);

    /// <summary>x を a→b 上へ射影したときのパラメータ t。</summary>
    private static double T(PanelPt a, PanelPt b, PanelPt x)
    {
        var u = b.U - a.U;
        var v = b.V - a.V;
        return ((x.U - a.U) * u + (x.V - a.V) * v) / (u * u + v * v);
    }

    private static double Len(PanelPt a, PanelPt b) => Math.Sqrt((b.U - a.U) * (b.U - a.U) + (b.V - a.V) * (b.V - a.V));
}
