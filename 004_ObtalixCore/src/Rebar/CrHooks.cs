/*
 * Prepends hook points to the start of a bar's path, with the tail length from
 * RebarBendTable.RuleTail, so the bar runs from the hook's tip into its own start.
 */
using System;
using System.Collections.Generic;

namespace Obtalix.Core.Rebar;

public static class CrHooks
{
    public static IReadOnlyList<CrPt> WithStart(CrBar bar)
    {
        // Bars with no hook, or fewer than two points, come back unchanged.
        if (bar.StartHook <= 0 || bar.Points.Count < 2)
        {
            return bar.Points;
        }

        var p0 = bar.Points[0];
        var p1 = bar.Points[1];
        // The hook heads away from the bar's second point, past its start.
        var dx = p0.X - p1.X;
        var dy = p0.Y - p1.Y;
        var dz = p0.Z - p1.Z;
        var len = Math.Sqrt((dx * dx) + (dy * dy) + (dz * dz));
        if (len < 1e-6)
        {
            return bar.Points;
        }

        var ux = dx / len;
        var uy = dy / len;
        var tail = RebarBendTable.RuleTail(bar.D, bar.StartHook, false, false);
        List<CrPt> added;
        // Angles of 179 or more take the 180° form.
        if (bar.StartHook >= 179)
        {
            // 180° — up Z, run back along the bar.
            var apex = new CrPt(p0.X, p0.Y, p0.Z + (4 * bar.D));
            added =
            [
                new(apex.X - (ux * tail), apex.Y - (uy * tail), apex.Z),
                apex,
            ];
        }
        else
        {
            var angle = bar.StartHook * Math.PI / 180d;
            // For example, 90° gives hx ≈ 0 and hz = 1, so the tail rises straight up from p0.
            var hx = Math.Cos(angle);
            var hz = Math.Sin(angle);
            added =
            [
                new(p0.X + (ux * hx * tail), p0.Y + (uy * hx * tail), p0.Z + (hz * tail)),
            ];
        }

        return [.. added, .. bar.Points];
    }
}
