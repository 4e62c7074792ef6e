namespace Obtalix.Core.Estimate;

/// <summary>
/// The path-free numeric core — obtalix/HDS/estimation.md §2.3. No SQLite, RNG, or file I/O, so
/// the desktop parity fixtures and the property invariants run on it directly.
/// </summary>
public static class EstStd
{
    public const string Version = "EstStd v1";

    /// <summary>Turnkey vs labor: the mode decides what ConsPct and ProfPct apply to (§2.4).</summary>
    public static EstimateTotals Calculate(decimal mat, decimal labor, EstimateFinance finance)
    {
        ArgumentNullException.ThrowIfNull(finance);

        var laborOnly = finance.Contract == ContractMode.Labor;
        // In labour mode material drops out of the base, so Amount then holds only labour plus its
        // markups.
        var consBase = laborOnly ? 0m : mat;
        // Overhead applies to labour in labour mode and to material in turnkey mode. Example:
        // turnkey, mat 1000, 5% gives 50.
        var consVal = (laborOnly ? labor : consBase) * finance.ConsPct / 100m;
        var profVal = labor * finance.ProfPct / 100m;
        // Example: mat 1000, labor 500, cons 50, prof 50, discount 0 gives 1600.
        var amount = consBase + labor + consVal + profVal - finance.Discount;
        // Only VAT is rounded to cents, half away from zero. Example: 7% of 1600 gives 112, so the
        // grand total is 1712.
        var vatVal = finance.VatOn
            ? Math.Round(amount * finance.VatPct / 100m, 2, MidpointRounding.AwayFromZero)
            : 0m; // VAT only when enabled (§2.3)
        var grandTotal = amount + vatVal;
        // A zero area gives 0 rather than dividing by zero.
        var priceSqm = finance.AreaSqm > 0 ? grandTotal / finance.AreaSqm : 0m;
        return new EstimateTotals(
            Mat: consBase,
            Labor: labor,
            ConsPct: finance.ConsPct,
            ConsBase: laborOnly ? "labor" : "mat",
            ConsVal: consVal,
            ProfPct: finance.ProfPct,
            ProfVal: profVal,
            Discount: finance.Discount,
            Amount: amount,
            VatPct: finance.VatPct,
            VatOn: finance.VatOn,
            VatVal: vatVal,
            GrandTotal: grandTotal,
            AreaSqm: finance.AreaSqm,
            PriceSqm: priceSqm,
            Contract: finance.Contract,
            ContingencyPct: finance.ContingencyPct,
            // LAW1: wide (with-VAT) cost band = GrandTotal * (1 ± contingency%).
            RangeLo: grandTotal * (1m - finance.ContingencyPct / 100m),
            RangeHi: grandTotal * (1m + finance.ContingencyPct / 100m));
    }
}
