namespace Obtalix.Core.WallCornice;

/// <summary>
/// The ceiling's underside as a plane, z = A·x + B·y + C.
/// </summary>
public sealed record CeilingUnderside(double A, double B, double C)
{
    /// <summary>
    /// Height of the underside above plan point (x, y). Example: A=0.1, B=0, C=2500 gives 2600 at
    /// x=1000.
    /// </summary>
    public double At(double x, double y) => A * x + B * y + C;
}

/// <summary>
/// The faces along the ceiling's boundary, and the bands that mould that edge.
/// </summary>
public sealed record CeilingBorderPlan(IReadOnlyList<SweepFace> Faces, CornicePlan Bands);
