namespace Obtalix.Core.Truss;

public static class TrussBearing
{
    // Positions of the two supports along the span: face A just inside
    // overhang A, face B just inside overhang B.
    public static (double Face, double After) Supports(TrussGeometry g) => (g.OverhangAMm, g.SpanMm - g.OverhangBMm);

    // Height of the bottom chord at x, with the vertical half-depth of the
    // chord there. Where two bottom chord members meet at x, the larger
    // half-depth counts. Null when x lies on no bottom chord member.
    public static (double X, double Z)? At(TrussModel model, TrussSpec spec, double x)
    {
        foreach (var m in model.Members.Where(m => m.Role is TrussRole.BottomChord))
        {
            var a = model.Node(m.A);
            var z = model.Node(m.B);
            // Endpoints are ordered by X so the interpolation below runs left to right whichever
            // way the member was drawn.
            var n = a; if (n.X > z.X) (n, z) = (z, n);
            // Ends get a 1e-6 tolerance so a node exactly at x still matches; vertical or
            // zero-length members are skipped to avoid dividing by zero.
            if (x < n.X - 1e-6 || x > z.X + 1e-6 || z.X - n.X < 1e-9) continue;

            var y = n.Y + (z.Y - n.Y) * (x - n.X) / (z.X - n.X);
            var cos = (z.X - n.X) / Math.Sqrt((z.X - n.X) * (z.X - n.X) + (z.Y - n.Y) * (z.Y - n.Y));
            // Vertical half-depth grows on a slope. For example, a 100 mm section with cos 0.8
            // gives 50 / 0.8 = 62.5.
            var h = spec.Bottom.Section.HMm / 2.0 / cos;

            // Other bottom chord members with a node at x; Abs keeps cos positive whatever their
            // node order.
            var topH = model.Members
                .Where(o => o.Role is TrussRole.BottomChord && o != m && Math.Abs(model.Node(o.B).X - model.Node(o.A).X) >= 1e-9 && (Math.Abs(model.Node(o.A).X - x) < 1e-6 || Math.Abs(model.Node(o.B).X - x) < 1e-6))
                .Select(o => { var p = model.Node(o.A); var q = model.Node(o.B); return spec.Bottom.Section.HMm / 2.0 / (Math.Abs(q.X - p.X) / Math.Sqrt(Math.Pow(q.X - p.X, 2) + Math.Pow(q.Y - p.Y, 2))); });

            // The first member covering x decides the height.
            return (y, topH.Append(h).Max());
        }
        return null;
    }
}
