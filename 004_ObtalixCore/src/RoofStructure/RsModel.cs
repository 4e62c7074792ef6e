namespace Obtalix.Core.RoofStructure;

/// <summary>A point in model millimetres. A struct, not a Revit XYZ, so the rules stay testable with no Revit ApplicationServices present.</summary>
public readonly record struct RsPt(double X, double Y, double Z)
{
    public static RsPt operator +(RsPt a, RsPt b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static RsPt operator -(RsPt a, RsPt b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    /// <summary>
    /// Scales only by a scalar on the right; k of zero collapses the point to the origin.
    /// </summary>
    public static RsPt operator *(RsPt a, double k) => new(a.X * k, a.Y * k, a.Z * k);
    /// <summary>
    /// Ignores Z, so two points stacked vertically are at distance zero; e.g. (0,0,0) and (3,4,9)
    /// give 5.
    /// </summary>
    public double PlanDistance(RsPt o) => Math.Sqrt(((X - o.X) * (X - o.X)) + ((Y - o.Y) * (Y - o.Y)));
    /// <summary>
    /// Distance from the origin in all three axes, used on differences: (a - b).Length is the true
    /// 3D span.
    /// </summary>
    public double Length => Math.Sqrt((X * X) + (Y * Y) + (Z * Z));
}

/// <summary>
/// What the panel reads off a roof: one face, which the model derives outlines and slopes from.
/// </summary>
public sealed record RsFace(string Id, IReadOnlyList<RsPt> Outline);

/// <summary>A structural column the panel can be told to leave the last course over.</summary>
public sealed record RsColumn(
    string Id, string Name, double X, double Y, double TopZ, double WidthMm, double DepthMm, double AngleRad = 0);
