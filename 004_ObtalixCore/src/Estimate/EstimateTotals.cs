namespace Obtalix.Core.Estimate;

/// <summary>
/// The <c>mc_calc</c> totals block, fields named as written to <c>est_grand</c> (§4.3) so these
/// totals are exactly what gets persisted: a money number has one source.
/// </summary>
public sealed record EstimateTotals(
    decimal Mat,
    decimal Labor,
    decimal ConsPct,
    string ConsBase,
    decimal ConsVal,
    decimal ProfPct,
    decimal ProfVal,
    decimal Discount,
    decimal Amount,
    decimal VatPct,
    bool VatOn,
    decimal VatVal,
    decimal GrandTotal,
    decimal AreaSqm,
    decimal PriceSqm,
    ContractMode Contract,
    decimal ContingencyPct,
    decimal RangeLo,
    decimal RangeHi)
{
    /// <summary>The totals rows of <c>est_grand</c> (§4.3). <c>contract_mode</c> stores the §9.8 key.</summary>
    public IReadOnlyList<KeyValuePair<string, object?>> ToGrand() =>
    [
        new("mat", Mat),
        new("labor", Labor),
        new("cons_pct", ConsPct),
        new("cons_val", ConsVal),
        new("cons_base", ConsBase),
        new("prof_pct", ProfPct),
        new("prof_val", ProfVal),
        new("discount", Discount),
        new("amount", Amount),
        new("vat_pct", VatPct),
        new("vat_on", VatOn ? 1 : 0),
        new("vat_val", VatVal),
        new("grand_total", GrandTotal),
        new("area_sqm", AreaSqm),
        new("price_sqm", PriceSqm),
        new("contract_mode", KeyOf(Contract)),
        new("contingency_pct", ContingencyPct),
        new("range_lo", RangeLo),
        new("range_hi", RangeHi),
    ];

    /// <summary>§9.8 stable key of the contract mode — the value stored in <c>est_grand.contract_mode</c>.</summary>
    public static string KeyOf(ContractMode mode) => mode == ContractMode.Labor ? "labor" : "turnkey";
}
