/*
 * Plans precast one-way plank slabs bay by bay from user picks, where each pick is a point plus a
 * turned flag. Toggle and both AddWithin overloads strip picks down to coordinates, let
 * SlabPlanner decide the cell changes, then map the results back so existing picks keep their own
 * turned flag. Plan walks the picks in order and finds each one's bay. It lays the planks, then
 * checks their footprints against the occupied outlines and against planks already accepted for
 * earlier rows. On a clash it tries other directions and slide offsets before giving up.
 * HeldReasons groups the failure messages of rows that are not Ok.
 */
namespace Obtalix.Core.FloorSlab;

/// <summary>
/// โหมดแผ่นสำเร็จรูป — one-way slab เรียงแผ่น เลือกทีละช่อง (บวก/ลบ/หมุนแผ่น + สไลด์)
/// </summary>
public static class PlankPlanner
{
    /// <summary>
    /// Overlap values from OverlapM2 at or below this count as touching, so planks that only share
    /// an edge are not treated as clashing.
    /// </summary>
    private const double Touch = 0.01;
    private const double SlideStep = 5.0; // ไล่สไลด์ทีละ 5 มม.

    /// <summary>
    /// คลิก = สลับช่องนั้น: มีอยู่แล้ว → เอาออก , ยังไม่มี → เพิ่ม (หมุน 90° ถ้าส่ง turned)
    /// ช่องที่มีอยู่แล้วคงทิศเดิม ยกให้ SlabPlanner.Toggle เพราะ "คลิกซ้ำ/คลิกโดน" เป็นกติกาเดียวกันทุกวัสดุ
    /// </summary>
    public static (IReadOnlyList<PlankPick> Picks, string Message, bool Changed) Toggle(
        IReadOnlyList<PlankPick> picks, PlankPick click,
        IReadOnlyList<SlabBeam> beams, double reachMm)
    {
        // Each result cell that matches an existing pick by exact X and Y reuses that pick and its
        // Turned. FirstOrDefault gives null when nothing matches, so the ?? creates a new pick
        // with click.Turned.
        var r = SlabPlanner.Toggle(picks.Select(p => new SlabPick(p.X, p.Y)).ToList(),
                                   new SlabPick(click.X, click.Y), beams, reachMm);
        return (r.Picks.Select(a =>
                    picks.Where(p => p.X == a.X && p.Y == a.Y).Select(p => (PlankPick?)p).FirstOrDefault()
                    ?? new PlankPick(a.X, a.Y, click.Turned)).ToList(),
                r.Message, r.Changed);
    }

    /// <summary>
    /// ลากกรอบ = เพิ่มทุกช่องที่จุดปล่อยตรง (แบบเดียวกับพื้น) แผ่นใหม่ ๆ วางหมุน = false
    /// </summary>
    public static (IReadOnlyList<PlankPick> Picks, int Added) AddWithin(
        IReadOnlyList<PlankPick> picks, IReadOnlyList<SlabBeam> beams, double reachMm,
        double x1, double y1, double x2, double y2)
    {
        var (after, added) = SlabPlanner.AddWithin(
            picks.Select(p => new SlabPick(p.X, p.Y)).ToList(), beams, reachMm, x1, y1, x2, y2);
        var list = new List<PlankPick>(picks);
        // The code relies on the returned list starting with the input picks in the same order.
        // Skipping picks.Count leaves only the added cells, which are created unturned.
        list.AddRange(after.Skip(picks.Count).Select(a => new PlankPick(a.X, a.Y, false)));
        return (list, added);
    }

    /// <summary>
    /// Same mapping as the rectangle overload, but the inside predicate decides which points are
    /// covered.
    /// </summary>
    public static (IReadOnlyList<PlankPick> Picks, int Added) AddWithin(
        IReadOnlyList<PlankPick> picks, IReadOnlyList<SlabBeam> beams, double reachMm,
        Func<SlabPoint, bool> inside)
    {
        var (after, added) = SlabPlanner.AddWithin(
            picks.Select(p => new SlabPick(p.X, p.Y)).ToList(), beams, reachMm, inside);
        var list = new List<PlankPick>(picks);
        list.AddRange(after.Skip(picks.Count).Select(a => new PlankPick(a.X, a.Y, false)));
        return (list, added);
    }

    /// <summary>สลับหมุน 90° ของแผ่นที่ตำแหน่งนั้น (index ตามลำดับใน picks)</summary>
    public static IReadOnlyList<PlankPick> Turn(IReadOnlyList<PlankPick> picks, int index) =>
        picks.Select((p, i) => i == index ? p with { Turned = !p.Turned } : p).ToList();

    /// <summary>
    /// คำนวณทุกช่อง — แต่ละช่องวางแผ่นของตัวเอง ถ้าทับของเดิมหรือช่องก่อนหน้า ลองสลับทิศ/สไลด์ก่อน
    /// </summary>
    public static IReadOnlyList<PlankRow> Plan(
        IReadOnlyList<PlankPick> picks, IReadOnlyList<SlabBeam> beams,
        PlankSpan span, SlabPoint? twoPoints, PlankSettings settings, double reachMm,
        IReadOnlyList<IReadOnlyList<SlabPoint>> occupied, double levelMm = 0)
    {
        var rows = new List<PlankRow>();
        // แผ่นของช่องที่วางแล้ว (เช็คทับกันเองในงานนี้)
        var made = new List<(int Row, IReadOnlyList<SlabPoint> Foot)>();
        // Pick order matters because earlier rows claim their footprints first. When two rows
        // overlap, the later one is the one reported.
        foreach (var pick in picks)
        {
            var found = SlabFinder.Find(beams, pick.X, pick.Y, SlabEdge.Inside, reachMm);
            // No bay found: the row keeps the finder's problem, with a null bay and layout, and
            // adds nothing to made.
            if (found.Bay is not { } bay)
            { rows.Add(new PlankRow(pick, null, null, found.Problem, false)); continue; }

            // วางตามทิศที่เลือก ถ้าไม่ผ่าน → ลองสลับทิศ 90°
            var layout = PlankLayouts.Lay(bay, beams, span, twoPoints, pick.Turned, settings, levelMm, reachMm, null);
            var turned = false;
            // TwoPoints spans skip the turn fallback. From here on, turned means the layout in use
            // runs opposite to pick.Turned.
            if (layout.Problem != null && span != PlankSpan.TwoPoints)
            {
                var alt = PlankLayouts.Lay(bay, beams, span, twoPoints, !pick.Turned, settings, levelMm, reachMm, null);
                if (alt.Problem == null) { layout = alt; turned = true; }
            }
            var fps = Footprints(layout, settings);
            var problem = layout.Problem;

            // An occupied area inside the bay outline rejects the bay outright, without trying any
            // direction or slide.
            if (problem == null && occupied.Any(o => SlabPlanner.OverlapM2(bay.Outline, o) > Touch))
                problem = "มีพื้นหรือแผ่นอยู่แล้ว — ทับของเดิม";
            if (problem == null)
            {
                var hit = Clash(fps, occupied, made);
                if (hit != null)
                {
                    // The direction currently in use is tried first, then the opposite one unless
                    // the span is TwoPoints. Example: pick.Turned false and fallback turned true
                    // gives the sequence true, then false.
                    var seq = new[] { turned != pick.Turned };
                    if (span != PlankSpan.TwoPoints) seq = [.. seq, !(turned != pick.Turned)];
                    foreach (var wayTurn in seq)
                    {
                        var alt = PlankLayouts.Lay(bay, beams, span, twoPoints, wayTurn, settings, levelMm, reachMm, null);
                        if (alt.Problem != null) continue;
                        // For each direction, the layout is relaid at each offset from Slides. The
                        // first offset with no problem and no clash wins.
                        var sol = Slides(alt.OverhangMm, alt.OverhangStartMm)
                            .Select(o => PlankLayouts.Lay(bay, beams, span, twoPoints, wayTurn, settings, levelMm, reachMm, o))
                            .FirstOrDefault(l => l.Problem == null && Clash(Footprints(l, settings), occupied, made) == null);
                        if (sol != null)
                        {
                            layout = sol; turned = wayTurn != pick.Turned; fps = Footprints(sol, settings);
                            break;
                        }
                    }
                    // When no solution is found, fps still holds the clashing footprints. A hit of
                    // -1 means existing work; any other value is a row index, shown to the user as
                    // 1-based.
                    hit = Clash(fps, occupied, made); // เช็คซ้ำหลังหมุน/สไลด์
                    if (hit != null)
                        problem = hit.Value < 0
                            ? "มีพื้นหรือแผ่นอยู่แล้ว — ทับของเดิม"
                            : $"แผ่นทับแผ่นของช่องที่ {hit.Value + 1} บนคานเดียวกัน — ลดระยะวางบนคาน หรือสลับทิศช่องใดช่องหนึ่ง";
                }
            }
            // Only successful rows add footprints, so a failed row never blocks later ones.
            // rows.Count equals this row's index because the row is added next.
            if (problem == null) made.AddRange(fps.Select(f => (rows.Count, f)));

            rows.Add(new PlankRow(pick, bay, layout, problem, turned));
        }
        return rows;
    }

    /// <summary>
    /// Empty footprints are dropped so they never take part in overlap checks.
    /// </summary>
    private static List<IReadOnlyList<SlabPoint>> Footprints(PlankLayout layout, PlankSettings settings) =>
        layout.Planks.Select(p => PlankLayouts.Footprint(p, settings.WidthMm))
            .Where(f => f.Count > 0)
            .ToList<IReadOnlyList<SlabPoint>>();

    /// <summary>เช็คการทับ: -1 = ของเดิม, ≥0 = ลำดับช่องที่ชน</summary>
    private static int? Clash(
        List<IReadOnlyList<SlabPoint>> footprints,
        IReadOnlyList<IReadOnlyList<SlabPoint>> occupied,
        List<(int Row, IReadOnlyList<SlabPoint> Foot)> made)
    {
        // Existing occupancy is checked before earlier rows, so -1 wins when both overlap.
        // Otherwise the first clashing row in made order is returned.
        if (occupied.Any(o => footprints.Any(f => SlabPlanner.OverlapM2(f, o) > Touch))) return -1;
        foreach (var m in made)
            if (footprints.Any(f => SlabPlanner.OverlapM2(f, m.Foot) > Touch)) return m.Row;
        return null;
    }

    /// <summary>
    /// ระยะยื่นให้ไล่: 0–5–…–excess เรียงจากใกล้ระยะที่ขอก่อน
    /// </summary>
    private static IEnumerable<double> Slides(double excess, double asked)
    {
        // The 1e-9 keeps exact multiples such as 15/5 from flooring low. Example: excess 12 and
        // asked 7 give 0, 5, 10 and 12, ordered as 5, 10, 12, 0. Distinct drops excess when it is
        // already a step, and the stable OrderBy keeps tied offsets ascending.
        var steps = (int)Math.Floor(excess / SlideStep + 1e-9);
        return Enumerable.Range(0, steps + 1).Select(k => k * SlideStep)
            .Append(excess).Distinct().OrderBy(o => Math.Abs(o - asked));
    }

    /// <summary>สรุปสาเหตุแผ่นถูกกัน พร้อมรวมช่องที่โดนสาเหตุเดียวกัน ("กว้างไป (5 ช่อง)")</summary>
    public static string HeldReasons(IReadOnlyList<PlankRow> rows) =>
        string.Join(" · ",
            rows.Where(r => !r.Ok).GroupBy(r => r.Problem ?? "")
                .Select(g => g.Count() > 1 ? $"{g.Key} ({g.Count()} ช่อง)" : g.Key));
}
