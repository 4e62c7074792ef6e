namespace Obtalix.Core.Estimate.Library;

/// <summary>Where a code's WBS links come from: its own, its parent's, or none.</summary>
public enum LinkSource
{
    None,
    Explicit,
    Inherited,
}
