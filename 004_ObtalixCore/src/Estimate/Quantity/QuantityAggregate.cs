namespace Obtalix.Core.Estimate.Quantity;

/// <summary>How the values of one type's elements are put together: summed, or averaged.</summary>
public enum QuantityAggregate
{
    Sum,
    Average,
}
