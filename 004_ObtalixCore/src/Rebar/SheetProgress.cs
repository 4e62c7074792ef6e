namespace Obtalix.Core.Rebar;

/// <summary>How far building the detail sheets has gone — what the
/// progress bar says.</summary>
public static class SheetProgress
{
    /// <summary>The steps each sheet is counted in.</summary>
    public const int StepsPerSheet = 14;

    /// <summary>The bar's percent: each sheet a whole number of this and
    /// the current sheet's steps a slice of it, capped so it never reads
    /// complete before its last sheet is placed.</summary>
    public static int Percent(int done, int total, int steps)
    {
        // With no sheets the bar reads full rather than dividing by zero.
        if (total <= 0) return 100;   // nothing to count
        // Each finished sheet is a whole share and the current one adds at most 0.95 of a share.
        // For example, done 2 of 4 with 7 steps gives floor(100 × 2.5 / 4) = 62; done 3 of 4 with
        // 14 steps gives floor(100 × 3.95 / 4) = 98, never 100.
        return (int)Math.Floor(100d * (Math.Min(done, total)
            + (done >= total ? 0 : Math.Min(steps / (double)StepsPerSheet, 0.95)))
            / total);
    }

    /// <summary>The Thai word for a step the bar names; an unknown step
    /// is shown as it is.</summary>
    public static string StepWord(string step) => step switch
    {
        "bars read" => "อ่านเหล็ก",
        "elevation" => "รูปด้าน",
        "elevation tags" => "ป้ายเหล็ก",
        "bending details" => "Bending Detail",
        "sections" => "รูปตัด",
        "3D" => "ภาพ 3D",
        "schedule and sheet" => "ตารางและจัดแผ่น",
        _ => step,
    };
}
