using System.Windows.Media;
using Obtalix.Core.Rebar;
using Obtalix.Ui.Rebar;

namespace Obtalix.Ui;

/// <summary>Plan-to-scene converter for the beam bending viewer / diagram builder.</summary>
public static class BeamScene
{
    /// <summary>Convert a beam bending plan (same geometry as <see cref="BmPlanSvg"/> / the schedule
    /// pictures) to a 3D scene: bars as tube polylines (main/extras from their card, ties as loops),
    /// supports as neutral pillars, the beam outline as a faint box. Null plan → null.</summary>
    public static RebarScene Of(BmPlan? plan, BmBends? bends = null)
    {
        // A null plan yields null despite the non-nullable return type; callers must check.
        if (plan is null) return null!;
        var b = plan.Line;
        var tubes = new List<RebarTube>();

        // Longi bars — the same shape chain the drawings use.
        var pivotLong = new BmPt((b.Start + b.End) / 2, 0, b.H / 2);
        // Longitudinal bars are shaped about the beam's midspan at half depth, the same pivot the
        // drawings use.
        foreach (var bar in plan.Bars)
            tubes.Add(new RebarTube(
                BmHooks.Shape(bar, pivotLong, bends).Select(p => new global::Obtalix.Core.Rebar.FrPt(p.X, p.Y, p.Z)).ToList(),
                bar.D, false, Colour(bar.Set)));

        // Ties — closed loops (the plan already closes them); hook runs drawn open.
        foreach (var run in plan.Ties)
            for (var k = 0; k < run.Count; k++)
            {
                // Each tie sits at its own station: X0, X0+Spacing, X0+2·Spacing… (e.g. X0=50,
                // Spacing=150 puts tie 3 at 350). Every loop point's X is overwritten with it.
                var x = run.X0 + k * run.Spacing;
                tubes.Add(new RebarTube(
                    run.Loop.Select(p => new global::Obtalix.Core.Rebar.FrPt(x, p.Y, p.Z)).ToList(),
                    run.D, run.Closed, Colour(run.Set)));

                // Hooks are only added to closed loops; open runs get the bare polyline, which is
                // already drawn open.
                if (run.Closed)
                    foreach (var hook in BmHooks.TieHooks(run.Loop, run.D, bends))
                        tubes.Add(new RebarTube(hook.Select(p => new global::Obtalix.Core.Rebar.FrPt(x, p.Y, p.Z)).ToList(), run.D, false, Colour(run.Set)));
            }

        // Beam + supports
        var boxes = new List<RebarBox>
        {
            new(new global::Obtalix.Core.Rebar.FrPt(b.Start, -b.B / 2, 0), new global::Obtalix.Core.Rebar.FrPt(b.End, b.B / 2, b.H),
                Color.FromArgb(34, 154, 168, 182), Edges: true),
        };
        // Supports of width 1 or less are skipped, so point supports draw no box.
        foreach (var sup in b.Supports.Where(s => s.Width > 1))
            boxes.Add(sup.OnBeam
                ? new RebarBox(new global::Obtalix.Core.Rebar.FrPt(sup.From, -b.B * 3, -b.H * 0.25), new global::Obtalix.Core.Rebar.FrPt(sup.To, b.B * 3, b.H),
                    Color.FromArgb(30, 122, 136, 150), false)       // bolster: tall slab, drawn through the soffit onto the plate
                : new RebarBox(new global::Obtalix.Core.Rebar.FrPt(sup.From, -b.B / 2 - 20, -b.H * 1.2), new global::Obtalix.Core.Rebar.FrPt(sup.To, b.B / 2 + 20, b.H * 2.2),
                    Color.FromArgb(30, 122, 136, 150), false));

        // The scene bounds are the beam outline itself; support boxes can reach past them.
        return new RebarScene(tubes, boxes, new global::Obtalix.Core.Rebar.FrPt(b.Start, -b.B / 2, 0), new global::Obtalix.Core.Rebar.FrPt(b.End, b.B / 2, b.H));
    }

    // Same palette as BmPlanSvg / the beam schedule pictures.
    static Color Colour(BmSet set) => set switch
    {
        BmSet.Top or BmSet.Bottom => BeamRebarPictures.Main,
        BmSet.TopExtra or BmSet.BottomExtra => BeamRebarPictures.Extra,
        BmSet.SpecialTies => BeamRebarPictures.Special,
        _ => BeamRebarPictures.Tie,
    };
}
