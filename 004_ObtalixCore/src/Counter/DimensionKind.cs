namespace Obtalix.Core.Counter;

/// <summary>Which string a plan dimension of the kitchen is.</summary>
public enum DimensionKind { Run, WallRun, Height, TopDepth, Gap, WallHeight, WallDepth }
