using Obtalix.Core.Estimate.Scan;

namespace Obtalix.Core.Estimate.Quantity;

/// <summary>
/// The quantity of one estimate category: its rules, where each of them
/// counted, the totals that result, and anything that blocked a figure.
/// </summary>
public sealed record QuantityCategory(
    ScanCategoryInfo Category,
    IReadOnlyList<QuantityRule> Rules,
    IReadOnlyList<string> Problems,
    IReadOnlyList<QuantityTypeRow> Types,
    IReadOnlyList<double?> Totals,
    int Demolished);
