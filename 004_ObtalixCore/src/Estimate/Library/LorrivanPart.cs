namespace Obtalix.Core.Estimate.Library;

/// <summary>One LORRIVAN table that a revision can carry: the assembly codes, their recipes, WBS, costs and brands.</summary>
public enum LorrivanPart
{
    AssemblyCode,
    Recipes,
    Wbs,
    Cost,
    Brand,
}
