namespace Obtalix.Core.Rebar;

/// <summary>
/// Capture: builds a footing template from the bars read off a model,
/// one set per bar role.
/// </summary>
public static class FootingTemplateCapture
{
    /// <summary>
    /// A tie whose bottom sits more than this many millimetres up is taken as spanning from the top
    /// mat, not from cover to cover.
    /// </summary>
    private const double OnCover = 5;

    /// <summary>
    /// Emit constraint sets from the bars on a canvas. <paramref name="piles"/>
    /// is stored as the template's only pile count.
    /// </summary>
    public static FtTemplate FromBars(
        string id, string name, FtPlan plan, int piles, IReadOnlyList<FtReadBar> bars)
    {
        var main = bars.Where(b => !b.Tie).ToList();
        if (main.Count == 0)
            throw new ArgumentException(
                "ฐานนี้ยังไม่มีเหล็กเมน — วางเหล็กก่อนบันทึกเป็นเทมเพลต", nameof(bars));

        // Levels from the bars themselves: a bar more than half its diameter
        // above the last level starts a new level, closer bars share it.
        var levels = new List<double>();
        // Sorting by height lets each bar be compared with the highest level found so far; for
        // example, with DB25 at 50 and 60, the 10 mm gap is under 12.5, so both share one layer.
        foreach (var b in main.OrderBy(b => b.BottomMm))
        {
            if (levels.Count == 0 || b.BottomMm - levels[^1] > b.Bar.D * 0.5)
                levels.Add(b.BottomMm);
        }

        // The half-millimetre slack keeps a bar that rounds just below its level in that layer; -1
        // becomes layer 0.
        int LayerOf(double bottom) => levels.FindLastIndex(l => bottom - l >= -0.5);

        // Only the first bar of each role defines its set, so bars of the same role that differ
        // are dropped.
        var sets = main.GroupBy(b => b.Role)
            .Select(g => g.First())
            .Select(b => new FtSet(
                b.Role, b.Kind, b.Bar, b.Layout, b.Shape,
                b.HookStart, b.HookEnd,
                Layer: Math.Max(0, LayerOf(b.BottomMm)),
                Along: b.Along,
                Legs: b.LegsToTop ? FtLegs.TopCover : FtLegs.None,
                Span: FtSpan.CoverToCover))
            .OrderBy(s => s.Layer)
            .ToList();

        sets.AddRange(bars.Where(b => b.Tie)
            .GroupBy(b => b.Role).Select(g => g.First())
            .Select(b => new FtSet(
                b.Role, FtKind.Ring, b.Bar, b.Layout, b.Shape,
                b.HookStart, b.HookEnd,
                Span: b.BottomMm > OnCover ? FtSpan.AboveBottomBars : FtSpan.CoverToCover)));

        return new FtTemplate(id, name, "บันทึกจากโมเดล", [piles], plan, sets);
    }
}
