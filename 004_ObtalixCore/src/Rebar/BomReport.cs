namespace Obtalix.Core.Rebar;

/// <summary>Everything the Reports view paints for one scope: the rows, the
/// computed (and stamped) cut plan, and whether that plan is stale.</summary>
public sealed record BomReport(
    string Project, string Scope, DateTime Captured, string Key,
    IReadOnlyList<BomRow> Rows,
    CutPlan? Plan = null, CutSettings? Settings = null,
    bool PlanStale = false,
    IReadOnlyList<string>? PlanProblems = null);
