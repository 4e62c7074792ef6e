namespace Obtalix.Core.Estimate.Quantity;

/// <summary>Where a quantity is read from: Revit's own value, the element's geometry, or a formula the user added.</summary>
public enum QuantitySource
{
    Revit,
    Geometry,
    Formula,
}
