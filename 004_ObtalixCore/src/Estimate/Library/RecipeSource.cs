namespace Obtalix.Core.Estimate.Library;

/// <summary>Where a code's recipe comes from: its own, a parent's, or the fixed default.</summary>
public enum RecipeSource
{
    Own,
    Inherited,
    Fixed,
}
