namespace Obtalix.Core.Estimate;

/// <summary>
/// One BoQ line's money, split. Material excludes labour (labour is the separate second
/// list); material waste is priced, labour gets no waste (estimation.md §2.1). "Total cost" is
/// always Mat + Lab.
/// </summary>
public readonly record struct LineMoney(decimal Mat, decimal Lab)
{
    public decimal Total => Mat + Lab;

    /// <summary>
    /// Waste raises only material. Example: qty 10, matRate 100, waste 5% gives Mat 1050.
    /// </summary>
    public static LineMoney Of(decimal qty, decimal matRate, decimal labRate, decimal wastePct) =>
        new(qty * matRate * (1m + wastePct / 100m), qty * labRate);
}
