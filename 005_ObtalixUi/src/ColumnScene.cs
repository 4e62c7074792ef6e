using Obtalix.Core.Rebar;
using Obtalix.Ui.Rebar;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;

namespace Obtalix.Ui;

public static class ColumnScene
{
    /// <summary>The column's bar picture. Each main bar and dowel becomes one <see cref="RebarTube"/> along
    /// its hooked run. Each tie run's loop is repeated <see cref="CrTieRun.Count"/> times, starting at
    /// <c>Z0</c> and stepping by <see cref="CrTieRun.Spacing"/>. Closed hoops with at least four points also
    /// get the two tie tails from <see cref="Hooks"/>. One translucent <see cref="RebarBox"/> shows the
    /// section over the column's height: <c>B</c> by <c>H</c>, or <c>B</c> by <c>B</c> for a square column.
    /// The scene's bounds take in the box and every bar point. Returns null when there is no plan.</summary>
    public static RebarScene? Of(CrPlan? plan, BmBends? bends = null)
    {
        if (plan == null) return null;
        var c = plan.Column; var tubes = new List<RebarTube>();
        // Dowels share the main-bar path; only their set decides the colour.
        foreach (var b in plan.Mains.Concat(plan.Dowels)) tubes.Add(new RebarTube(CrHooks.WithStart(b).Select(p => new FrPt(p.X, p.Y, p.Z)).ToList(), b.D, false, Colour(b.Set)));
        foreach (var tie in plan.Ties)
            for (int i = 0; i < tie.Count; i++)
            {
                // Ties are flat: every point of the loop takes this run's height, whatever Z the
                // loop points carry.
                double z = tie.Z0 + i * tie.Spacing;
                tubes.Add(new RebarTube(tie.Loop.Select(p => new FrPt(p.X, p.Y, z)).ToList(), tie.D, tie.Closed, Colour(tie.Set)));
                // The four-point minimum keeps Hooks' centre average and loop[^1] meaningful; open
                // runs and short loops are drawn without tails.
                if (tie.Closed && tie.Loop.Count >= 4) { foreach (var tail in Hooks(tie.Loop, tie.D, bends)) tubes.Add(new RebarTube(tail.Select(p => new FrPt(p.X, p.Y, z)).ToList(), tie.D, false, Colour(tie.Set))); }
            }
        double hx, hy;
        // A square column ignores H and uses B for both half-widths.
        if (c.Shape != CrShape.Round) { hx = c.B / 2; hy = c.H / 2; } else { hx = hy = c.B / 2; }
        var boxes = new List<RebarBox> { new(new FrPt(-hx, -hy, 0), new FrPt(hx, hy, c.Height), System.Windows.Media.Color.FromArgb(34, 154, 168, 182), Edges: true) };
        var everything = tubes.SelectMany(t => t.Path).ToList();
        // DefaultIfEmpty(0) keeps Min from throwing when there are no tubes, so the bounds then
        // fall back to the box alone.
        var min = new FrPt(Math.Min(-hx, everything.Select(p => p.X).DefaultIfEmpty(0).Min()), Math.Min(-hy, everything.Select(p => p.Y).DefaultIfEmpty(0).Min()), Math.Min(0, everything.Select(p => p.Z).DefaultIfEmpty(0).Min()));
        var max = new FrPt(Math.Max(hx, everything.Select(p => p.X).DefaultIfEmpty(0).Max()), Math.Max(hy, everything.Select(p => p.Y).DefaultIfEmpty(0).Max()), Math.Max(c.Height, everything.Select(p => p.Z).DefaultIfEmpty(0).Max()));
        return new RebarScene(tubes, boxes, min, max);
    }

    /// <summary>The two tie tails of a closed hoop, both starting at the loop's last point. <c>sx</c>/<c>sy</c>
    /// point from that point towards the loop's centre. One tail steps along X by the bar diameter and the
    /// other along Y, and each then runs inwards at 45° for the tie tail length from
    /// <paramref name="bends"/> (or <see cref="BmBends.Default"/>). Returns nothing when the last point lies
    /// level with the centre in X or in Y.</summary>
    static IEnumerable<IReadOnlyList<CrPt>> Hooks(IReadOnlyList<CrPt> loop, double d, BmBends? bends)
    {
        var cross = loop[^1];
        int sx = Math.Sign(loop.Average(p => p.X) - cross.X);
        int sy = Math.Sign(loop.Average(p => p.Y) - cross.Y);
        // A zero sign would leave one tail with no inward direction, so a last point level with
        // the centre in X or Y gets no tails at all.
        if (sx == 0 || sy == 0) yield break;
        // Dividing by √2 splits the tail length into equal X and Y parts so the 45° leg is the
        // full tail long; a 100 tail gives about 70.7 along each axis.
        double tail = (bends ?? BmBends.Default).TieTailOf(d) / Math.Sqrt(2);
        yield return new[] { cross, cross with { X = cross.X + sx * d }, cross with { X = cross.X + sx * (d + tail), Y = cross.Y + sy * tail } };
        yield return new[] { cross, cross with { Y = cross.Y + sy * d }, cross with { X = cross.X + sx * tail, Y = cross.Y + sy * (d + tail) } };
    }

    /// <summary>
    /// Any set other than Main, Tie or Cross is drawn in the dowel colour.
    /// </summary>
    static System.Windows.Media.Color Colour(CrSet set) => set switch { CrSet.Main => ColumnRebarPictures.Main, CrSet.Ties => ColumnRebarPictures.Tie, CrSet.Cross => ColumnRebarPictures.Cross, _ => ColumnRebarPictures.Dowel };
}
