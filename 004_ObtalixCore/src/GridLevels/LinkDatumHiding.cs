namespace Obtalix.Core.GridLevels;

/// <summary>
/// What one plan decided to show or hide on every picked view.
/// </summary>
public sealed record DatumHidePlan(
    IReadOnlyList<DatumViewChange> Changes,
    IReadOnlyList<DatumView> Skipped,
    int Chosen);

/// <summary>
/// Which grids and levels show on the picked views — decided where it can be tested,
/// before those views are turned on or off in Revit.
///
/// <list type="bullet">
///   <item><description>
///   Only picks that are among the given views count; anything else picked is ignored.
///   </description></item>
///   <item><description>
///   A view governed by a template is listed and left alone, not changed.
///   </description></item>
/// </list>
/// </summary>
public static class LinkDatumHiding
{
    /// <summary>
    /// Picks whose id matches no given view never reach the loop, so they neither change nor count.
    /// Returns an empty plan when nothing is picked.
    /// </summary>
    public static DatumHidePlan Plan(
        IReadOnlyList<DatumView> views,
        IReadOnlyCollection<string> chosen,
        HideChoice choice)
    {
        var changes = new List<DatumViewChange>();

        var skipped = new List<DatumView>();
        foreach (var view in views.Where(view => chosen.Contains(view.Id)))
        {
            // A templated view is only listed in Skipped, even if its grids or levels already
            // differ from the choice.
            if (view.Template is not null)
            {
                skipped.Add(view);
                continue;
            }

            var grids = view.Kind is DatumViewKind.Plan ? choice.PlanGrids : choice.ElevationGrids;
            // Null means "leave as is": the view already matches, so no change is recorded for
            // grids.
            bool? hideGrids = grids == view.GridsHidden ? null : grids;

            // Floor plans never get a level change; only their grids follow the plan-grid choice.
            bool? hideLevels = view.Kind is DatumViewKind.Plan
                ? null
                : choice.ElevationLevels == view.LevelsHidden ? null : choice.ElevationLevels;

            // A view already in the chosen state on both counts gets no entry, which keeps Changes
            // to real edits.
            if (hideGrids is not null || hideLevels is not null)
            {
                changes.Add(new DatumViewChange(view.Id, hideGrids, hideLevels));
            }
        }

        // Counts picked views, templated ones included, so Chosen can exceed Changes plus nothing
        // else.
        return new DatumHidePlan(changes, skipped, views.Count(view => chosen.Contains(view.Id)));
    }

    /// <summary>What the panel shows under the button before anything is done.</summary>
    public static string Summary(DatumHidePlan plan)
    {
        if (plan.Chosen == 0)
        {
            return "ยังไม่ได้เลือกวิว — ติ๊กวิวในรายการ";
        }

        var parts = new List<string>();

        var grids = plan.Changes.Count(change => change.HideGrids == true);
        if (grids > 0)
        {
            parts.Add($"ซ่อนกริด {grids} วิว");
        }

        var levels = plan.Changes.Count(change => change.HideLevels == true);
        if (levels > 0)
        {
            parts.Add($"ซ่อนระดับ {levels} วิว");
        }

        // One view that shows both grids and levels again counts once here, while hide counts are
        // per kind, so the parts need not add up to Changes.
        var shown = plan.Changes.Count(change => change.HideGrids == false || change.HideLevels == false);
        if (shown > 0)
        {
            parts.Add($"แสดงกลับ {shown} วิว");
        }

        if (plan.Skipped.Count > 0)
        {
            parts.Add($"ข้าม {plan.Skipped.Count} วิว (Template)");
        }

        // Picks that all matched already leave no parts, giving the "nothing changes" text instead
        // of an empty string.
        return parts.Count > 0 && (plan.Changes.Count > 0 || plan.Skipped.Count > 0)
            ? string.Join(" · ", parts)
            : "ไม่มีอะไรเปลี่ยน — วิวที่เลือกเป็นแบบนี้อยู่แล้ว";
    }

    // The order the view groups are listed in: plans, then elevations, then sections.
    // Any other group comes after these.
    private static readonly string[] GroupOrder =
    [
        "Floor Plan", "Structural Plan", "Ceiling Plan", "Area Plan", "Elevation", "Section",
    ];

    /// <summary>The views grouped by their view group, each group sorted by name.</summary>
    public static IReadOnlyList<DatumViewGroup> Groups(IEnumerable<DatumView> views)
    {
        return views
            .GroupBy(view => view.Group)
            .OrderBy(group =>
            {
                // Groups missing from GroupOrder share the slot after the last known one and then
                // sort by name.
                var at = Array.IndexOf(GroupOrder, group.Key);
                return at < 0 ? GroupOrder.Length : at;
            })
            .ThenBy(group => group.Key, StringComparer.CurrentCulture)
            .Select(group => new DatumViewGroup(
                group.Key,
                group.OrderBy(view => view.Name, StringComparer.CurrentCulture).ToList()))
            .ToList();
    }

    /// <summary>What is currently shown under a view, for the panel's list.</summary>
    public static string State(DatumView view)
    {
        // Hollow dot means hidden, filled means shown.
        static string Dot(bool hidden) => hidden ? "○" : "●";

        // Plans list grids only, matching Plan, which never touches their levels.
        return view.Kind is DatumViewKind.Plan
            ? $"กริด {Dot(view.GridsHidden)}"
            : $"กริด {Dot(view.GridsHidden)} ระดับ {Dot(view.LevelsHidden)}";
    }
}
