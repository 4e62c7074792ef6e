namespace Obtalix.Core.Rebar;

/// <summary>
/// The bend allowances the drawing code needs, as one resolved object.
/// Table values win; what the table omits comes from the built-in rule.
/// </summary>
public sealed record BmBends(IReadOnlyDictionary<double, double> Hook,
    IReadOnlyDictionary<(double D, double Angle), double>? Tails = null,
    IReadOnlyDictionary<double, double>? TieTails = null)
{
    /// <summary>An empty table — every value comes from the built-in rule.</summary>
    public static BmBends Default { get; } =
        new(new Dictionary<double, double>(), null, null);

    /// <summary>The hook delta at a bar diameter.</summary>
    public double HookOf(double d) =>
        Hook.TryGetValue(Math.Round(d, 1), out var h) && h > 0 ? h : 6 * d;

    /// <summary>The tail delta at a diameter and angle.</summary>
    public double TailOf(double d, double angle) =>
        Tails is not null && Tails.TryGetValue((Math.Round(d, 1), Math.Round(angle)), out var t) && t > 0
            ? t
            : RebarBendTable.RuleTail(d, angle, false, false);

    /// <summary>The 135° closed-tie hook delta at a diameter.</summary>
    public double TieTailOf(double d) =>
        TieTails is not null && TieTails.TryGetValue(Math.Round(d, 1), out var t) && t > 0
            ? t
            : RebarBendTable.RuleTail(d, 135, true, false);
}
