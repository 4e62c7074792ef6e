using Obtalix.Core.Changes;

namespace Obtalix.Core.GridLevels;

/// <summary>
/// Reports a result in Thai - amounts and per-thing names, never ids.
/// </summary>
public static class GridLevelReport
{
    /// <summary>
    /// "สร้างกริด 3 · ย้ายกริด 1 · สร้างระดับ 1 · ย้ายระดับ 2": what changed,
    /// in full, and that nothing did when nothing was asked.
    /// </summary>
    public static string Headline(
        GridLevelPlan plan,
        ChangeSetResult result)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(result);

        List<string> parts = [];
        // Zero counts are dropped, so with 3 grid creates and nothing else the headline reads just
        // "สร้างกริด 3".
        void Part(string what, int n)
        {
            if (n > 0)
            {
                parts.Add($"{what} {n}");
            }
        }

        // The counts come from the plan's rows, not from the result, so they show what was asked
        // even when the result reports a failure.
        Part("สร้างกริด", plan.Grids.Count(grid => grid.Action == GridLevelAction.Create));
        Part("ย้ายกริด", plan.Grids.Count(grid => grid.Action == GridLevelAction.Move));
        Part("สร้างระดับ", plan.Levels.Count(level => level.Action == GridLevelAction.Create));
        Part("ย้ายระดับ", plan.Levels.Count(level => level.Action == GridLevelAction.Move));

        // With no Create or Move rows at all, a fixed sentence replaces the empty list.
        var what = parts.Count > 0
            ? string.Join(" · ", parts)
            : "ไม่มีอะไรเปลี่ยน — กริดและระดับตรงกับตารางแล้ว";

        return ChangeSetReport.Headline(what, result);
    }

    /// <summary>
    /// The per-row facts a reviewing user should see: every skipped grid and
    /// its reason. Create and Move rows are already counted in the headline.
    /// </summary>
    public static IReadOnlyList<string> Details(GridLevelPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);

        // Only grids are listed; skipped levels never appear here, and an empty list means no grid
        // was skipped.
        return plan.Grids
            .Where(grid => grid.Action == GridLevelAction.Skip)
            .Select(grid => $"• ข้ามกริด {grid.Name}: {grid.Why}")
            .ToList();
    }
}
