/*
 * Decides a structural layout of footings, columns and beams from gridlines, levels, the user's
 * settings and elements already in the model, using only plain data so it can run without Revit.
 * Plan keeps the chosen grids, gets their crossing points from Intersections, turns each chosen
 * level into node heights, then lists members whose ends are named by node keys. Intersections,
 * Plan and the member steps all add to one notes list. Match marks members that an existing
 * element already covers, and Fingerprint hashes the inputs so a caller can tell when a shown plan
 * no longer fits the model.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Obtalix.Core.QuickStructure;

// The pure plan. No Revit, no files, no clock. Everything the dialog wants to show and
// everything the host will eventually do is decided here, where it can be tested without
// starting Revit.
public static class QsPlanner
{
    public const double MergeMm = 10;   // two crossings this close are one intersection
    public const double EndMm = 1;      // an end this close to a point is that point — to land on is not to go through
    public const double ShortestMm = 100; // below this we say it rather than create it
    /// <summary>
    /// Level name of each point's base node and its node key, used only when columns are planned.
    /// </summary>
    private const string Foot = "ฐาน";
    /// <summary>
    /// Per-axis horizontal tolerance for calling an existing element the same position, used for
    /// footings under a point and in Match.
    /// </summary>
    public const double SameMm = 50;

    /// <summary>
    /// Returns the points, per-level plans, base height, nodes, members, notes and a fingerprint;
    /// problems become notes rather than exceptions.
    /// </summary>
    public static QsPlan Plan(IReadOnlyList<QsGrid> allGrids, IReadOnlyList<QsLevel> allLevels,
        QsSettings settings, IReadOnlyList<QsExisting> existing)
    {
        var notes = new List<QsNote>();

        // A null id list means every grid; an empty list selects none, so no points are found and
        // the no-intersection note is added.
        var grids = settings.GridIds == null
            ? allGrids.ToList()
            : allGrids.Where(g => settings.GridIds.Contains(g.Id)).ToList();

        // The notes list is passed in so the stray-crossing note comes before the level notes.
        var points = Intersections(grids, notes);
        // ToDictionary throws if two levels share an Id.
        var byId = allLevels.ToDictionary(l => l.Id);

        // On levels, lowest first. Two levels at the same height is a mistake we name once.
        var levels = settings.Levels.Where(c => c.On && byId.ContainsKey(c.LevelId))
            .Select(c => (level: byId[c.LevelId], reduce: c.ReduceMm)).OrderBy(c => c.level.ElevationMm).ToList();
        // Elevations are compared after rounding, so 2999.6 and 3000.4 both group under 3000 and
        // are named together; both stay in the plan.
        foreach (var group in levels.GroupBy(c => Math.Round(c.level.ElevationMm)).Where(g => g.Count() > 1))
            notes.Add(new QsNote(true, $"ระดับซ้ำ: {string.Join(" · ", group.Select(c => c.level.Name))} สูงเท่ากัน {Mm(group.Key)} — เลือกไว้เพียงอันเดียว"));

        // Without a beam the depth is 0, so both heights on the next line come out equal.
        var depth = settings.Beam?.HeightMm ?? 0;
        // Two heights are derived per level: elevation minus reduction, and that minus beam depth;
        // elevation 3000, reduction 50 and beam 500 give 2950 and 2450.
        var planned = levels.Select(c => new QsLevelPlan(c.level, c.reduce, c.level.ElevationMm - c.reduce, c.level.ElevationMm - c.reduce - depth)).ToList();

        // The base: the first level plus the base offset, or the offset alone without levels.
        var top = levels.Count > 0 ? levels[0].level.ElevationMm + settings.BaseOffsetMm : settings.BaseOffsetMm;

        if (settings.Footing == null && settings.Column == null && settings.Beam == null)
            notes.Add(new QsNote(true, "ยังไม่ได้เลือกชิ้นส่วน — ติ๊ก ฐานราก · เสา · คาน อย่างน้อยหนึ่งอย่าง"));
        if (planned.Count == 0)
            notes.Add(new QsNote(true, "ยังไม่ได้เลือก Level"));

        if (settings.Beam is { HeightMm: <= 0 })
            notes.Add(new QsNote(true, $"อ่านความลึกคาน {settings.Beam.Label} ไม่ได้ — เลือก Type อื่น"));
        if (settings.Footing is { HeightMm: <= 0 })
            notes.Add(new QsNote(true, $"อ่านความหนาฐานราก {settings.Footing.Label} ไม่ได้ — เลือก Type อื่น"));

        var members = new List<QsMember>();

        // A column stands on the top face of a footing already there, unless that face is
        // too close to the first Node; those are reported instead.
        var standOn = new Dictionary<string, QsExisting>();
        // planned[0] is the lowest level after sorting. With no levels this is MaxValue, so any
        // existing footing counts as low enough.
        var highest = planned.Count > 0 ? planned[0].NodeMm : double.MaxValue;
        var high = new List<string>();
        foreach (var p in points)
        {
            // If several existing footings lie under the point, the one with the highest top face
            // is used.
            var under = existing.Where(e => e.Kind == QsKind.Footing && e.Under(p.X, p.Y, SameMm)).OrderByDescending(e => e.Z1).FirstOrDefault();
            if (under != null)
            {
                // An existing top must be at least ShortestMm below the first node: with a node at
                // 2950 a top of 2850 is stood on, while 2900 is listed as too high.
                if (under.Z1 <= highest - ShortestMm) standOn[p.Name] = under;
                else if (settings.Column != null || settings.Footing != null) high.Add($"{p.Name} {Mm(under.Z1)}");
            }
            // A new footing is still listed at the base height, carrying the Id of the footing
            // found under it.
            if (settings.Footing is { } ftg && planned.Count > 0)
                members.Add(new QsMember(QsKind.Footing, p.Name, planned[0].Level.Id, p.X, p.Y, top, p.X, p.Y, top, ftg, p.AngleRad, null, null, 0, under?.Id));
        }
        // Only the first three offending points are named; an ellipsis marks more.
        if (high.Count > 0 && planned.Count > 0)
            notes.Add(new QsNote(true, $"ฐานรากเดิม {high.Count} จุดผิวบนสูงกว่า Node แรก {Mm(highest)} ({string.Join(" · ", high.Take(3))}{(high.Count > 3 ? " …" : "")}) " +
                $"— เสาจะทะลุและ Revit จะลากฐานรากเดิมลง · ไม่เลือก {planned[0].Level.Name} หรือเพิ่มค่าลดระดับ"));
        if (settings.Column != null && standOn.Count > 0)
            notes.Add(new QsNote(false, $"เสา {standOn.Count} ต้นตั้งบนผิวบนฐานรากเดิม ไม่ย้ายฐานรากเดิม ({string.Join(" · ", standOn.Take(3).Select(s => s.Key + " " + Mm(s.Value.Z1)))}{(standOn.Count > 3 ? " …" : "")})"));

        // Node keys are point name plus level name, so two chosen levels with the same name would
        // give duplicate keys.
        string NodeKey(QsPoint point, string level) => point.Name + "@" + level;
        // Base height of a point: the top of the existing footing it stands on, otherwise the
        // planned base.
        double NodeMmOf(QsPoint point) => standOn.TryGetValue(point.Name, out var found) ? found.Z1 : top;

        // Nodes.
        var nodes = new List<QsNode>();
        foreach (var p in points)
        {
            // The base node exists only when columns are planned, since nothing else ends at the
            // base.
            if (settings.Column != null) nodes.Add(new QsNode(NodeKey(p, Foot), p.Name, Foot, p.X, p.Y, NodeMmOf(p)));
            foreach (var l in planned) nodes.Add(new QsNode(NodeKey(p, l.Level.Name), p.Name, l.Level.Name, p.X, p.Y, l.NodeMm));
        }

        // Columns, one per Node-to-Node span, down to whatever stands where the hole is.
        if (settings.Column is { } col && planned.Count > 0)
        {
            double? below = null;
            var lowerName = Foot;
            var lowest = planned[0].Level;
            var shortNames = new List<string>();
            foreach (var l in planned)
            {
                // The shortest span over all points; on the first span each point's own base is
                // used, so one point standing on a high footing can trip the note. A negative
                // value means the column would be upside down.
                var lowOver = points.Count == 0 ? double.MaxValue : points.Min(p => l.NodeMm - (below ?? NodeMmOf(p)));
                if (lowOver < ShortestMm) shortNames.Add($"{lowerName}→{l.Level.Name} ยาว {Mm(lowOver)}");
                foreach (var point in points)
                    members.Add(new QsMember(QsKind.Column, $"{point.Name}@{lowerName}→{l.Level.Name}", lowest.Id, point.X, point.Y,
                        below ?? NodeMmOf(point), point.X, point.Y, l.NodeMm, col, point.AngleRad, NodeKey(point, lowerName), NodeKey(point, l.Level.Name), 0, null));
                // Moving the lower end up makes the next span start at this level's node for every
                // point.
                below = l.NodeMm;
                lowerName = l.Level.Name;
                lowest = l.Level;
            }
            foreach (var n in shortNames)
                notes.Add(new QsNote(true, $"เสาช่วง {n} (สั้นกว่า {Mm(ShortestMm)} หรือกลับหัว) — ตรวจค่าลดระดับ ความลึกคาน หรือ Offset โคนเสา"));
        }

        // Beams, one per run of two gridlines' points, stored at their centreline.
        if (settings.Beam is { } beam)
        {
            // Spans are computed once and repeated at every level.
            var spans = Spans(grids, points);
            foreach (var l in planned)
                foreach (var (a, b) in spans)
                {
                    // Beams shorter than ShortestMm are dropped without a note.
                    if (Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y)) < ShortestMm) continue;
                    // The plan angle runs from a to b; the last number before the null is half the
                    // beam depth.
                    members.Add(new QsMember(QsKind.Beam, $"{a.Name}~{b.Name}@{l.Level.Name}", l.Level.Id, a.X, a.Y, l.TopMm, b.X, b.Y, l.TopMm, beam,
                        Math.Atan2(b.Y - a.Y, b.X - a.X), NodeKey(a, l.Level.Name), NodeKey(b, l.Level.Name), beam.HeightMm / 2, null));
                }
        }

        // What is already built. Their Z is their own — we never write one of ours over one of theirs.
        var keep = new List<QsMember>();
        // Members already flagged Skipped are kept without matching; others that match are
        // replaced by a copy carrying the match's Id.
        for (var i = 0; i < members.Count; i++)
        {
            if (members[i].Skipped) { keep.Add(members[i]); continue; }
            var match = Match(members[i], existing);
            if (match != null) { members[i] = members[i] with { Existing = match.Id }; keep.Add(members[i]); }
        }
        // One note per kind, naming at most three keys.
        foreach (var group in keep.GroupBy(m => m.Kind))
            notes.Add(new QsNote(false, $"{Thai(group.Key)}มีอยู่แล้ว {group.Count()} ชิ้น — ข้าม ไม่เขียนทับ ({string.Join(" · ", group.Take(3).Select(m => m.Key))}{(group.Count() > 3 ? " …" : "")})"));

        if (points.Count == 0)
            notes.Add(new QsNote(true, "ไม่พบจุดตัดกริด — ต้องมีกริดเส้นตรงที่ตัดกันอย่างน้อยหนึ่งคู่"));

        // The fingerprint covers the filtered grids but every level.
        return new QsPlan(points, planned, top, nodes, members, notes, Fingerprint(grids, allLevels, settings, existing));
    }

    /// <summary>
    /// Any kind other than footing or column is labelled as a beam.
    /// </summary>
    private static string Thai(QsKind kind) => kind switch { QsKind.Footing => "ฐานราก", QsKind.Column => "เสา", _ => "คาน" };

    /// <summary>
    /// Rounds to whole millimetres with comma grouping, so 1234.6 becomes "1,235 มม.".
    /// </summary>
    private static string Mm(double mm) => mm.ToString("#,0", CultureInfo.InvariantCulture) + " มม.";

    // ---------------- geometry ----------------

    public static IReadOnlyList<QsPoint> Intersections(IReadOnlyList<QsGrid> grids, List<QsNote>? notes = null)
    {
        // Crossings closer than MergeMm are one point; a parallel pair has none.
        var raw = new List<(double x, double y, List<QsGrid> used)>();
        // Pairs that cross only where at least one line is extended; they are left out and
        // counted.
        var strays = new List<string>();
        for (var i = 0; i < grids.Count; i++)
        for (var j = i + 1; j < grids.Count; j++)
        {
            // Parallel pairs return null and are skipped.
            if (Cross(grids[i], grids[j]) is not var (x, y, onBoth)) continue;
            if (!onBoth) { strays.Add($"{grids[i].Name}/{grids[j].Name}"); continue; }
            // Matching uses a square box, and the first point found keeps its coordinates; later
            // crossings only add their grids, without averaging.
            var near = raw.FindIndex(p => Math.Abs(p.x - x) <= MergeMm && Math.Abs(p.y - y) <= MergeMm);
            if (near < 0) raw.Add((x, y, new List<QsGrid> { grids[i], grids[j] }));
            else { if (!raw[near].used.Contains(grids[i])) raw[near].used.Add(grids[i]); if (!raw[near].used.Contains(grids[j])) raw[near].used.Add(grids[j]); }
        }

        if (strays.Count > 0 && notes != null)
            notes.Add(new QsNote(false, $"กริดตัดกันนอกเส้นกริด {strays.Count} คู่ — ไม่ใช้ ({string.Join(" · ", strays.Take(4))}{(strays.Count > 4 ? " …" : "")})"));

        var points = new List<QsPoint>();
        var names = new HashSet<string>();
        // Points are ordered by rounded y, then rounded x, so names are given row by row.
        foreach (var (x, y, used) in raw.OrderBy(p => Math.Round(p.y)).ThenBy(p => Math.Round(p.x)))
        {
            // Grids whose name starts with a non-digit sort first, then by ordinal name: grids "1"
            // and "A" give "A-1".
            var ordered = used.OrderBy(g => char.IsDigit(g.Name.FirstOrDefault()) ? 1 : 0).ThenBy(g => g.Name, StringComparer.Ordinal).ToList();
            var lettered = ordered[0];
            // First never fails, because every grid in the list entered paired with a grid that is
            // not parallel to it.
            var across = ordered.First(g => !Parallel(g, lettered));
            var name = $"{lettered.Name}-{across.Name}";
            // A repeated name gets a counter: the second "A-1" becomes "A-1(2)".
            for (var n = 2; !names.Add(name); n++) name = $"{lettered.Name}-{across.Name}({n})";
            // Each grid direction is folded to within 45° of zero and the smallest magnitude wins:
            // grids at 90° and 3° fold to 0 and 3, giving 0.
            var angle = ordered.Select(g => Math.Atan2(g.Y2 - g.Y1, g.X2 - g.X1)).Select(Fold).OrderBy(Math.Abs).First();
            points.Add(new QsPoint(name, x, y, ordered.Select(g => g.Id).ToList(), angle));
        }
        return points;
    }

    // An angle folded to within an eighth of a turn either side of zero.
    private static double Fold(double angle)
    {
        const double right = Math.PI / 2;
        // C# remainder keeps the dividend's sign, so both ends need correcting: 60° gives 60,
        // which is above 45, so it becomes -30.
        var turned = angle % right;
        if (turned > right / 2) turned -= right;
        if (turned < -right / 2) turned += right;
        // Tiny leftovers from floating-point arithmetic are snapped to exactly zero.
        return Math.Abs(turned) < 1e-9 ? 0 : turned;
    }

    private static bool Parallel(QsGrid a, QsGrid b)
    {
        var (dx, dy) = (a.X2 - a.X1, a.Y2 - a.Y1);
        var (ex, ey) = (b.X2 - b.X1, b.Y2 - b.Y1);
        // The cross product equals the product of both lengths times the sine of the angle, so
        // this holds when that sine is at most 1e-6.
        return Math.Abs(dx * ey - dy * ex) <= 1e-9 * Math.Sqrt((dx * dx + dy * dy) * (ex * ex + ey * ey)) * 1000;
    }

    // Position of the crossing along each gridline, in lengths. Both between 0 and 1 = both lines.
    private static (double x, double y, bool onBoth)? Cross(QsGrid a, QsGrid b)
    {
        if (Parallel(a, b)) return null;
        var (dx, dy) = (a.X2 - a.X1, a.Y2 - a.Y1);
        var (ex, ey) = (b.X2 - b.X1, b.Y2 - b.Y1);
        var d = dx * ey - dy * ex;
        // t and s are the crossing's fractions along a and b; d is nonzero because parallel pairs
        // were rejected above.
        var t = ((b.X1 - a.X1) * ey - (b.Y1 - a.Y1) * ex) / d;
        var s = ((b.X1 - a.X1) * dy - (b.Y1 - a.Y1) * dx) / d;
        var alen = Math.Sqrt(dx * dx + dy * dy);
        var blen = Math.Sqrt(ex * ex + ey * ey);
        // Multiplying by the length turns the fraction into a distance, so up to 1 mm past either
        // end still counts as on the line.
        var onA = t * alen >= -1 && t * alen <= alen + 1;
        var onB = s * blen >= -1 && s * blen <= blen + 1;
        return (a.X1 + t * dx, a.Y1 + t * dy, onA && onB);
    }

    /// <summary>
    /// Gives each pair of neighbouring points along any grid once, in the order the grids are
    /// given.
    /// </summary>
    private static IReadOnlyList<(QsPoint a, QsPoint b)> Spans(IReadOnlyList<QsGrid> grids, IReadOnlyList<QsPoint> points)
    {
        var spans = new List<(QsPoint, QsPoint)>();
        var taken = new HashSet<(string, string)>();
        foreach (var grid in grids)
        {
            var (dx, dy) = (grid.X2 - grid.X1, grid.Y2 - grid.Y1);
            // Points are ordered by their projection onto the grid's direction, that is, by their
            // distance along it.
            var line = points.Where(p => p.GridIds.Contains(grid.Id)).OrderBy(p => (p.X - grid.X1) * dx + (p.Y - grid.Y1) * dy).ToList();
            for (var i = 0; i + 1 < line.Count; i++)
            {
                // The pair is stored in ordinal order, so the same two points reached through
                // another grid are not added twice.
                var pair = string.CompareOrdinal(line[i].Name, line[i + 1].Name) < 0 ? (line[i].Name, line[i + 1].Name) : (line[i + 1].Name, line[i].Name);
                if (taken.Add(pair)) spans.Add((line[i], line[i + 1]));
            }
        }
        return spans;
    }

    // Same position is within SameMm; a column must overlap an existing one for at least half its height.
    private static QsExisting? Match(QsMember m, IReadOnlyList<QsExisting> existing)
    {
        bool Near(double ax, double ay, double bx, double by) => Math.Abs(ax - bx) <= SameMm && Math.Abs(ay - by) <= SameMm;
        // Returns the first suitable element in list order, not the closest.
        foreach (var e in existing.Where(e => e.Kind == m.Kind))
        {
            switch (m.Kind)
            {
                case QsKind.Footing:
                    // Footings also need tops within 1000 mm of each other.
                    if (Near(e.X1, e.Y1, m.X1, m.Y1) && Math.Abs(e.Z1 - m.Z1) < 1000) return e;
                    break;
                case QsKind.Column:
                    // Overlap of the two vertical ranges: new 0→3000 against existing 500→4000
                    // gives 3000-500 = 2500, which is at least 1500, so they match.
                    if (Near(e.X1, e.Y1, m.X1, m.Y1) && Math.Min(Math.Max(e.Z1, e.Z2), m.Z2) - Math.Max(Math.Min(e.Z1, e.Z2), m.Z1) >= (m.Z2 - m.Z1) / 2) return e;
                    break;
                case QsKind.Beam:
                    // The existing beam's mean end height must be within 150 of the new height,
                    // and its ends may match in either direction.
                    if (Math.Abs((e.Z1 + e.Z2) / 2 - m.Z1) <= 150 && ((Near(e.X1, e.Y1, m.X1, m.Y1) && Near(e.X2, e.Y2, m.X2, m.Y2)) || (Near(e.X1, e.Y1, m.X2, m.Y2) && Near(e.X2, e.Y2, m.X1, m.Y1)))) return e;
                    break;
            }
        }
        return null;
    }

    // Everything the plan depends on, so the dialog can tell what it is showing is stale.
    private static string Fingerprint(IReadOnlyList<QsGrid> grids, IReadOnlyList<QsLevel> levels, QsSettings s, IReadOnlyList<QsExisting> existing)
    {
        // Values are rounded to 0.1 before hashing, so smaller changes do not alter the
        // fingerprint.
        static string R(double v) => Math.Round(v, 1).ToString(CultureInfo.InvariantCulture);
        var text = new StringBuilder();
        // Sorting by Id makes the hash independent of input order; the per-level settings below
        // are hashed in their given order.
        foreach (var g in grids.OrderBy(g => g.Id, StringComparer.Ordinal)) text.Append($"G{g.Id}|{g.Name}|{R(g.X1)}|{R(g.Y1)}|{R(g.X2)}|{R(g.Y2)};");
        foreach (var l in levels.OrderBy(l => l.Id, StringComparer.Ordinal)) text.Append($"L{l.Id}|{l.Name}|{R(l.ElevationMm)};");
        foreach (var t in new[] { s.Footing, s.Column, s.Beam })
            text.Append(t == null ? "T-;" : $"T{t.Id}|{R(t.WidthMm)}|{R(t.LengthMm)}|{R(t.HeightMm)};");
        foreach (var c in s.Levels) text.Append($"C{c.LevelId}|{c.On}|{R(c.ReduceMm)};");
        text.Append($"B{R(s.BaseOffsetMm)};");
        foreach (var e in existing.OrderBy(e => e.Id, StringComparer.Ordinal))
            text.Append($"E{e.Id}|{R(e.X1)}|{R(e.Y1)}|{R(e.Z1)}|{R(e.X2)}|{R(e.Y2)}|{R(e.Z2)};");
        // Only the first 16 hex characters, 64 bits of the SHA-256 hash, are kept.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text.ToString()))).Substring(0, 16);
    }
}
