/*
 * Turns a floor's beam lines into a planar graph and reads closed bays out of it to build slab
 * outlines. Build snaps beam ends and crossings into shared nodes, splits each beam into edges,
 * prunes dangling edges and walks what remains into counter-clockwise faces. Find, All and Joined
 * each rebuild that graph from scratch and hand the chosen faces to BayOf. BayOf offsets every
 * face edge by the beam width on the requested side, intersects neighbouring offset lines into the
 * outline, and gathers the supporting beam ids and the lowest beam top. LabelPoint, Triangles and
 * Covered then work on finished outlines.
 */
namespace Obtalix.Core.FloorSlab;

public static class SlabFinder
{
    /// <summary>ระยะ (มม.) ที่ถือว่าปลายคานสองปลายเป็นจุดเดียวกัน</summary>
    const double Merge = 5;

    /// <summary>หาช่องที่เล็กที่สุดที่มีคานล้อมรอบจุดที่จิ้ม</summary>
    public static SlabFind Find(IReadOnlyList<SlabBeam> beams, double x, double y,
        SlabEdge edge, double reachMm = 600)
    {
        var g = Build(beams, reachMm);
        // Segments holds only the beams that survive Build's length filter, so three short stubs
        // count as none.
        if (g.Segments.Count < 3)                       // ต้องมีคานอย่างน้อยสามตัว
            return new(null, "ไม่พบคานในชั้นนี้พอจะล้อมเป็นช่อง");

        // bestA starts at MaxValue so the first face containing the point is always taken.
        List<int>? best = null; double bestA = double.MaxValue;
        foreach (var face in g.Faces)                   // เล็กสุดก่อน
        {
            var poly = face.Select(n => g.Nodes[n]).ToList();
            // Build keeps only faces with signed area above 1, so the signed area here equals the
            // real area and the smallest containing face wins.
            var a = SignedArea(poly);
            if (a < bestA && Inside(poly, x, y)) { best = face; bestA = a; }
        }
        // Which failure message is used depends only on whether pruning left any edge at all, not
        // on where the point lies.
        return best == null
            ? new(null, g.Edges.Count == 0 ? "ขอบไม่ปิด — คานรอบจุดที่จิ้มไม่ต่อกันครบรอบ"
                                     : "ขอบไม่ปิด — ไม่มีคานล้อมรอบจุดที่จิ้มครบทุกด้าน")
            : BayOf(g, best, edge);
    }

    /// <summary>ทุกช่อง — "เก็บทั้งชั้น" ขึ้นพื้นทีเดียว</summary>
    public static IReadOnlyList<SlabBay> All(IReadOnlyList<SlabBeam> beams,
        SlabEdge edge, double reachMm = 600)
    {
        var g = Build(beams, reachMm);
        // BayOf results whose outline collapsed carry a null Bay and are dropped by OfType, so the
        // list can be shorter than Faces.
        return g.Segments.Count < 3 ? [] : g.Faces.Select(f => BayOf(g, f, edge).Bay).OfType<SlabBay>().ToList();
    }

    /// <summary>จิ้มหลายจุดพร้อมกัน — ขอบที่ช่องที่เลือกใช้ร่วมกันจะวางพื้นถึงแนวคาน
    /// ขอบอื่นวางด้านนอกคาน</summary>
    public static IReadOnlyList<SlabFind> Joined(IReadOnlyList<SlabBeam> beams,
        IReadOnlyList<SlabPoint> points, double reachMm = 600)
    {
        var g = Build(beams, reachMm);
        // One failure entry is returned per point, so the result always lines up with points by
        // index.
        if (g.Segments.Count < 3)
            return points.Select(_ => new SlabFind(null, "ไม่พบคานในชั้นนี้พอจะล้อมเป็นช่อง")).ToList();

        // ช่องที่กด — เล็กสุดเหมือน Find
        var chosen = points.Select(p =>
            g.Faces.Select((f, i) => (i, a: SignedArea(f.Select(n => g.Nodes[n]).ToList()),
                in1: Inside(f.Select(n => g.Nodes[n]).ToList(), p.X, p.Y)))
               .Where(c => c.in1).OrderBy(c => c.a)
               .Select(c => (int?)c.i).FirstOrDefault()).ToList();

        // นับว่าขอบแต่ละเส้นอยู่ในช่องที่เลือกกี่ช่อง
        var count = chosen.OfType<int>().Distinct()
            .SelectMany(f => EdgeKeys(g.Faces[f])).GroupBy(e => e)
            .ToDictionary(e => e.Key, e => e.Count());

        // Every non-shared edge is offset outward; an edge counted in two or more distinct chosen
        // faces stays on the beam line. Two points inside the same face give two identical
        // results, and Distinct above stops that face from sharing edges with itself.
        return chosen.Select(f => f.HasValue
            ? BayOf(g, g.Faces[f.Value], SlabEdge.Outside,
                EdgeKeys(g.Faces[f.Value]).Where(e => count[e] > 1).ToHashSet())
            : new SlabFind(null, "ขอบไม่ปิด — ไม่มีคานล้อมรอบจุดที่จิ้มครบทุกด้าน")).ToList();
    }

    // ── กราฟ ─────────────────────────────────────────────
    private sealed record Graph(List<SlabBeam> Segments, List<SlabPoint> Nodes,
        Dictionary<(int, int), (int seg, bool p1ToP2)> Edges, List<List<int>> Faces);

    /// <summary>
    /// The graph holds the filtered beams, node coordinates, a map from sorted node pairs to the
    /// beam that owns the edge, and the positive-area faces as node-index loops.
    /// </summary>
    private static Graph Build(IReadOnlyList<SlabBeam> beams, double reachMm)
    {
        // The Manhattan length check drops beams under about 1 mm, which keeps Unit from dividing
        // by zero.
        var segs = beams.Where(b => Math.Abs(b.X2 - b.X1) + Math.Abs(b.Y2 - b.Y1) > 1).ToList();
        if (segs.Count < 3) return new(segs, [], [], []);

        // cuts[i] collects, for beam i, the distance along the beam of each node placed on it.
        var cuts = segs.Select(_ => new List<(double t, int node)>()).ToList();
        var nodes = new List<SlabPoint>();

        // A node is reused when an existing one lies within Merge on both axes, so any two
        // distinct nodes differ by at least Merge on one axis.
        int Snap(double px, double py)
        {
            for (int i = 0; i < nodes.Count; i++)
                if (Math.Abs(nodes[i].X - px) < Merge && Math.Abs(nodes[i].Y - py) < Merge) return i;
            nodes.Add(new(px, py)); return nodes.Count - 1;
        }

        // 1) หาจุดต่อ/จุดตัดของคานทุกคู่
        for (int i = 0; i < segs.Count; i++)
        for (int j = i + 1; j < segs.Count; j++)
        {
            var b = segs[i]; var d = segs[j];
            // e and f are unit directions, so t and u below are distances in millimetres along
            // each beam.
            var (ex, ey, len) = Unit(b); var (fx, fy, dlen) = Unit(d);
            var cross = ex * fy - ey * fx;
            var wx = d.X1 - b.X1; var wy = d.Y1 - b.Y1;

            // A near-zero cross product means parallel directions; only ends of collinear beams
            // can join.
            if (Math.Abs(cross) < 1e-6) // ขนานกัน — แตะกันเฉพาะที่อยู่เส้นเดียวกัน
            {
                // wx*ey - wy*ex is the perpendicular distance of d's start from b's line; more
                // than Merge means separate parallel lines.
                if (Math.Abs(wx * ey - wy * ex) > Merge) continue;
                foreach (var t in new[] { 0.0, len })
                    foreach (var u in new[] { 0.0, dlen })
                    {
                        var px = b.X1 + ex * t;
                        var py = b.Y1 + ey * t;
                        var qx = d.X1 + fx * u;
                        var qy = d.Y1 + fy * u;
                        // ปลายห่างกันเกินระยะเอื้อม — ไม่ต่อ
                        if (Math.Sqrt((px - qx) * (px - qx) + (py - qy) * (py - qy)) > reachMm) continue;
                        // ปลายของอีกคานต้องอยู่ถัดออกไปจากปลายนี้
                        var newNewF = ((qx - px) * ex + (qy - py) * ey) * (t == 0 ? -1 : 1) >= -Merge;
                        // Example: b (0,0)-(1000,0) and d (1040,0)-(2000,0): the ends 40 apart
                        // pass the reach test, the projection 40 is at least -5, and a node is
                        // made at (1020,0). The pair (0,0)/(1040,0) is 1040 apart and skipped.
                        if (!newNewF) continue;
                        // Both beams get the same midpoint node, which closes the small gap
                        // between them.
                        var id = Snap((px + qx) / 2, (py + qy) / 2);
                        cuts[i].Add((t, id)); cuts[j].Add((u, id));
                    }
            }
            else
            {
                // Solves b.P1 + e*t = d.P1 + f*u. Example: b (0,0)-(1000,0), d
                // (500,100)-(500,800): cross 1, w (500,100), t 500, u -100, so d is stretched 100
                // mm back to meet b at (500,0).
                var t = (wx * fy - wy * fx) / cross;
                var u = (wx * ey - wy * ex) / cross;
                // ยอมให้จุดตัดเลยปลายคานได้ไม่เกินระยะเอื้อม
                if (t < -reachMm || t > len + reachMm || u < -reachMm || u > dlen + reachMm) continue;
                // The node is placed on b; for a true crossing it is the same point on d.
                var id = Snap(b.X1 + ex * t, b.Y1 + ey * t);
                cuts[i].Add((t, id)); cuts[j].Add((u, id));
            }
        }

        // 2) ตัดคานเป็นขอบระหว่างจุดต่อที่เรียงตามระยะ
        //    Key = คู่จุด (น้อยก่อน), Value = (คาน, ทิศเดียวกับคานหรือไม่)
        var edges = new Dictionary<(int, int), (int seg, bool p1ToP2)>();
        for (int i = 0; i < segs.Count; i++)
        {
            // Sorting by distance along the beam turns consecutive nodes into the beam's edges;
            // the beam past its outermost node is discarded.
            var sorted = cuts[i].OrderBy(c => c.t).Select(c => c.node).ToList();
            for (int k = 0; k + 1 < sorted.Count; k++)
            {
                var a = sorted[k]; var z = sorted[k + 1];
                // Two cuts snapped to one node would form a zero-length edge, so they are skipped.
                if (a == z) continue;
                var key = a < z ? (a, z) : (z, a);
                // When overlapping beams yield the same node pair, the first beam keeps the edge.
                // The flag is true when the lower node id comes first going from P1 to P2.
                if (!edges.ContainsKey(key)) edges[key] = (i, a < z);
            }
        }

        // 3) ตัดขอบปลายห้อยที่ไม่อยู่ในวงรอบใด ซ้ำจนไม่เหลือ
        bool removed;
        // Removing one dangling edge can leave its neighbour with degree 1, so degrees are
        // recounted until a pass removes nothing.
        do
        {
            removed = false;
            var degree = new Dictionary<int, int>();
            foreach (var (a, z) in edges.Keys) { degree[a] = degree.GetValueOrDefault(a) + 1; degree[z] = degree.GetValueOrDefault(z) + 1; }
            foreach (var k in edges.Keys.Where(k => degree[k.Item1] < 2 || degree[k.Item2] < 2).ToList())
            { edges.Remove(k); removed = true; }
        } while (removed);

        // 4) หาวงรอบ — เรียงจุดข้างเคียงตามมุม แล้วเดินเลี้ยวตามลำดับ
        var adj = new Dictionary<int, List<int>>();
        foreach (var (a, z) in edges.Keys)
        {
            if (!adj.TryGetValue(a, out var la)) adj[a] = la = [];
            la.Add(z);
            if (!adj.TryGetValue(z, out var lz)) adj[z] = lz = [];
            lz.Add(a);
        }
        // Neighbours are ordered by Atan2 angle, counter-clockwise from -π.
        foreach (var (from, ns) in adj) ns.Sort((m, n) => Angle(nodes[from], nodes[m]).CompareTo(Angle(nodes[from], nodes[n])));

        var visited = new HashSet<(int, int)>();
        var faces = new List<List<int>>();
        // Both directions of every edge are tried as a face start, so every half-edge ends up in
        // exactly one walk.
        foreach (var (a, z) in edges.Keys.SelectMany(k => new[] { k, (k.Item2, k.Item1) }))
        {
            if (visited.Contains((a, z))) continue;
            var face = new List<int>(); var from = a; var to = z;
            // visited.Add fails once a half-edge repeats, which closes the loop; the count limit
            // is a backstop.
            while (visited.Add((from, to)) && face.Count <= edges.Count * 2)
            {
                face.Add(from);
                var ns = adj[to]; var at = ns.IndexOf(from);
                // Taking the neighbour just before the incoming one in angle order is the sharpest
                // left turn, so bounded faces come out counter-clockwise.
                var next = ns[(at - 1 + ns.Count) % ns.Count];
                from = to; to = next;
            }
            // The unbounded outer loop walks clockwise with negative area and is dropped here
            // along with slivers of 1 mm² or less.
            if (SignedArea(face.Select(n => nodes[n]).ToList()) > 1) faces.Add(face); // เก็บเฉพาะวงที่พื้นที่เป็นบวก
        }
        return new(segs, nodes, edges, faces);
    }

    // ── สร้างพื้น ──────────────────────────────
    internal static (int, int) EdgeKey(int p, int q) => p < q ? (p, q) : (q, p);
    /// <summary>
    /// Consecutive nodes, wrapping last to first, give the face's edges as sorted keys matching the
    /// graph's edge map.
    /// </summary>
    internal static IEnumerable<(int,int)> EdgeKeys(List<int> face) => face.Select((n, k) => EdgeKey(n, face[(k + 1) % face.Count]));

    /// <summary>
    /// Builds a bay from one face. shared holds edges to keep on the beam line; it is non-null only
    /// when called from Joined.
    /// </summary>
    private static SlabFind BayOf(Graph g, List<int> best, SlabEdge edge, IReadOnlySet<(int, int)>? shared = null)
    {
        var (segments, nodes, triple, _) = g;

        var lines = new List<(SlabPoint from, SlabPoint to, double inward, int seg)>();
        for (int k = 0; k < best.Count; k++)
        {
            var p = best[k]; var q = best[(k + 1) % best.Count];
            var (seg, forward) = triple[p < q ? (p, q) : (q, p)];
            // aligned is true when walking p to q follows the beam from P1 to P2; since the face
            // is counter-clockwise, its inside then lies on the beam's left.
            var aligned = (p < q) == forward;
            var s = segments[seg];
            var desc = aligned ? s.LeftMm : s.RightMm;
            var asc = aligned ? s.RightMm : s.LeftMm;
            // Positive inward moves the line into the bay and negative moves it outward. Example:
            // aligned beam with LeftMm 150 and Inside gives inward 150.
            var inward = shared != null && shared.Contains(p < q ? (p, q) : (q, p)) ? 0
                : edge switch { SlabEdge.Inside => desc, SlabEdge.Outside => -asc, _ => 0 };
            lines.Add((nodes[p], nodes[q], inward, seg));
        }
        // รวมขอบที่อยู่แนวเดียวกันและร่นเท่ากันเป็นเส้นเดียว
        var cut = new List<(SlabPoint from, SlabPoint to, double inward, int seg)>();
        // Consecutive parallel lines in the same direction whose offsets differ by under 1 mm
        // merge into one, keeping the first line's offset and beam.
        foreach (var s in lines)
        {
            if (cut.Count > 0 && InLine(cut[^1], s))
                cut[^1] = (cut[^1].from, s.to, cut[^1].inward, cut[^1].seg);
            else cut.Add(s);
        }
        // The last line can continue the first across the loop's start, so they are merged too.
        if (cut.Count > 1 && InLine(cut[^1], cut[0]))
        { cut[0] = (cut[^1].from, cut[0].to, cut[0].inward, cut[0].seg); cut.RemoveAt(cut.Count - 1); }

        var outline = new List<SlabPoint>();
        var bay = new List<SlabPoint>();
        // cast[n] and down[n] index the first and last outline point made at corner n; a corner
        // makes two points when its lines are parallel.
        var cast = new int[cut.Count];
        var down = new int[cut.Count];
        for (int n = 0; n < cut.Count; n++)
        {
            var prev = cut[(n - 1 + cut.Count) % cut.Count];
            var cur = cut[n];
            // The axis keeps the unshifted corner nodes on the beam lines.
            bay.Add(cur.from);
            var (p0, p1) = Shifted(prev);
            var (q0, q1) = Shifted(cur);
            var det = p1.X * q1.Y - p1.Y * q1.X;
            cast[n] = outline.Count;
            // Parallel lines with no intersection, such as equal direction but different offsets,
            // get a step of two feet dropped from the corner onto each line.
            if (Math.Abs(det) < 1e-6) // ขอบขนานกัน — ใช้จุดตั้งฉากของทั้งสองเส้น
            { outline.Add(Foot(p0, p1, cur.from)); outline.Add(Foot(q0, q1, cur.from)); down[n] = outline.Count - 1; }
            else
            {
                // t solves p0 + p1*t = q0 + q1*s, placing the corner where the two offset lines
                // cross.
                var t = ((q0.X - p0.X) * q1.Y - (q0.Y - p0.Y) * q1.X) / det;
                outline.Add(new(p0.X + p1.X * t, p0.Y + p1.Y * t));
                down[n] = outline.Count - 1;
            }
        }
        // Offsets larger than the bay flip or collapse the outline, which leaves its signed area
        // at or below 1.
        if (SignedArea(outline) <= 1) return new(null, "ช่องนี้แคบกว่าความกว้างคาน — สร้างพื้นไม่ได้");
        // เส้นรอยต่อตามขอบที่ร่นออกจากแนวคาน (เฉพาะเมื่อวางหลายช่องพร้อมกัน)
        List<(SlabPoint from, SlabPoint to)>? joints = null;
        if (shared != null)
        {
            joints = new();
            // down[n] and cast[n+1] are both on line n's offset, so each joint is one offset edge
            // of the outline.
            for (int n = 0; n < cut.Count; n++)
                if (Math.Abs(cut[n].inward) > 1e-9)
                    joints.Add((outline[down[n]], outline[cast[(n + 1) % cut.Count]]));
        }

        // Merged lines keep only their first beam, so the unmerged lines are added to list every
        // supporting beam.
        var supports = cut.Select(s => s.seg).Concat(lines.Select(s => s.seg)).Distinct()
            .Select(i => segments[i].Id).ToList();
        // The lowest beam top wins; beams at 3000 and 2950 give 2950.
        var soffit = lines.Select(s => segments[s.seg].TopMm).Min();
        return new(new SlabBay(outline, bay, supports, soffit, joints), null);
    }

    /// <summary>ระดับหลังพื้น — จากหลังคานหรือจากระดับชั้น แล้วลบระยะลด</summary>
    public static double TopMm(SlabBay bay, SlabTopFrom from, double levelMm, double dropMm)
        => (from == SlabTopFrom.Beams ? bay.BeamTopMm : levelMm) - dropMm;

    /// <summary>จุดที่จิ้มอยู่ในพื้นที่มีอยู่แล้วหรือไม่</summary>
    public static bool Covered(IEnumerable<IReadOnlyList<SlabPoint>> outlines, double x, double y)
        => outlines.Any(o => Inside(o, x, y));

    /// <summary>จุดวางป้ายชื่อภายในรูป</summary>
    public static SlabPoint LabelPoint(IReadOnlyList<SlabPoint> outline)
    {
        // Shoelace centroid: a is twice the signed area, so dividing the sums by 3a gives the
        // centroid.
        double a = 0, cx = 0, cy = 0;
        for (int i = 0; i < outline.Count; i++)
        {
            var p = outline[i];
            var q = outline[(i + 1) % outline.Count];
            var w = p.X * q.Y - q.X * p.Y;
            a += w; cx += (p.X + q.X) * w; cy += (p.Y + q.Y) * w;
        }
        if (Math.Abs(a) > 1e-9)
        {
            var c = new SlabPoint(cx / (3 * a), cy / (3 * a));
            if (Inside(outline, c.X, c.Y)) return c;
        }
        // Fallback for shapes whose centroid falls outside, such as an L: a horizontal line at
        // mid-height is cut against every edge.
        var y = (outline.Min(p => p.Y) + outline.Max(p => p.Y)) / 2;
        var xs = new List<double>();
        for (int i = 0; i < outline.Count; i++)
        {
            var p = outline[i]; var q = outline[(i + 1) % outline.Count];
            if (p.Y > y != q.Y > y)
                xs.Add(p.X + (y - p.Y) / (q.Y - p.Y) * (q.X - p.X));
        }
        xs.Sort();
        var bestX = outline[0].X; double gap = -1;
        // After sorting, even-odd pairs of crossings bound inside spans; the widest span's
        // midpoint is used, or the first vertex's x if none exist.
        for (int i = 0; i + 1 < xs.Count; i += 2)
            if (xs[i + 1] - xs[i] > gap) { gap = xs[i + 1] - xs[i]; bestX = (xs[i] + xs[i + 1]) / 2; }
        return new(bestX, y);
    }

    /// <summary>แบ่งรูปเป็นสามเหลี่ยมด้วยการตัดหู</summary>
    public static IReadOnlyList<(int, int, int)> Triangles(IReadOnlyList<SlabPoint> outline)
    {
        // The returned triples are indices into outline; clockwise input is reversed so that every
        // ear is counter-clockwise.
        var idx = Enumerable.Range(0, outline.Count).ToList();
        if (SignedArea(outline) < 0) idx.Reverse();
        var tris = new List<(int, int, int)>();
        var guard = 0;
        // Each pass clips at most one ear; guard caps passes at n², and the last triangle is added
        // only if exactly three indices remain.
        while (idx.Count > 3 && guard++ < outline.Count * outline.Count)
        {
            for (int k = 0; k < idx.Count; k++)
            {
                var a = idx[(k - 1 + idx.Count) % idx.Count];
                var b = idx[k];
                var c = idx[(k + 1) % idx.Count];
                var pa = outline[a]; var pb = outline[b]; var pc = outline[c];
                if ((pb.X - pa.X) * (pc.Y - pa.Y) - (pb.Y - pa.Y) * (pc.X - pa.X) <= 1e-9) continue; // มุมเว้าหรือเส้นตรง
                // InTriangle counts boundary points, so a vertex lying on the ear's edge also
                // blocks it.
                if (idx.Where(k2 => k2 != a && k2 != b && k2 != c).Any(k2 => InTriangle(outline[k2], pa, pb, pc))) continue; // มีจุดอื่นอยู่ในสามเหลี่ยม
                tris.Add((a, b, c)); idx.RemoveAt(k); break;
            }
        }
        if (idx.Count == 3) tris.Add((idx[0], idx[1], idx[2]));
        return tris;
    }

    /// <summary>
    /// For a counter-clockwise triangle, a point is inside or on an edge when it is on the left of
    /// or on all three sides.
    /// </summary>
    private static bool InTriangle(SlabPoint p, SlabPoint a, SlabPoint b, SlabPoint c)
    {
        double side(SlabPoint d, SlabPoint q, SlabPoint r) => (q.X - d.X) * (r.Y - d.Y) - (q.Y - d.Y) * (r.X - d.X);
        var d1 = side(a, b, p); var d2 = side(b, c, p); var d3 = side(c, a, p);
        return d1 >= 0 && d2 >= 0 && d3 >= 0;
    }

    public static double Area(IReadOnlyList<SlabPoint> outline) => Math.Abs(SignedArea(outline));

    // ── เรขา ─────────────────────────────────────────────
    private static double SignedArea(IReadOnlyList<SlabPoint> outline)
    {
        // Shoelace sum: positive for counter-clockwise loops with y pointing up, and 0 for an
        // empty list.
        double a = 0;
        for (int i = 0; i < outline.Count; i++)
        {
            var p = outline[i]; var q = outline[(i + 1) % outline.Count];
            a += p.X * q.Y - q.X * p.Y;
        }
        return a / 2;
    }

    /// <summary>
    /// Even-odd ray casting toward +x: each edge crossing the point's height to its right flips the
    /// result.
    /// </summary>
    private static bool Inside(IReadOnlyList<SlabPoint> outline, double x, double y)
    {
        var inside = false;
        for (int i = 0, j = outline.Count - 1; i < outline.Count; j = i++)
        {
            var p = outline[i]; var q = outline[j];
            if ((p.Y > y) != (q.Y > y) && x < (q.X - p.X) * (y - p.Y) / (q.Y - p.Y) + p.X) inside = !inside;
        }
        return inside;
    }

    private static (double dx, double dy, double len) Unit(SlabBeam b)
    {
        var dx = b.X2 - b.X1; var dy = b.Y2 - b.Y1;
        var len = Math.Sqrt(dx * dx + dy * dy);
        return (dx / len, dy / len, len);
    }

    /// <summary>
    /// Range is -π to π, which sets the order used by the face walk.
    /// </summary>
    private static double Angle(SlabPoint from, SlabPoint to) => Math.Atan2(to.Y - from.Y, to.X - from.X);

    /// <summary>
    /// Nodes are at least Merge apart on one axis, so unmerged lines have a non-zero length here.
    /// </summary>
    private static SlabPoint Dir((SlabPoint from, SlabPoint to, double inward, int seg) x)
    {
        var dx = x.to.X - x.from.X; var dy = x.to.Y - x.from.Y;
        var len = Math.Sqrt(dx * dx + dy * dy);
        return new(dx / len, dy / len);
    }

    /// <summary>ขอบสองเส้นอยู่แนวเดียวกัน ทิศเดียวกัน และร่นเท่ากัน</summary>
    private static bool InLine(
        (SlabPoint from, SlabPoint to, double inward, int seg) a,
        (SlabPoint from, SlabPoint to, double inward, int seg) b)
    {
        // Zero cross product with a positive dot product means the same direction, not the
        // opposite one.
        var da = Dir(a); var db = Dir(b);
        return Math.Abs(da.X * db.Y - da.Y * db.X) < 1e-6 && da.X * db.X + da.Y * db.Y > 0
            && Math.Abs(a.inward - b.inward) < 1;
    }

    /// <summary>
    /// Moves the start along the left normal (-u.Y, u.X) by inward, which is into the bay for a
    /// counter-clockwise face; direction (1,0) with inward 150 moves the start by (0,150).
    /// </summary>
    private static (SlabPoint from, SlabPoint dir) Shifted(
        (SlabPoint from, SlabPoint to, double inward, int seg) s)
    {
        var u = Dir(s);
        return (new SlabPoint(s.from.X - u.Y * s.inward, s.from.Y + u.X * s.inward), u);
    }

    /// <summary>
    /// Projects p onto the line through on with unit direction dir, giving the closest point on
    /// that line.
    /// </summary>
    private static SlabPoint Foot(SlabPoint on, SlabPoint dir, SlabPoint p)
    {
        var s = (p.X - on.X) * dir.X + (p.Y - on.Y) * dir.Y;
        return new(on.X + dir.X * s, on.Y + dir.Y * s);
    }
}
