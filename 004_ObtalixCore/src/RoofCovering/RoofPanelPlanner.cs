/*
 * Plans how rectangular roof panels are laid over one roof face, given as a 2D outline of (U, V)
 * points. Rows finds a panel row direction from the face normal, and Turn gives its signed angle
 * from the surface's U axis. VPhase slides the panel grid along U and scores each offset with Cut,
 * which clips every grid cell against the outline through Clipped and counts the small leftover
 * pieces. Inset shrinks the outline, Outside measures how far a point lies beyond it, and Estimate
 * gives a rounded-up panel count. The class holds no state, so calls can come in any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obtalix.Core.RoofCovering;

public static class RoofPanelPlanner
{
    public static V3 Rows(V3 normal, V3 longestEdge)
    {
        var up = normal.Unit;
        // Z × normal is horizontal and lies in the face's plane. On a flat face the normal is
        // parallel to Z, so the product is about zero and the longest edge is used instead.
        var rows = new V3(0, 0, 1).Cross(up);

        return rows.Length <= 1e-6 ? longestEdge.Unit : rows.Unit;
    }

    /// <summary>
    /// Signed angle about the normal from surfaceU to rows, in (-π, π]. atan2 takes sine and cosine
    /// terms scaled by the same lengths, so the vectors need not be unit length as long as both lie
    /// in the face.
    /// </summary>
    public static double Turn(V3 normal, V3 surfaceU, V3 rows) =>
        Math.Atan2(normal.Unit.Dot(surfaceU.Cross(rows)), surfaceU.Dot(rows));

    public static double VPhase(
        IReadOnlyList<(double U, double V)> face,
        double uMm, double vMm, double preferred,
        double sliver = 0.15, int tries = 30)
    {
        // With a degenerate outline or panel size there is nothing to score, so the caller's phase
        // is returned unchanged.
        if (face.Count < 3 || uMm <= 0 || vMm <= 0)
        {
            return preferred;
        }

        (int Slivers, double SmallestArea, double Distance, double Phase) best = (int.MaxValue, -1, double.MaxValue, preferred);

        for (var i = 0; i < tries; i++)
        {
            // Offsets step evenly through one panel pitch. With vMm 1000, tries 30 and preferred
            // 100, the tries are 100, 133.3, … and i = 27 wraps 1000 back to 0.
            var phase = (preferred + vMm * i / tries) % vMm;
            var (slivers, smallest) = Cut(face, uMm, vMm, phase, sliver);
            // Circular distance to the preferred phase, in [0, vMm/2]. For phase 966.7 against 100
            // it is |−133.3| = 133.3, not 866.7.
            var distance = Math.Abs(Math.IEEERemainder(phase - preferred, vMm));

            // Ranked first by fewer slivers, then by a larger smallest piece, then by closeness to
            // the preferred phase. The 1e-9 tolerance keeps rounding noise from deciding the
            // second step.
            if (slivers < best.Slivers || (slivers == best.Slivers && (smallest > best.SmallestArea + 1e-9 || (Math.Abs(smallest - best.SmallestArea) <= 1e-9 && distance < best.Distance))))
            {
                best = (slivers, smallest, distance, phase);
            }
        }

        return best.Phase;
    }

    /// <summary>
    /// Slivers this pitch of rows creates, and the smallest share of a panel that survives.
    /// </summary>
    public static (int Slivers, double SmallestArea) Cut(
        IReadOnlyList<(double U, double V)> face, double uMm, double vMm, double phase, double sliver = 0.15)
    {
        var minU = face.Min(p => p.U);
        var maxU = face.Max(p => p.U);
        var minV = face.Min(p => p.V);
        var maxV = face.Max(p => p.V);
        var panelArea = uMm * vMm;

        var slivers = 0;
        var smallest = 1.0;

        // The grid steps vMm along the face's U coordinate, starting at the last phase + k·vMm at
        // or below minU. With phase 200, vMm 1000 and minU −1500, it starts at −1800.
        for (var v = phase + Math.Floor((minU - phase) / vMm) * vMm; v < maxU - 1e-9; v += vMm)
        {
            // Along V the cells step uMm, starting at a multiple of uMm.
            for (var u = Math.Floor(minV / uMm) * uMm; u < maxV - 1e-9; u += uMm)
            {
                var area = Clipped(face, v, u, v + vMm, u + uMm);

                // Cells that are empty or fully covered cut no panel, so they affect neither
                // result. If no cell is cut, smallest stays 1.0.
                if (area <= 1e-6 * panelArea || area >= panelArea * 0.999999)
                {
                    continue;
                }

                var ratio = area / panelArea;
                smallest = Math.Min(smallest, ratio);

                if (ratio < sliver)
                {
                    slivers++;
                }
            }
        }

        return (slivers, smallest);
    }

    private static double Clipped(IReadOnlyList<(double U, double V)> polygon, double minX, double minY, double maxX, double maxY)
    {
        // Clips the outline against the cell's four sides in turn, then takes the area of what
        // remains.
        var result = polygon.ToList();

        (Func<(double U, double V), bool> Inside, Func<(double U, double V), (double U, double V), (double U, double V)> Cross)[] planes =
        [
            (p => p.U >= minX, (a, b) => (minX, a.V + (b.V - a.V) * (minX - a.U) / (b.U - a.U))),
            (p => p.U <= maxX, (a, b) => (maxX, a.V + (b.V - a.V) * (maxX - a.U) / (b.U - a.U))),
            (p => p.V >= minY, (a, b) => (a.U + (b.U - a.U) * (minY - a.V) / (b.V - a.V), minY)),
            (p => p.V <= maxY, (a, b) => (a.U + (b.U - a.U) * (maxY - a.V) / (b.V - a.V), maxY)),
        ];

        foreach (var (inside, cross) in planes)
        {
            // Once nothing is left, the remaining sides cannot add points back.
            if (result.Count == 0)
            {
                break;
            }

            var clipped = new List<(double U, double V)>();

            for (var i = 0; i < result.Count; i++)
            {
                var a = result[i];
                var b = result[(i + 1) % result.Count];
                var aIn = inside(a);
                var bIn = inside(b);

                if (aIn)
                {
                    clipped.Add(a);
                }

                if (aIn != bIn)
                {
                    // cross is reached only when a and b fall on opposite sides of the line, so
                    // its denominator is not zero.
                    clipped.Add(cross(a, b));
                }
            }

            result = clipped;
        }

        // shoelace
        var s = 0.0;

        for (var i = 0; i < result.Count; i++)
        {
            var (x1, y1) = result[i];
            var (x2, y2) = result[(i + 1) % result.Count];
            s += x1 * y2 - x2 * y1;
        }

        return Math.Abs(s) / 2;
    }

    /// <summary>
    /// The outline pulled inwards by <paramref name="byMm"/>, so a panel set along it stays on the
    /// face. Corners are where the two pulled sides meet again, so a right angle stays a right
    /// angle. Same winding as the outline.
    /// </summary>
    public static IReadOnlyList<(double U, double V)> Inset(IReadOnlyList<(double U, double V)> face, double byMm)
    {
        var n = face.Count;

        if (n < 3 || byMm <= 0)
        {
            return face;
        }

        var signedArea = 0.0;

        for (var i = 0; i < n; i++)
        {
            signedArea += face[i].U * face[(i + 1) % n].V - face[(i + 1) % n].U * face[i].V;
        }

        // A positive shoelace sum means counter-clockwise. The (−dV, dU)·winding normal then
        // points into the face for either winding.
        var winding = signedArea > 0 ? 1 : -1;
        var lines = new List<((double U, double V) P, (double U, double V) D)>();

        for (var i = 0; i < n; i++)
        {
            var a = face[i];
            var b = face[(i + 1) % n];
            var duU = b.U - a.U;
            var duV = b.V - a.V;
            var length = Math.Sqrt(duU * duU + duV * duV);

            if (length < 1e-9)
            {
                // A zero-length edge has no direction, so it gets a placeholder line with no
                // offset.
                lines.Add((a, (1, 0)));

                continue;
            }

            // an edge lying on the V=0 gutter line is not pulled in; every other edge is.
            var cut = Math.Abs(a.V) < 1 && Math.Abs(b.V) < 1 ? 0 : byMm;

            lines.Add((
                (a.U + (-duV / length * winding) * cut, a.V + (duU / length * winding) * cut),
                (duU / length, duV / length)));
        }

        var inset = new List<(double U, double V)>();

        for (var i = 0; i < n; i++)
        {
            // Each new corner is where the previous edge's shifted line meets this edge's. For a
            // 10×10 square with byMm 1, the bottom edge sits on V=0 and stays put, giving (1,0),
            // (9,0), (9,9), (1,9).
            var (p1, d1) = lines[(i - 1 + n) % n];
            var (p2, d2) = lines[i];
            var cross = d1.U * d2.V - d1.V * d2.U;

            if (Math.Abs(cross) < 1e-9)
            {
                // When the lines are parallel they have no meeting point, so the shifted start of
                // this edge is kept.
                inset.Add(p2);
            }
            else
            {
                var step = ((p2.U - p1.U) * d2.V - (p2.V - p1.V) * d2.U) / cross;
                inset.Add((p1.U + d1.U * step, p1.V + d1.V * step));
            }
        }

        return inset;
    }

    public static double Outside(IReadOnlyList<(double U, double V)> face, (double U, double V) point)
    {
        var inside = false;
        var nearest = double.MaxValue;

        for (int i = 0, j = face.Count - 1; i < face.Count; j = i++)
        {
            var (ui, vi) = face[i];
            var (uj, vj) = face[j];

            // Even-odd ray test. vj − vi is nonzero here because the edge straddles point.V.
            if ((vi > point.V) != (vj > point.V) &&
                point.U < (uj - ui) * (point.V - vi) / (vj - vi) + ui)
            {
                inside = !inside;
            }

            var du = uj - ui;
            var dv = vj - vi;
            var l2 = du * du + dv * dv;
            var t = l2 <= 0 ? 0 : Math.Clamp(((point.U - ui) * du + (point.V - vi) * dv) / l2, 0, 1);
            nearest = Math.Min(nearest, Math.Sqrt(Math.Pow(point.U - (ui + du * t), 2) + Math.Pow(point.V - (vi + dv * t), 2)));
        }

        // A point inside gives 0. For an empty outline the loop never runs and the result is
        // double.MaxValue.
        return inside ? 0 : nearest;
    }

    /// <summary>Panels needed to cover the area, rounded up.</summary>
    public static int Estimate(double areaMm2, double uMm, double vMm) =>
        uMm <= 0 || vMm <= 0 ? 0 : (int)Math.Ceiling(areaMm2 / (uMm * vMm));
}
