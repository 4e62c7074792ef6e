namespace Obtalix.Core.Rebar;

/// <summary>Threaded coupler dimensions for a bar size: external diameter, total coupler
/// length and engaged length per bar, in mm.</summary>
public readonly record struct CrCouplerSize(double Outer, double Length, double Engagement);

public static class CrCouplers
{
    /// <summary>Coupler dimensions by standard rebar size, mm: (size, outer, length, engagement).</summary>
    private static readonly (double Sz, double Out, double Len, double En)[] Table =
    [
        (16, 27, 40, 20), (20, 33, 48, 24), (25, 40, 60, 30),
        (28, 42, 65, 32.5), (32, 50, 72, 36), (40, 60, 90, 45),
    ];

    /// <summary>Scaled from the first row for sizes up to it, scaled from the last row for sizes
    /// from it up, else linearly interpolated between the two neighbouring sizes.</summary>
    public static CrCouplerSize Of(double d)
    {
        // Below the smallest size every dimension scales in proportion to the bar, e.g. a 12 mm
        // bar gets 27*12/16 = 20.25 outer diameter.
        if (d <= Table[0].Sz) return Scale(Table[0], d / Table[0].Sz);
        if (d >= Table[^1].Sz) return Scale(Table[^1], d / Table[^1].Sz);
        // Both ends are handled above, so a row with Sz >= d exists and i is at least 1, which
        // keeps Table[i - 1] in range.
        int i = Array.FindIndex(Table, r => r.Sz >= d);
        var a = Table[i - 1];
        var b = Table[i];
        // For 22 mm: k = (22-20)/(25-20) = 0.4, outer = 33 + 7*0.4 = 35.8.
        double k = (d - a.Sz) / (b.Sz - a.Sz);
        return new(a.Out + (b.Out - a.Out) * k, a.Len + (b.Len - a.Len) * k, a.En + (b.En - a.En) * k);
    }

    private static CrCouplerSize Scale((double Sz, double Out, double Len, double En) r, double k)
        => new(r.Out * k, r.Len * k, r.En * k);
}
