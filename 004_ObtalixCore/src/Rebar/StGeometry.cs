namespace Obtalix.Core.Rebar;

// A reference point placed on a part: part-local offset (u, v) right plus (z) up, with
// the part's Ux/Uy axes giving its orientation and (X, Y, Z) its origin.
// World = (X + Ux*u - Uy*v, Y + Uy*u + Ux*v, Z + z).
public sealed record StPlace(string Part, int No,
    double X, double Y, double Z, double Ux, double Uy)
{
    /// <summary>
    /// Rotates (u, v) by the axis (Ux, Uy); positions stay true to scale only when Ux² + Uy² = 1,
    /// e.g. (1, 0) maps u along world X.
    /// </summary>
    public FrPt World(double u, double v, double z) =>
        new(X + Ux * u - Uy * v, Y + Uy * u + Ux * v, Z + z);
}

public sealed record StLanding(int No, double Length, double Width, double Thickness);
