/*
 * Plans how grids and levels picked from a link are copied into this file, then turns that plan
 * into a change set. Plan matches each distinct linked datum to an existing datum by trimmed,
 * case-insensitive name and gives it Create, Move, Leave or Skip. Build reads those rows and emits
 * operations only for Create and Move, putting every level before any grid. Tally summarises the
 * same rows as counts. Build's Move operations depend on the existing GlobalId that Plan sets on
 * every Move row.
 */
using Obtalix.Core.Abstractions;
using Obtalix.Core.Changes;

namespace Obtalix.Core.GridLevels;

/// <summary>
/// OffsetMm holds the measured distance on Move rows and is 0 on every other row; Why is set only
/// on the Skip rows that PlanGrid produces.
/// </summary>
public sealed record LinkCopyRow(LinkDatum Source, GridLevelAction Action, string? ExistingGlobalId, double OffsetMm, string? Why = null);

/// <summary>
/// ทาบแต่ละดาต้าจากลิงก์ กับกริด/ระดับในไฟล์นี้ — รายการเดียวกัน = ดาต้าชิ้นเดียวกัน เพราะ
/// ข้ามโครงการ id ใน Revit ไม่แน่นอน ใช้ชื่อเป็นตัวจับคู่
/// </summary>
public static class LinkCopyPlanner
{
    public static IReadOnlyList<LinkCopyRow> Plan(
        IEnumerable<LinkDatum> picked, IEnumerable<ExistingGrid> grids, IEnumerable<ExistingLevel> levels)
    {
        ArgumentNullException.ThrowIfNull(picked);
        var existingGrids = grids.ToList();
        var existingLevels = levels.ToList();

        // DistinctBy keeps the first datum for each Key and drops later duplicates; every kind
        // other than Level goes to PlanGrid.
        return picked.DistinctBy(d => d.Key)
            .Select(d => d.Kind == LinkDatumKind.Level
                ? PlanLevel(d, existingLevels)
                : PlanGrid(d, existingGrids))
            .ToList();
    }

    private static LinkCopyRow PlanLevel(LinkDatum level, List<ExistingLevel> existing)
    {
        // If several existing levels share a name, only the first is compared.
        var hit = existing.FirstOrDefault(l => SameName(l.Name, level.Name));
        if (hit is null)
            return new LinkCopyRow(level, GridLevelAction.Create, null, 0);

        var dz = Math.Abs(hit.ElevationMm - level.ElevationMm);
        // Differences up to 0.5 mm count as Leave, so 0.4 mm is left alone while 0.6 mm
        // becomes a Move.
        return dz > 0.5
            ? new LinkCopyRow(level, GridLevelAction.Move, hit.GlobalId, dz)
            : new LinkCopyRow(level, GridLevelAction.Leave, hit.GlobalId, 0);
    }

    private static LinkCopyRow PlanGrid(LinkDatum grid, List<ExistingGrid> existing)
    {
        // A curved linked grid is skipped before any name lookup, so its row carries no existing
        // GlobalId even when a match exists.
        if (grid.IsCurved)
            return new LinkCopyRow(grid, GridLevelAction.Skip, null, 0,
                $"กริด {grid.Name} ในลิงก์เป็นเส้นโค้ง — ยังคัดลอกไม่ได้");

        var hit = existing.FirstOrDefault(g => SameName(g.Name, grid.Name));
        if (hit is null)
            return new LinkCopyRow(grid, GridLevelAction.Create, null, 0);
        if (hit.IsCurved)
            return new LinkCopyRow(grid, GridLevelAction.Skip, hit.GlobalId, 0,
                $"กริด {hit.Name} ในไฟล์นี้เป็นเส้นโค้ง — ย้ายให้ตรงลิงก์ไม่ได้");

        // ทิศต้องขนาน และระยะต่างกันแค่ขนาน (ตัดแกน) — ต่างทิศหรือเยื้องแนว ย้ายแล้วเตี้ย/เอียงผิดจริง
        double dx = grid.End.X - grid.Start.X, dy = grid.End.Y - grid.Start.Y;
        double ex = hit.End.X - hit.Start.X, ey = hit.End.Y - hit.Start.Y;
        double lg = Math.Sqrt(dx * dx + dy * dy), le = Math.Sqrt(ex * ex + ey * ey);
        // Lines shorter than 0.5 are treated as degenerate, which also keeps the divisions by lg
        // and le below away from zero.
        if (lg < 0.5 || le < 0.5)
            return new LinkCopyRow(grid, GridLevelAction.Skip, hit.GlobalId, 0, $"กริด {grid.Name} สั้นเกินไป");

        // Example: a link grid along X (1000, 0) against an existing grid along Y (0, 1000) gives
        // 1000·1000/(1000·1000) = 1, so the row is Skip.
        double cross = Math.Abs(dx * ey - dy * ex) / (lg * le);   // sin ของมุม — 0 = ขนาน
        if (cross > 1e-6)
            return new LinkCopyRow(grid, GridLevelAction.Skip, hit.GlobalId, 0,
                $"กริด {hit.Name} ในไฟล์นี้วางคนละทิศกับในลิงก์ — หมุนให้ขนานก่อน");

        // This is the perpendicular distance from hit.Start to the link grid's infinite line, so
        // sliding along the line does not count. Example: a link from (0,0) to (1000,0) and
        // hit.Start at (200,300) give 300000/1000 = 300, so the row is Move with offset 300.
        double gap = Math.Abs((hit.Start.X - grid.Start.X) * dy - (hit.Start.Y - grid.Start.Y) * dx) / lg;
        return gap > 0.5
            ? new LinkCopyRow(grid, GridLevelAction.Move, hit.GlobalId, gap)
            : new LinkCopyRow(grid, GridLevelAction.Leave, hit.GlobalId, 0);
    }

    /// <summary>
    /// แปลงตารางเป็นการเปลี่ยนแปลง — สร้าง/ย้ายของจริง ไม่ทำ
    /// </summary>
    public static IChangeSet Build(IReadOnlyList<LinkCopyRow> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);

        var operations = new List<ChangeOperation>();

        // All level operations are added before any grid operation; Leave and Skip rows add
        // nothing.
        foreach (var row in rows.Where(r => r.Source.Kind == LinkDatumKind.Level))
        {
            // Math.Round defaults to banker's rounding, so 1000.5 becomes 1000 and 1001.5 becomes
            // 1002.
            int mm = (int)Math.Round(row.Source.ElevationMm);
            switch (row.Action)
            {
                case GridLevelAction.Create:
                    operations.Add(new CreateLevelOperation(row.Source.Name, mm));
                    break;
                case GridLevelAction.Move:
                    // The null-forgiving operator relies on Plan always setting ExistingGlobalId
                    // for Move rows.
                    operations.Add(new MoveLevelOperation(row.ExistingGlobalId!, row.Source.Name, mm));
                    break;
            }
        }

        foreach (var row in rows.Where(r => r.Source.Kind == LinkDatumKind.Grid))
        {
            switch (row.Action)
            {
                case GridLevelAction.Create:
                    operations.Add(new CreateGridOperation(
                        row.Source.Name, row.Source.Start, row.Source.End));
                    break;
                case GridLevelAction.Move:
                    operations.Add(new MoveGridOperation(
                        row.ExistingGlobalId!, row.Source.Name, row.Source.Start, row.Source.End));
                    break;
            }
        }

        return new ChangeSet("คัดลอกกริดและระดับจากลิงก์", operations);
    }

    public static string Tally(IReadOnlyList<LinkCopyRow> rows)
    {
        // Counts appear in the fixed order Create, Move, Leave, Skip, and zero counts are omitted;
        // for example, two creates and one skip give "สร้าง 2 · ข้าม 1".
        if (rows.Count == 0) return "ยังไม่ได้เลือก";

        var parts = new List<string>();
        void Add(string what, GridLevelAction action)
        {
            int n = rows.Count(r => r.Action == action);
            if (n > 0) parts.Add($"{what} {n}");
        }

        Add("สร้าง", GridLevelAction.Create);
        Add("ย้าย", GridLevelAction.Move);
        Add("ไม่เปลี่ยน", GridLevelAction.Leave);
        Add("ข้าม", GridLevelAction.Skip);
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// Ordinal, case-insensitive comparison after trimming, so " A1" matches "a1".
    /// </summary>
    private static bool SameName(string a, string b)
        => string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
}
