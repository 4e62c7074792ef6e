namespace Obtalix.Core.Estimate.Library;

/// <param name="Volume">Gross volume, e.g. m3 of concrete.</param>
/// <param name="SideArea">Sides + bottom, no top — formwork.</param>
/// <param name="Area">Net face area (opening already netted).</param>
/// <param name="Length">Primary length (m).</param>
/// <param name="Count">Occurrences/drawing nos.</param>
/// <param name="Opening">Deductible-opening area the estimator wrote
/// on the entity, 0 if none; recipe formulas read it as Opening.</param>
public readonly record struct Measures(
    decimal Volume,
    decimal SideArea,
    decimal Area,
    decimal Length,
    int Count,
    decimal Opening = 0m);
