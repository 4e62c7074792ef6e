/*
 * Holds the check's results and derives scores from them: a category scores its coded share of
 * quantity, and the report averages category scores weighted by element count.
 */
using Obtalix.Core.Estimate.Library;

namespace Obtalix.Core.Estimate.Readiness;

public sealed record CategoryCheck(
    Estimable Category,
    IReadOnlyList<TypeCheck> Types,
    double Quantity,
    double CodedQuantity,
    int Elements)
{
    public double LostQuantity => Quantity - CodedQuantity;
    /// <summary>
    /// With zero quantity the score falls back to elements; for example, 10 elements with 4 in
    /// coded types gives 0.4.
    /// </summary>
    public double Score => Quantity > 0 ? CodedQuantity / Quantity : Elements == 0 ? 0 : (double)Types.Where(t => t.Coded).Sum(t => t.ElementIds.Count) / Elements;

    /// <summary>
    /// The list is rebuilt on each read.
    /// </summary>
    public IReadOnlyList<string> ElementIds => [.. Types.SelectMany(t => t.ElementIds)];
}

public sealed record ReadinessReport(
    IReadOnlyList<CategoryCheck> Categories,
    CodeSet TableSet,
    string TablePath,
    IReadOnlyList<DataIssue> Issues)
{
    // Category scores weighted by element count, not by quantity,
    // since quantities differ in unit from category to category.
    public double Score
    {
        get
        {
            var elements = Categories.Sum(c => c.Elements);
            return elements == 0 ? 0 : Categories.Sum(c => c.Score * c.Elements) / elements;
        }
    }

    public int TypeCount => Categories.Sum(c => c.Types.Count);
    public int ElementCount => Categories.Sum(c => c.Elements);
}
