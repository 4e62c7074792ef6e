namespace Obtalix.Core.Truss;

public sealed record TrussGeometry(TrussType Type, double SpanMm, double RiseMm, int Panels,
    IReadOnlyList<double>? SpacingsMm = null, int? ApexStation = null, double BottomRiseMm = 0, double FlatMm = 0,
    double OverhangAMm = 0, double OverhangBMm = 0,
    double MaxPanelMm = 0,
    double SlopeDeg = 0, double DepthMm = 0, FlatLean Lean = FlatLean.In)
{
    // With a maximum panel length the count follows from the distance
    // between the supports; types other than Warren and Mono get an even
    // count, and at least two panels. 0 keeps the panel count the user sets.
    public int InnerPanels
    {
        get
        {
            // A panel count below 1 counts as 1.
            if (MaxPanelMm <= 0) return Math.Max(1, Panels);
            // Subtracting 1e-9 keeps exact multiples from rounding up. For example, 6000/1500
            // gives 4, while 6100/1500 gives 5, made even to 6.
            var n = Math.Max(1, (int)Math.Ceiling(BetweenSupportsMm / MaxPanelMm - 1e-9));
            if (Type is not (TrussType.Warren or TrussType.Mono) && n % 2 == 1) n++;
            return Math.Max(2, n);
        }
    }
    public double BetweenSupportsMm => SpanMm - OverhangAMm - OverhangBMm;
}
