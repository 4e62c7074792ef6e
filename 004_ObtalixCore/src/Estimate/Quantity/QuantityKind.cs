namespace Obtalix.Core.Estimate.Quantity;

/// <summary>What a quantity measures, in the order the window shows them (count first, then by quantity).</summary>
public enum QuantityKind
{
    Count,
    Length,
    Area,
    Volume,
    Formwork,
    Opening,
    Other,
}
