namespace Obtalix.Core.GridLevels;

/// <summary>What a plan row does to the model: create the datum, move the one there, leave it as it is, or skip the row.</summary>
public enum GridLevelAction { Create, Move, Leave, Skip }
