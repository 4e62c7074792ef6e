/*
 * Immutable record holding a named quantity formula with its unit, aggregate, order and flags,
 * plus a display label.
 */
using Obtalix.Core.Estimate.Scan;

namespace Obtalix.Core.Estimate.Quantity;

public sealed record QuantityRule(
    string Code,
    ScanCategory Category,
    string Name,
    string Variable,
    string Unit,
    string Formula,
    QuantityAggregate Aggregate,
    bool IsActive,
    bool BuiltIn,
    int Order,
    QuantityKind Kind = QuantityKind.Other,
    bool Main = false)
{
    /// <summary>
    /// Adds the unit in parentheses only when it is non-empty: Name "Area" with Unit "m2" gives
    /// "Area (m2)", and an empty Unit gives "Area".
    /// </summary>
    public string Label => Unit.Length > 0 ? Name + " (" + Unit + ")" : Name;
}
