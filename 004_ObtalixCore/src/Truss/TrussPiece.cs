/*
 * Models a truss piece and computes its cut length. Length adds the straight joggles from Lead to
 * A and from B to Tail to Bent, which is the chord for a straight piece or the circular arc
 * through A, M and B.
 */
namespace Obtalix.Core.Truss;

public sealed partial record TrussPiece(string Id, TrussRole Role, double Ax, double Ay, double Bx, double By,
    IReadOnlyList<string> Members, double? Mx = null, double? My = null,
    (double X, double Y)? Lead = null, (double X, double Y)? Tail = null)
{
    /// <summary>A bent piece: it runs through its mid point Mx,My.</summary>
    public bool Arc => Mx is not null && My is not null;

    /// <summary>Cut length: straight chord, or the arc length through Mx,My, plus the trim joggles.</summary>
    public double Length => (Lead is null ? 0 : Math.Sqrt(((Ax - Lead.Value.X) * (Ax - Lead.Value.X) + (Ay - Lead.Value.Y) * (Ay - Lead.Value.Y)))) +
                            (Tail is null ? 0 : Math.Sqrt(((Tail.Value.X - Bx) * (Tail.Value.X - Bx) + (Tail.Value.Y - By) * (Tail.Value.Y - By)))) + Bent;
    private double Bent
    {
        get
        {
            // C# % keeps the sign of the dividend, so negatives get 2π added; from π/2 to 0 gives
            // −π/2, mapped to 3π/2.
            static double Ccw(double from, double to) { var d = (to - from) % (2 * Math.PI); return d < 0 ? d + 2 * Math.PI : d; }
            double chord = Math.Sqrt((Bx - Ax) * (Bx - Ax) + (By - Ay) * (By - Ay));
            if (!Arc) return chord;
            double mx = Mx!.Value, my = My!.Value;
            double d = 2 * (Ax * (my - By) + mx * (By - Ay) + Bx * (Ay - my));
            // Collinear points have no finite circle, so the chord is used.
            if (Math.Abs(d) < 1e-9) return chord;
            double s1 = Ax * Ax + Ay * Ay, s2 = mx * mx + my * my, s3 = Bx * Bx + By * By;
            double ox = (s1 * (my - By) + s2 * (By - Ay) + s3 * (Ay - my)) / d;
            double oy = (s1 * (Bx - mx) + s2 * (Ax - Bx) + s3 * (mx - Ax)) / d;
            double At(double x, double y) => Math.Atan2(y - oy, x - ox);
            double radius = Math.Sqrt((Ax - ox) * (Ax - ox) + (Ay - oy) * (Ay - oy));
            double a0 = At(Ax, Ay), a1 = At(mx, my), a2 = At(Bx, By);
            // If M falls within the counterclockwise sweep from A to B, that sweep is the arc;
            // otherwise it is the clockwise remainder. A at 0, B at π/2 and M at π gives 3π/2.
            double sweep = Ccw(a0, a1) <= Ccw(a0, a2) ? Ccw(a0, a2) : 2 * Math.PI - Ccw(a0, a2);
            return radius * sweep;
        }
    }
}
