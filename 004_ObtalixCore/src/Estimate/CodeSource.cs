namespace Obtalix.Core.Estimate;

/// <summary>Where a BOQ line's code comes from: the model's own assembly code, or a guess from its category.</summary>
public enum CodeSource
{
    Model,
    Guessed,
}
