namespace Obtalix.Core.Truss;

/// <summary>One footing: the column's name and where it stands, with optional
/// heights, angle and the item it replaces.</summary>
public sealed record TrussColumnSite(string Name, double X, double Y,
    double? BaseZ = null, double? TopZ = null, double? AngleDeg = null, long? Replace = null);

/// <summary>A resolved column footing; the placed column spans BaseZ→TopZ.</summary>
public sealed record TrussColumnPlace(
    string Name, double X, double Y, double BaseZ, double TopZ, double AngleDeg,
    long? Replace = null)
{
    /// <summary>
    /// Positive only when TopZ lies above BaseZ; nothing here enforces that, so a swapped pair
    /// yields a negative height.
    /// </summary>
    public double Height => TopZ - BaseZ;
}
