namespace Obtalix.Core.Estimate.Readiness;

/// <summary>What a category is priced by: a count of pieces, a length, an area or a volume.</summary>
public enum Measure
{
    Count,
    Length,
    Area,
    Volume,
}
