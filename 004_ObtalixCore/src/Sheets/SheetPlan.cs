namespace Obtalix.Core.Sheets;

/// <summary>One view placed into one frame of a planned sheet; a null scale leaves the view's own.</summary>
public sealed record PlannedViewport(ViewCandidate View, int FrameIndex, LayoutFrame Frame, int? Scale)
{
    public string ViewGlobalId => View.GlobalId;

    public string ViewName => View.Name;
}

/// <summary>One sheet the plan creates, with its viewports in frame order.</summary>
public sealed record PlannedSheet(
    string Number,
    string Name,
    string TitleblockGlobalId,
    IReadOnlyList<PlannedViewport> Viewports);

/// <summary>A view the plan left out, and why.</summary>
public sealed record SheetPlanSkip(string GlobalId, string Name, string Reason);

/// <summary>The sheets <see cref="SheetPlanner"/> lays out, and the views it skipped.</summary>
public sealed record SheetPlan(IReadOnlyList<PlannedSheet> Sheets, IReadOnlyList<SheetPlanSkip> Skipped)
{
    public int SheetCount => Sheets.Count;

    public int ViewportCount => Sheets.Sum(sheet => sheet.Viewports.Count);
}
