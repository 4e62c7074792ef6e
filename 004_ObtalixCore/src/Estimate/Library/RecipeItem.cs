namespace Obtalix.Core.Estimate.Library;

using System.Text.Json.Serialization;

/// <summary>One recipe line: a quantity rule for a work.</summary>
/// <param name="Id">Item id, unique within one recipe.</param>
/// <param name="Name">The line name shown to the designer.</param>
/// <param name="Wbs">WBS-like item code for reports.</param>
/// <param name="Base">The base that <paramref name="Factor"/> counts in.</param>
/// <param name="Factor">Occurrences per one <paramref name="Base"/> unit.</param>
/// <param name="Unit">The line's unit, e.g. "m2", "Nos", "kg".</param>
/// <param name="CostCode">Cost-code tag for estimate grouping.</param>
/// <param name="WastePct">Extra percentage, e.g. 5 = 5%.</param>
/// <param name="Main">Whether this is a main line of the recipe.</param>
/// <param name="On">Whether the line is on; off lines do not count.</param>
/// <param name="Formula">Own logic; wins over Base and Factor when set.</param>
/// <param name="Remark">Free text for notes; not computed.</param>
/// <param name="Per">Own-rule base, only with Base nothing or
/// own and Formula empty; 0 is a simple own count.</param>
/// <param name="RoundUp">Round-up step of the own count, 0 none;
/// zero normalizes to 0,
/// only with Base nothing or own and Formula empty.</param>
/// <param name="ByLength">Price by length, only with Base length, Formula
/// empty and no Per/RoundUp; round to one 0,001 m; zero normalizes to false.</param>
public sealed record RecipeItem(
    string Id,
    string Name,
    string Wbs,
    RecipeBase Base,
    decimal Factor,
    string Unit,
    string CostCode = "",
    decimal WastePct = 0m,
    bool Main = false,
    bool On = true,
    string Formula = "",
    string Remark = "",
    decimal Per = 0m,
    [property: JsonConverter(typeof(RoundStepJson))] decimal RoundUp = 0m,
    bool ByLength = false)
{
    /// <summary>Whether this line is the same as <paramref name="other"/>.</summary>
    public bool SameAs(RecipeItem other) => Equals(other);

    /// <summary>Whether the line carries its own logic; it then
    /// wins over <see cref="Base"/> and <see cref="Factor"/>.</summary>
    public bool Custom => Formula.Trim().Length > 0;
}
