namespace Obtalix.Core.Counter;

/// <summary>How two runs meet at a corner.</summary>
public enum CornerStyle { Filler, Closed, LShape, Diagonal, Curved }
