/*
 * Immutable 3D vector with dot and cross products and a length; Unit divides each component by
 * Length.
 */
namespace Obtalix.Core.RoofCovering;

public sealed record V3(double X, double Y, double Z)
{
    public double Dot(V3 o) => X * o.X + Y * o.Y + Z * o.Z;
    public V3 Cross(V3 o) => new(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X);
    public double Length => Math.Sqrt(Dot(this));
    public V3 Unit => new(X / Length, Y / Length, Z / Length);
}
