namespace Obtalix.Core.GridLevels;

/// <summary>Which set a grid belongs to: X grids run along Y and are spaced along X, Y grids the other way.</summary>
public enum GridAxis { X, Y }
