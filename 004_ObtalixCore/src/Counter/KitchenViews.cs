using System.Collections.Generic;
using System.Linq;
namespace Obtalix.Core.Counter;
/// <summary>A horizontal cabinet-part box in world coordinates: X across the run (inches), plan
/// depth outline, bottom/top elevations.</summary>
public sealed record KitchenSolid(string Owner, string Run, PartRole Role,
    IReadOnlyList<(double X, double Y)> Outline, double Z0, double Z1,
    CabinetKind? Kind = null)
{
    /// <summary>
    /// Axis-aligned box enclosing the plan outline, so an L-shaped or angled outline yields its
    /// bounding rectangle, not its true footprint. Min and Max throw on an empty Outline. Example:
    /// outline (0,0),(24,0),(24,30),(0,30) with Z0 4, Z1 34.5 gives 0..24, 0..30, 4..34.5.
    /// </summary>
    public Box3 Bounds => new(Outline.Min(p => p.X), Outline.Min(p => p.Y), Z0,
        Outline.Max(p => p.X), Outline.Max(p => p.Y), Z1);
}
/// <summary>A kitchen construction string (spec §4.1): a span between two points/elevations.</summary>
public sealed record KitchenDimension(DimensionKind Kind,
    (double X, double Y, double Z) A, (double X, double Y, double Z) B, string Text);
/// <summary>A rectangle in the run-local elevation frame: U along the run, Z vertical (inches).</summary>
public sealed record ElevationRect(string Owner, PartRole Role, double U0, double U1,
    double Z0, double Z1, CabinetKind? Kind = null);
/// <summary>An elevation string (spec §4.1): a span in the run-local elevation frame.</summary>
public sealed record ElevationDimension(ElevationDimensionKind Kind, double U0, double U1,
    double Z0, double Z1, string Text);
