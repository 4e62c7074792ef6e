/*
 * Axis-aligned 3D boxes with an overlap test that ignores shared faces, and a record tying one box
 * to an owner, run, role and optional cabinet kind.
 */
namespace Obtalix.Core.Counter;

public readonly record struct Box3(double X0, double Y0, double Z0, double X1, double Y1, double Z1)
{
    /// <summary>Interior overlap (touching faces are not overlap).</summary>
    public bool Overlaps(Box3 o, double tol = 1e-6) =>
        X0 < o.X1 - tol && o.X0 < X1 - tol &&
        Y0 < o.Y1 - tol && o.Y0 < Y1 - tol &&
        Z0 < o.Z1 - tol && o.Z0 < Z1 - tol;

    /// <summary>
    /// Corners may come in any order: Of(5, 2, ...) stores X0 = 2 and X1 = 5.
    /// </summary>
    public static Box3 Of(double xa, double xb, double ya, double yb, double za, double zb) =>
        new(Math.Min(xa, xb), Math.Min(ya, yb), Math.Min(za, zb),
            Math.Max(xa, xb), Math.Max(ya, yb), Math.Max(za, zb));
}

public sealed record KitchenPart(string Owner, string Run, PartRole Role, Box3 Box, CabinetKind? Kind = null);
