namespace Obtalix.Core.RoofStructure;

/// <summary>A roof plane: <c>z = Z0 + Gx·x + Gy·y</c>.</summary>
public readonly record struct RsPlane(double Z0, double Gx, double Gy, RsPt Normal)
{
    public double ZAt(double x, double y) => Z0 + Gx * x + Gy * y;
    public double SlopeRad => Math.Atan(Math.Sqrt(Gx * Gx + Gy * Gy));

    /// <summary>A parallel copy lowered straight <paramref name="mm"/> along the normal.</summary>
    public RsPlane Lowered(double mm) => this with { Z0 = Z0 - mm / Math.Cos(SlopeRad) };
}
