namespace Obtalix.Core.Estimate.Library;

/// <summary>The result of one recipe line on one entity: a number
/// with its own unit (area in m2, volume in m3, length in rm,
/// count in Nos) and, when the master estimate has a rate for
/// the line and the base gives a number, the money.
/// Recipe formulas are boQ-grain: this line does not include
/// the bhq income, overheads and profit.</summary>
/// <param name="Raw">The number before waste and round-up;
/// null when the base gives none.</param>
/// <param name="RawUnit">Unit of Raw, same as Qty's unit.</param>
/// <param name="Qty">The quantity after waste and round-up.</param>
/// <param name="Unit">The line's unit, copied from the recipe line.</param>
/// <param name="Per">The own-rule base; 0 for a simple own count.</param>
/// <param name="WastePct">The extra percentage.</param>
/// <param name="Steps">Step-by-step, in the designer's money words.</param>
/// <param name="Money">Rate and amount from the master; empty when
/// there is no rate or the base gives no number.</param>
public sealed record LineCalc(
    decimal? Raw,
    string RawUnit,
    decimal Qty,
    string Unit,
    decimal Per,
    decimal WastePct,
    IReadOnlyList<string> Steps,
    LineMoney Money);
