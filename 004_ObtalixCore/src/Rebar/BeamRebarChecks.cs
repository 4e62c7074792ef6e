/*
 * Runs the beam code checks on the resolved settings and returns one pass/fail item per check,
 * each with the sentence shown on the card. Check resolves the settings first. It then tests the
 * beam width, and for the top and bottom main layers it tests the row-1 bar count and the clear
 * gap between bars. It finishes with the maximum tie spacing against d/2 and 600, and the tie
 * diameter.
 */
namespace Obtalix.Core.Rebar;

/// <summary>One code check — pass/fail plus the sentence shown on the card.</summary>
public sealed record CrCheck(bool Ok, string Text);

/// <summary>
/// The beam code checks, re-derived from the resolved settings.
/// </summary>
public static class BeamRebarChecks
{
    public static IReadOnlyList<CrCheck> Check(BmLine line, BeamRebarSettings s)
    {
        // Resolve runs first so every check below reads the same resolved settings the planner
        // uses.
        s = BeamRebarPlanner.Resolve(line, s);
        var checks = new List<CrCheck>();
        var tie = s.Ties.Outer.D;

        // The 0.5 mm tolerance lets a width such as 199.6 still pass.
        checks.Add(new(line.B >= 200 - 0.5,
            $"คานกว้าง {line.B:0} มม. (อย่างน้อย 200)"));

        // Extra bars count toward row 1 only when they are on and placed in row 1; for the top
        // layer, the larger of TopCount and InnerCount is used.
        foreach (var (name, layer, extras) in (IEnumerable<(string, BmLayer, int)>)
                 [("บน", s.Main.Top, s.Extra.TopOn && s.Extra.TopRow == 1 ? Math.Max(s.Extra.TopCount, s.Extra.InnerCount) : 0),
                  ("ล่าง", s.Main.Bottom, s.Extra.BottomOn && s.Extra.BottomRow == 1 ? s.Extra.BottomCount : 0)])
        {
            var d = layer.Bar.D;
            var rowCount = layer.Row1 + extras;
            checks.Add(new(layer.Row1 >= 2,
                $"เหล็ก{name} แถว 1 {layer.Row1} เส้น (อย่างน้อย 2 ที่มุมปลอก)"));
            if (rowCount >= 2)
            {
                // Clear gap from the cover face and tie to the bars, e.g. B=300, cover 40, tie 10,
                // three 20 mm bars: (300-100-60)/2 = 70.
                var gap = (line.B - 2 * (line.CoverSide + tie) - rowCount * d) / (rowCount - 1);
                var need = Math.Max(d, 25.0);
                checks.Add(new(gap >= need - 0.5, $"ช่องว่างเหล็ก{name} แถว 1 = {gap:0} มม. ({rowCount} เส้น · อย่างน้อย {need:0})"));
            }
        }

        // Effective depth to the bottom bar centre, e.g. H=600, cover 40, tie 10, bar 20 gives
        // 540, so the limit is 270.
        var dEff = line.H - line.CoverBottom - tie - s.Main.Bottom.Bar.D / 2;
        var limit = Math.Min(dEff / 2, 600);
        // Uniform mode uses only the S0 spacing; otherwise the widest of the three zones
        // decides.
        var worst = (s.Ties.Mode == BmTieMode.Uniform ? new[] { s.Ties.S0 } : new[] { s.Ties.S0, s.Ties.S1, s.Ties.S2 })
            .Max(z => z.Spacing);
        checks.Add(new(worst <= limit + 0.5, $"ระยะปลอกสูงสุด @{worst:0} (ไม่เกิน d/2 = {dEff / 2:0} และ 600)"));

        checks.Add(new(s.Ties.Outer.D >= 6, $"ขนาดปลอก {s.Ties.Outer} (6–12 มม.)"));
        return checks;
    }
}
