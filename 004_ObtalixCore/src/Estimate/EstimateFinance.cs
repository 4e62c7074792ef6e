namespace Obtalix.Core.Estimate;

/// <summary>Finance inputs — obtalix/HDS/estimation.md §2.3. What ConsPct/ProfPct apply to is
/// the contract mode (§2.4), never a per-item flag.</summary>
public sealed record EstimateFinance(
    ContractMode Contract = ContractMode.Turnkey,
    decimal ConsPct = 5m,
    decimal ProfPct = 10m,
    decimal VatPct = 7m,
    bool VatOn = false,
    decimal Discount = 0m,
    decimal AreaSqm = 0m,
    decimal ContingencyPct = 0m)
{
    /// <summary>Default — desktop MC_DEFAULT (5 · 10 · 7 · off) plus turnkey and 0% contingency.</summary>
    public static EstimateFinance Default { get; } = new();

    /// <summary>Human-readable problems; empty if the inputs are usable.</summary>
    public IReadOnlyList<string> Problems()
    {
        // Collects every problem instead of stopping at the first, so all bad inputs are reported
        // together; zero passes each check.
        var problems = new List<string>();
        if (ConsPct < 0) { problems.Add("ค่าดำเนินการต้องไม่ติดลบ"); }
        if (ProfPct < 0) { problems.Add("กำไรต้องไม่ติดลบ"); }
        if (VatPct < 0) { problems.Add("VAT ต้องไม่ติดลบ"); }
        if (Discount < 0) { problems.Add("ส่วนลดต้องไม่ติดลบ"); }
        if (AreaSqm < 0) { problems.Add("พื้นที่ต้องไม่ติดลบ"); }
        // Above 100% the low end of the band, GrandTotal * (1 - pct/100), would fall below zero.
        if (ContingencyPct is < 0 or > 100) { problems.Add("ช่วงเผื่อต้องอยู่ระหว่าง 0–100%"); }
        return problems;
    }
}
