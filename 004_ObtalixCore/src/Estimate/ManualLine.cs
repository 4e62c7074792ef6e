namespace Obtalix.Core.Estimate;

/// A line the engineer adds on top of the scan (งานเพิ่ม). Kept separate from
/// scan lines. The cost code names the cost library item.
public sealed record ManualLine(
    string Id,
    string Wbs,
    string CostCode,
    string Name,
    string Unit,
    decimal Qty,
    decimal MatRate,
    decimal LabRate,
    decimal WastePct = 0m,
    string Remark = "");
