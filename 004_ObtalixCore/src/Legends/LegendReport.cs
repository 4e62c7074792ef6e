using Obtalix.Core.Abstractions;

namespace Obtalix.Core.Legends;

/// <summary>What a run is reported as: how many types, the doors’ count and the windows’ separate, and on how
/// many pages.</summary>
public static class LegendReport
{
    public static string Headline(LegendPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // Every cell that is not a door is counted as a window.
        var cells = plan.Pages.SelectMany(page => page.Cells).ToList();
        int doors = cells.Count(cell => cell.Type.Kind == OpeningKind.Door);
        int windows = cells.Count - doors;
        var kinds = new List<string>();
        if (doors > 0)
        {
            kinds.Add($"ประตู {doors} type");
        }

        if (windows > 0)
        {
            kinds.Add($"หน้าต่าง {windows} type");
        }

        // A page with no sheets still counts as one page; a kind with no types is left out of the
        // line.
        return $"รายการประกอบ {string.Join(" · ", kinds)} ใน {plan.Pages.Sum(page => Math.Max(1, page.Sheets.Count))} หน้า";
    }
}
