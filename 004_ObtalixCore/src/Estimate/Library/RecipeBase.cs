namespace Obtalix.Core.Estimate.Library;

/// <summary>What a recipe line's factor counts in: a measure of the type, or a percent of the material cost.</summary>
public enum RecipeBase
{
    Volume,
    SideArea,
    Area,
    Length,
    Count,
    Opening,
    PercentOfMaterial,
}
