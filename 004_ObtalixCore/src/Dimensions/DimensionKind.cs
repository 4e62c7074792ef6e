namespace Obtalix.Core.Dimensions;

/// <summary>A grid dimension string: gap by gap across every grid, or the overall run from first to last.</summary>
public enum DimensionKind { Chain, Overall }
