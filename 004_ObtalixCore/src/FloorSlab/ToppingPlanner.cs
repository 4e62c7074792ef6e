namespace Obtalix.Core.FloorSlab;

/// <summary>Slab topping: the concrete cast over the precast planks, planned bay by bay
/// between the beams.</summary>
public static class ToppingPlanner
{
    /// <summary>Width of the cast strip along a beam edge.</summary>
    public const double EdgeWidthMm = 100;

    /// <summary>
    /// Tolerance in millimetres for collinearity, point matching and cut spacing; sides overlapping
    /// by no more than this do not count as shared.
    /// </summary>
    private const double Tol = 1;

    /// <summary>
    /// Offered plank thicknesses in millimetres; a row starts with plank thickness 50 until its
    /// check passes.
    /// </summary>
    public static readonly IReadOnlyList<double> Thicknesses = [50, 75, 100];

    /// <summary>Check each pick: its bay, the level the topping starts at (the highest plank
    /// top in the bay) and the thickest plank there. Picks at the same level are found together.</summary>
    /// <param name="beams">Beam centre-lines, for the per-bay level.</param>
    /// <param name="reachMm">How far a bay reaches either way.</param>
    /// <param name="planks">The planks laid — a bay takes its thickest.</param>
    /// <param name="floors">Existing floors — a bay already covered is refused.</param>
    public static IReadOnlyList<ToppingRow> Plan(IReadOnlyList<SlabPick> picks,
        IReadOnlyList<SlabBeam> beams, double reachMm,
        IReadOnlyList<ToppingPlank> planks,
        IReadOnlyList<IReadOnlyList<SlabPoint>> floors)
    {
        // Every pick is checked first so each row keeps its own problem; the tuple is (problem,
        // topping level, plank thickness), and a problem leaves both numbers at 0.
        var checks = picks.Select(p =>
        {
            var f = SlabFinder.Find(beams, p.X, p.Y, SlabEdge.Inside, reachMm);
            // A null problem from the finder falls back to the generic Thai message, so a failed
            // row always carries text.
            if (f.Bay is null) return ((string?)f.Problem ?? "ไม่พบช่องคาน", 0d, 0d);
            var laid = planks.Where(k => Holds(f.Bay.Outline, k.Footprint)).ToList();
            if (laid.Count == 0) return ("ช่องนี้ยังไม่มีแผ่นพื้นสำเร็จ — วางแผ่นด้วย Precast Slab ก่อน", 0d, 0d);
            var mid = SlabFinder.LabelPoint(f.Bay.Outline);
            // An existing floor is tested only at the bay's label point, so a floor covering part
            // of the bay away from that point is not caught.
            if (SlabFinder.Covered(floors, mid.X, mid.Y)) return ("ช่องนี้มีพื้นอยู่แล้ว", 0d, 0d);
            return ((string?)null, laid.Max(k => k.TopMm), laid.Max(k => k.ThicknessMm));
        }).ToList();
        // Rows start as failures carrying the check's problem; passed picks are overwritten below,
        // so a failed pick keeps bay null.
        var rows = picks.Select((p, i) =>
            new ToppingRow(p, null, 0, checks[i].Item1, 50, null)).ToList();
        // Only passed picks are joined, and only with others at the same millimetre level, so bays
        // at different levels never share a joined result.
        foreach (var grp in picks.Select((p, i) => (p, i)).Where(x => checks[x.i].Item1 is null)
            .GroupBy(x => LevelKey(checks[x.i].Item2)))
        {
            var list = grp.ToList();
            var found = SlabFinder.Joined(beams,
                list.Select(x => new SlabPoint(x.p.X, x.p.Y)).ToList(), reachMm);
            // The joined result is indexed like the list passed in, so found[k] belongs to
            // list[k]; the problem here comes from the join, not the check.
            for (int k = 0; k < list.Count; k++)
                rows[list[k].i] = new ToppingRow(list[k].p, found[k].Bay,
                    checks[list[k].i].Item2, found[k].Problem,
                    checks[list[k].i].Item3,
                    SlabFinder.Find(beams, list[k].p.X, list[k].p.Y, SlabEdge.Outside, reachMm)
                        .Bay?.Outline);
        }
        return rows;
    }

    /// <summary>Picks for the bays inside a rectangle that hold at least one plank.</summary>
    public static (IReadOnlyList<SlabPick> Added, int Skipped) AddWithin(
        IReadOnlyList<SlabPick> picks, IReadOnlyList<SlabBeam> beams, double reachMm,
        IReadOnlyList<ToppingPlank> planks,
        double x1, double y1, double x2, double y2)
    {
        var (minX, maxX) = (Math.Min(x1, x2), Math.Max(x1, x2));
        var (minY, maxY) = (Math.Min(y1, y2), Math.Max(y1, y2));
        return AddWithin(picks, beams, reachMm, planks,
            mid => mid.X >= minX && mid.X <= maxX && mid.Y >= minY && mid.Y <= maxY);
    }

    /// <summary>Picks for the bays whose point passes <paramref name="inside"/> and whose
    /// inside bay holds a plank.</summary>
    public static (IReadOnlyList<SlabPick> Added, int Skipped) AddWithin(
        IReadOnlyList<SlabPick> picks, IReadOnlyList<SlabBeam> beams, double reachMm,
        IReadOnlyList<ToppingPlank> planks, Func<SlabPoint, bool> inside) =>
        SlabPlanner.AddWithin(picks, beams, reachMm,
            mid =>
            {
                if (!inside(mid)) return false;
                var bay = SlabFinder.Find(beams, mid.X, mid.Y, SlabEdge.Inside, reachMm).Bay;
                return bay is not null && planks.Any(k => Holds(bay.Outline, k.Footprint));
            });

    public static IReadOnlyList<SlabPick> AllWithPlanks(
        IReadOnlyList<SlabBeam> beams, double reachMm, IReadOnlyList<ToppingPlank> planks) =>
        AddWithin([], beams, reachMm, planks,
            mid => true).Added;

    /// <summary>Volume of merged pieces: area × thickness, plus the edge strips (plank height
    /// × width) when <paramref name="edge"/> is set.</summary>
    public static ToppingSum Sum(IReadOnlyList<ToppingPiece> pieces, double thicknessMm, bool edge,
        double edgeWidthMm = EdgeWidthMm) =>
        new(pieces.Sum(p => p.Bays),
            pieces.Sum(p => p.AreaM2),
            edge ? pieces.Sum(p => p.Edges.Sum(s => Math.Sqrt(Math.Pow(s.B.X - s.A.X, 2) + Math.Pow(s.B.Y - s.A.Y, 2))))
                / 1000.0 : 0,
            pieces.Sum(p => p.AreaM2) * thicknessMm / 1000.0
            + (edge ? pieces.Sum(p => p.Edges.Sum(s => Math.Sqrt(Math.Pow(s.B.X - s.A.X, 2)
                + Math.Pow(s.B.Y - s.A.Y, 2))) / 1000.0 * p.PlankMm / 1000.0 * edgeWidthMm / 1000.0) : 0));

    /// <summary>Volume per bay: each bay's area × thickness, plus the strips along its outer
    /// beam edges.</summary>
    public static ToppingSum Sum(IReadOnlyList<ToppingRow> rows, double thicknessMm, double edgeHeightMm,
        double edgeWidthMm = EdgeWidthMm)
    {
        // Only rows that passed count; bay areas are in mm², so dividing by 1e6 gives m², for
        // example 4000 × 5000 mm gives 20 m².
        var ok = rows.Where(r => r.Ok).ToList();
        double area = ok.Sum(r => SlabFinder.Area(r.Bay.Outline)) / 1e6;
        // Edge length counts only the outer beam sides, in metres; a bay with no outer sides adds
        // nothing. Edge volume is length × height × width, for example 10 m × 150 mm × 100 mm
        // gives 0.15 m³.
        double edge = ok.Sum(r => r.Bay.Outer?.Sum(s => Math.Sqrt(
            Math.Pow(s.B.X - s.A.X, 2) + Math.Pow(s.B.Y - s.A.Y, 2))) ?? 0) / 1000.0;
        return new ToppingSum(ok.Count, area, edge,
            area * thicknessMm / 1000.0 + edge * edgeHeightMm / 1000.0 * edgeWidthMm / 1000.0);
    }

    /// <summary>Join touching bays with the same bottom level and plank into one piece;
    /// with <paramref name="together"/> off, one piece per bay.</summary>
    public static IReadOnlyList<ToppingPiece> Merge(IReadOnlyList<ToppingRow> rows, bool together = true)
    {
        var ok = rows.Where(r => r.Ok).ToList();
        // Unmerged pieces use the bay outline turned counter-clockwise, but their edges are the
        // outer sides when known, else all sides of the outline.
        if (!together)
            return ok.Select(r => new ToppingPiece(new[] { Ccw(r.Bay.Outline) }, r.BottomMm, r.PlankMm, 1,
                           r.Bay.Outer ?? Sides(r.Bay.Outline))).ToList();
        var pieces = new List<ToppingPiece>();
        // Bays join only when both the level and the plank thickness round to the same millimetre.
        foreach (var grp in ok.GroupBy(r => (LevelKey(r.BottomMm), LevelKey(r.PlankMm))))
        {
            var group = grp.ToList();
            // disjoint-set the touching ones
            var owner = Enumerable.Range(0, group.Count).ToArray();
            // Path compression: every visited node is pointed straight at the root.
            int Root(int i) => owner[i] == i ? i : owner[i] = Root(owner[i]);
            for (int i = 0; i < group.Count; i++)
            for (int j = i + 1; j < group.Count; j++)
                if (Touch(group[i].Bay.Outline, group[j].Bay.Outline)) owner[Root(i)] = Root(j);
            foreach (var part in Enumerable.Range(0, group.Count).GroupBy(Root))
            {
                var part_ = part.Select(i => group[i]).ToList();
                // The outside outline is merged where one exists, so the piece reaches past the
                // inner bay to the beam faces.
                var loops = Union(part_.Select(m => m.Outside ?? m.Bay.Outline).ToList());
                // A part whose union leaves no loop of at least three corners and positive area
                // adds no piece.
                if (loops.Count is 0) continue; // nothing left of the union
                pieces.Add(new ToppingPiece(loops, part_[0].BottomMm, part_[0].PlankMm, part_.Count,
                    loops.SelectMany(Sides).ToList()));
            }
        }
        return pieces;
    }

    /// <summary>Level rounded to the millimetre: bays only join at the same level.</summary>
    private static long LevelKey(double mm) => (long)Math.Round(mm);

    /// <summary>The loop, counter-clockwise.</summary>
    private static IReadOnlyList<SlabPoint> Ccw(IReadOnlyList<SlabPoint> loop) =>
        Signed(loop) < 0 ? loop.Reverse().ToList() : loop;

    /// <summary>The loop's sides, each corner to the next.</summary>
    private static List<(SlabPoint A, SlabPoint B)> Sides(IReadOnlyList<SlabPoint> loop) =>
        loop.Select((p, i) => (p, loop[(i + 1) % loop.Count])).ToList();

    /// <summary>
    /// Sides must share more than 1 mm, so bays that meet only at a corner stay apart.
    /// </summary>
    private static bool Touch(IReadOnlyList<SlabPoint> a, IReadOnlyList<SlabPoint> b) =>
        Sides(a).Any(s => Sides(b).Any(t => Overlap(s, t) > 1));

    /// <summary>How far two sides run along the same line — touching END-TO-END at a beam
    /// doesn't count, only a real shared side does.</summary>
    private static double Overlap((SlabPoint A, SlabPoint B) s, (SlabPoint A, SlabPoint B) t)
    {
        if (!OnLine(s, t.A) || !OnLine(s, t.B)) return 0;
        var (dx, dy, len) = Dir(s);
        double At(SlabPoint p) => (p.X - s.A.X) * dx + (p.Y - s.A.Y) * dy;
        double a = Math.Min(At(t.A), At(t.B)), b = Math.Max(At(t.A), At(t.B));
        // Clips t's run along s to [0, len]; for example s runs 0..5000 and t runs 4000..7000,
        // giving 1000.
        return Math.Max(0, Math.Min(len, b) - Math.Max(0, a));
    }

    private static (double X, double Y, double Len) Dir((SlabPoint A, SlabPoint B) s)
    {
        double dx = s.B.X - s.A.X, dy = s.B.Y - s.A.Y, l = Math.Sqrt(dx * dx + dy * dy);
        // A zero-length side divides by zero here and gives NaN, and every test against NaN is
        // false.
        return (dx / l, dy / l, l);
    }

    private static bool OnLine((SlabPoint A, SlabPoint B) s, SlabPoint p)
    {
        var (dx, dy, _) = Dir(s);
        // Cross product with the unit direction is the perpendicular distance from p to s's line.
        return Math.Abs((p.X - s.A.X) * dy - (p.Y - s.A.Y) * dx) < Tol;
    }

    /// <summary>Boundaries of the union of several bays, shared inner sides cancelled: split
    /// every side where another bay meets it, keep the pieces no other bay covers, then chain
    /// them into closed loops, the largest counter-clockwise one first.</summary>
    private static List<IReadOnlyList<SlabPoint>> Union(IReadOnlyList<IReadOnlyList<SlabPoint>> outlines)
    {
        var all = outlines.Select(Ccw).ToList();
        var pieces = new List<(SlabPoint A, SlabPoint B)>();
        for (int i = 0; i < all.Count; i++)
        foreach (var s in Sides(all[i]))
        {
            var (dx, dy, len) = Dir(s);
            var cuts = new List<double>();
            for (int j = 0; j < all.Count; j++)
                if (j != i)
                {
                    // Cuts go where another bay's corner lies on this side's line and where its
                    // sides cross this one, so each piece is either fully covered or fully open.
                    foreach (var p in all[j]) if (OnLine(s, p)) cuts.Add((p.X - s.A.X) * dx + (p.Y - s.A.Y) * dy);
                    foreach (var t in Sides(all[j]))
                        if (Cross(s, t) is { } c) cuts.Add(c);
                }
            var prev = s.A;
            // Cuts within Tol of either end are dropped, so no piece shorter than the tolerance is
            // made at a corner.
            foreach (var t in cuts.Where(t => t > Tol && t < len - Tol).OrderBy(t => t))
            {
                var p = new SlabPoint(s.A.X + dx * t, s.A.Y + dy * t);
                if (Math.Abs(p.X - prev.X) + Math.Abs(p.Y - prev.Y) >= Tol)
                {
                    if (Shared(i, prev, p)) pieces.Add((prev, p));
                    prev = p;
                }
            }
            if (Shared(i, prev, s.B)) pieces.Add((prev, s.B));
        }
        // a piece is a boundary only if no other bay covers it
        bool Shared(int my, SlabPoint a, SlabPoint b)
        {
            var m = new SlabPoint((a.X + b.X) / 2, (a.Y + b.Y) / 2);
            double dx = b.X - a.X, dy = b.Y - a.Y;
            for (int j = 0; j < all.Count; j++)
            {
                if (j == my) continue;
                var near = Sides(all[j]).FirstOrDefault(t => OnLine(t, m) && Overlap(t, (a, b)) > Tol);
                // A default tuple means no side of bay j lies along this piece; then only a
                // midpoint inside j removes it.
                if (near.A == default && near.B == default)
                {
                    if (SlabFinder.Covered(new[] { all[j] }, m.X, m.Y)) return false;
                    continue;
                }
                // a side shared the same way round is kept once, by the first bay;
                // one run the other way round is an inner seam
                if ((near.B.X - near.A.X) * dx + (near.B.Y - near.A.Y) * dy > 0 && j >= my)
                    continue;
                return false;
            }
            return true;
        }
        static bool SamePoint(SlabPoint a, SlabPoint b) => Math.Abs(a.X - b.X) < Tol && Math.Abs(a.Y - b.Y) < Tol;
        var loops = new List<IReadOnlyList<SlabPoint>>();
        var used = new bool[pieces.Count];
        for (int i = 0; i < pieces.Count; i++)
            if (!used[i])
            {
                var chain = new List<SlabPoint>();
                // Pieces are chained end to start until none follows; an open chain is still
                // closed by Straighten and the area check.
                for (int p = i; p >= 0 && !used[p]; )
                {
                    used[p] = true;
                    chain.Add(pieces[p].A);
                    var end = pieces[p].B;
                    p = Enumerable.Range(0, pieces.Count).Where(n => !used[n] && SamePoint(pieces[n].A, end))
                        .DefaultIfEmpty(-1).First();
                }
                var loop = Straighten(chain);
                // Loops with fewer than three corners or nearly zero area are dropped.
                if (loop.Count >= 3 && Math.Abs(Signed(loop)) > Tol) loops.Add(loop);
            }
        // Largest positive area first, so the outer counter-clockwise loop leads and clockwise
        // holes follow.
        return loops.OrderByDescending(Signed).ToList(); // outer first
    }

    /// <summary>Where two sides meet, as a distance along the first one; null when they are
    /// parallel or don't meet.</summary>
    private static double? Cross((SlabPoint A, SlabPoint B) s, (SlabPoint A, SlabPoint B) t)
    {
        double ax = s.B.X - s.A.X, ay = s.B.Y - s.A.Y;
        double bx = t.B.X - t.A.X, by = t.B.Y - t.A.Y;
        double d = ax * by - ay * bx;
        if (Math.Abs(d) < 1e-9) return null; // parallel
        double dx = t.A.X - s.A.X, dy = t.A.Y - s.A.Y;
        double u = (dx * by - dy * bx) / d, v = (dx * ay - dy * ax) / d;
        // u and v are the fractions along s and t; both must lie in [0, 1], ends included.
        if (u < 0 || u > 1 || v < 0 || v > 1) return null; // must meet AT a point
        return u * Math.Sqrt(ax * ax + ay * ay);
    }

    /// <summary>Drop every corner that sits in a straight line with its neighbours.</summary>
    private static IReadOnlyList<SlabPoint> Straighten(List<SlabPoint> loop)
    {
        var p = loop.ToList();
        // One corner is removed per pass and the scan restarts, so a triangle is never reduced
        // further.
        for (bool again = true; again && p.Count > 3;)
        {
            again = false;
            for (int i = 0; i < p.Count; i++)
            {
                var b = p[(i - 1 + p.Count) % p.Count]; var m = p[i]; var a = p[(i + 1) % p.Count];
                double len = Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
                // The height of m above the line b–a; Math.Max(1, len) stops a division by nearly
                // zero when b and a nearly coincide.
                if (Math.Abs((m.X - b.X) * (a.Y - b.Y) - (m.Y - b.Y) * (a.X - b.X)) / Math.Max(1, len) < Tol)
                {
                    p.RemoveAt(i); again = true; break;
                }
            }
        }
        return p;
    }

    /// <summary>Signed area (shoelace): + counter-clockwise, − clockwise.</summary>
    private static double Signed(IReadOnlyList<SlabPoint> loop)
    {
        double a = 0;
        for (int i = 0; i < loop.Count; i++)
        {
            var p = loop[i]; var q = loop[(i + 1) % loop.Count];
            a += p.X * q.Y - q.X * p.Y;
        }
        return a / 2;
    }

    /// <summary>A bay holds a plank if the plank's centre lands inside the bay.</summary>
    private static bool Holds(IReadOnlyList<SlabPoint> outline, IReadOnlyList<SlabPoint> footprint)
    {
        // The plank centre is taken as the average of its corners.
        var c = new SlabPoint(
            footprint.Average(p => p.X), footprint.Average(p => p.Y));
        return SlabFinder.Covered(new[] { outline }, c.X, c.Y);
    }
}
